namespace Velnera.Utils
{
    public static class InstallUtils
    {
        /// <summary>
        /// 启动前修复
        /// </summary>
        public static bool Repair4Start()
        {
            // Disposes the repairer after the start-time repair.
            using (RepairInstall repair = new RepairExWinner())
            {
                return repair.Repair4Start();
            }
        }
    }
}
