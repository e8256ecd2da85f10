/*
 * Starts an updater executable from the install folder and then launches Excel, exiting the
 * process afterwards with code 0. Excel is found through the Office registry key, first in the
 * default view and then in the 32-bit view, taking the highest numeric version whose InstallRoot
 * points at an existing file. When start.txt begins with "1", Excel is started through a hidden
 * batch file that deletes itself. Otherwise it is started by path, then by name, and finally by
 * opening an add-in file through its file association. A current-user ShowLogin registry value is
 * set before launch and removed again only before the add-in fallback.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Velnera.AppUpdater
{
    /// <summary>
    /// Every member is static and reads paths from the install folder, so nothing needs to be
    /// constructed or called in a set order except through Main.
    /// </summary>
    public static class AppStart
    {
        /// <summary>
        /// Receives errors that are caught and swallowed while starting the updater, writing the
        /// batch file and reading start.txt.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(typeof(AppStart));

        /// <summary>
        /// Single-threaded apartment for the Windows Forms message boxes shown on failure.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // RunUpdateExe catches and logs all of its own exceptions, so the Excel launch
                // runs even when the updater fails.
                AppStart.RunUpdateExe();
                AppStart.RunExe();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // The exit code is 0 whatever happened. RunExe already exits in its own finally
                // block.
                Environment.Exit(0);
            }
        }
        
        static void RunUpdateExe()
        {
            try
            {
                string updateExePath = Path.Combine(Velnera.Utils.RepairInstall.InstallPath, "Updater.exe");
                // A missing updater is skipped silently. Process.Start does not wait, so the
                // updater runs alongside the Excel launch.
                if (File.Exists(updateExePath))
                {
                    Process.Start(updateExePath);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        static void RunExe()
        {
            try
            {
                // Exceptions that escape OpenInExcel, such as registry access failures, end up
                // here. Failures that OpenInExcel handles itself show their own message instead.
                OpenInExcel();
            }
            catch
            {
                MessageBox.Show("无法启动ExWinner，请安装【微软 Office】2007或更高版本(不支持WPS)！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Starts Excel by bare name, leaving the system to resolve it. Any exception becomes
        /// false, so the caller can move on to the next fallback.
        /// </summary>
        static bool OpenInExcelByEnv()
        {
            try
            {
                ProcessStartInfo pInfo = new ProcessStartInfo();
                using (Process p = new Process())
                {
                    pInfo.FileName = "Excel.exe";
                    p.StartInfo = pInfo;
                    // Disposing the Process object only releases the handle; the launched Excel
                    // keeps running.
                    return p.Start();
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a three-line batch file and runs it with a hidden window, so no console flashes.
        /// For "C:\X\Excel.exe" the lines are the quoted path, a del of the batch file itself, and
        /// exit. FileMode.Create overwrites any earlier start.bat.
        /// </summary>
        public static void OpenInExcelByBat(string excelPath)
        {
            try
            {
                string batPath = Path.Combine(Velnera.Utils.RepairInstall.InstallPath, "start.bat");
                FileStream fileStream = new FileStream(batPath, FileMode.Create);
                StreamWriter wr = new StreamWriter(fileStream);

                wr.WriteLine("\"" + excelPath + "\"");
                wr.WriteLine("del \"" + batPath + "\"");
                wr.WriteLine("exit");
                // The writer is flushed and both streams are closed before ShellExecute, so the
                // batch content is on disk and the file is not locked when cmd opens it.
                wr.Flush();
                wr.Close();
                fileStream.Close();
                // The ShellExecute result is not checked, so a failed launch here is neither
                // logged nor followed by any fallback.
                Api.ShellExecute(IntPtr.Zero, "open", batPath, null, null,
                    Api.ShowWindowCommands.SW_HIDE);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// <para>--------start.txt-------</para>
        /// <para>0或不存在文件则直接启动Excel</para>
        /// <para>1则静默(通过隐藏的批处理启动Excel)</para>
        /// </summary>
        public static string GetStatMode()
        {
            // This default survives a missing file or a read exception.
            string res = "0";
            try
            {
                string startPath = Path.Combine(Velnera.Utils.RepairInstall.InstallPath, "start.txt");
                if (!File.Exists(startPath))
                {
                    return res;
                }
                using (FileStream fs = new FileStream(startPath, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8))
                    {
                        // Only the first byte is read. A file starting with "1" yields "1", while
                        // a file saved with a UTF-8 byte order mark yields a replacement character
                        // rather than "1".
                        byte[] retByte = br.ReadBytes(1);
                        res = Encoding.UTF8.GetString(retByte);
                        br.Close();
                    }
                    fs.Close();
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            // An empty start.txt makes ReadBytes return no bytes and the decoded string empty,
            // which is mapped back to "0".
            if (string.IsNullOrEmpty(res))
            {
                res = "0";
            }
            return res;
        }

        /// <summary>
        /// Opens the file through its registered handler, which relies on shell execution. Any
        /// exception becomes false.
        /// </summary>
        static bool OpenFileByDefault(string filePath)
        {
            try
            {
                ProcessStartInfo pInfo = new ProcessStartInfo();
                using (Process p = new Process())
                {
                    pInfo.FileName = filePath;
                    p.StartInfo = pInfo;
                    return p.Start();
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the plain add-in file first. If that fails and this process is 64-bit (IntPtr.Size
        /// == 8), it tries the 64-bit file. A 32-bit process gives up after the first attempt.
        /// </summary>
        static bool OpenXll()
        {
            string xllPath = Path.Combine(Velnera.Utils.RepairInstall.InstallPath, "ExWinner.xll");
            bool isRun = OpenFileByDefault(xllPath);
            if (!isRun)
            {
                if (IntPtr.Size == 8)
                {
                    try
                    {
                        xllPath = Path.Combine(Velnera.Utils.RepairInstall.InstallPath, "ExWinner64.xll");
                        return OpenFileByDefault(xllPath);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        static void OpenInExcel()
        {
            // Runs before any registry lookup or launch attempt.
            Velnera.Utils.InstallUtils.Repair4Start();

            string excelDir = "";
            // ExecuteKey requests read-only access to the Office key. A missing key leaves
            // excelDir empty, which triggers the 32-bit view lookup below.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (regKey != null)
            {
                excelDir = GetExcelDir(regKey);
            }
            if (string.IsNullOrEmpty(excelDir))
            {
                // The explicit 32-bit view finds installs registered under the WOW64 redirected
                // branch when the default view of a 64-bit process does not. GetExcelDir accepts a
                // null key and returns an empty string.
                regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                excelDir = GetExcelDir(regKey);
            }

            try
            {
                // Registry errors are swallowed, so a failed write never blocks the launch.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\ScmClient"))
                {
                    if (key != null)
                    {
                        key.SetValue("ShowLogin", "1");//逻辑强制写死
                        key.Close();
                    }
                }
            }
            catch
            {
            }
            // excelDir may be an install folder or already a file path. For "C:\Office\Office16\"
            // it becomes "C:\Office\Office16\Excel.exe"; a file path fails this check and stays
            // unchanged.
            if (!string.IsNullOrEmpty(excelDir) && File.Exists(Path.Combine(excelDir, "Excel.exe")))
            {
                excelDir = Path.Combine(excelDir, "Excel.exe");
            }

            // Batch mode needs excelDir to be an existing file. A folder or an empty result falls
            // through to the direct launch chain, and batch mode has no fallback of its own.
            if (GetStatMode() == "1" && File.Exists(excelDir))
            {
                OpenInExcelByBat(excelDir);
            }
            else
            {
                // Fallback order: explicit path, then bare name, then the add-in. Either of the
                // first two succeeding returns at once and keeps ShowLogin set.
                bool isRun = OpenInExcelByPath(excelDir);
                if (!isRun)
                {
                    if (OpenInExcelByEnv())
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                //如果标准启动失败则调用xll启动
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\ScmClient"))
                    {
                        if (key != null)
                        {
                            // DeleteValue throws when the value is absent; the empty catch absorbs
                            // that.
                            key.DeleteValue("ShowLogin");
                            key.Close();
                        }
                    }
                }
                catch
                {
                }
                bool isOpenXll = AppStart.OpenXll();
                if (!isOpenXll)
                {
                    // Reached only after the path, name and add-in attempts have all failed.
                    MessageBox.Show("无法启动ExWinner，请安装【微软 Office】2007或更高版本(不支持WPS)！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// An empty or nonexistent path returns false without trying to start anything.
        /// </summary>
        static bool OpenInExcelByPath(string excelPath)
        {
            if (!string.IsNullOrEmpty(excelPath) && File.Exists(excelPath))
            {
                ProcessStartInfo pInfo = new ProcessStartInfo();
                pInfo.FileName = "\"" + excelPath + "\"";
                // With shell execution off, the executable is started directly as a new process.
                pInfo.UseShellExecute = false;
                using (var oExcel = new Process())
                {
                    oExcel.StartInfo = pInfo;
                    try
                    {
                        oExcel.Start();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // Start failures are written to the console rather than the log, and
                        // reported as false.
                        Console.WriteLine("\n\nCould not start Excel process.");
                        Console.WriteLine(ex);
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the subkey names that parse as numbers, sorts them numerically and walks from
        /// the highest down, stopping at the first version whose Excel or Common InstallRoot yields
        /// an existing file. Returns "" when no version qualifies.
        /// </summary>
        static string GetExcelDir(RegistryKey excelKey)
        {
            if (excelKey == null)
            {
                return "";
            }
            string excelDir = "";
            var verList = new List<string>();
            foreach (string subVer in excelKey.GetSubKeyNames())
            {
                double d;
                if (double.TryParse(subVer, out d))
                {
                    verList.Add(subVer);
                }
            }
            verList.Sort(Compare);
            for (int i = verList.Count - 1; i >= 0 && i < verList.Count; i--)
            {
                double ver;
                if (double.TryParse(verList[i], out ver))
                {
                    string excelPath = "";
                    // The parsed number is rebuilt into a key name. "16.0" parses to 16, so the
                    // lookup is "16.0\Excel\InstallRoot". The Common key is tried only when the
                    // Excel key fails.
                    if (GetExcelDir(excelKey.OpenSubKey(ver + ".0\\Excel\\InstallRoot"), ref excelPath, ref excelDir)
                    || GetExcelDir(excelKey.OpenSubKey(ver + ".0\\Common\\InstallRoot"), ref excelPath, ref excelDir))
                    {
                        break;
                    }
                }
            }
            return excelDir;
        }

        /// <summary>
        /// With several values, the one named "path" is taken, compared case-insensitively. With
        /// exactly one value, that value is taken whatever its name. With none, path keeps the
        /// caller's value.
        /// </summary>
        static bool GetExcelDir(RegistryKey rootdir, ref string path, ref string excelDir)
        {
            if (rootdir != null)
            {
                if (rootdir.GetValueNames().Length > 1)
                {
                    foreach (string valueName in rootdir.GetValueNames())
                    {
                        if (valueName.ToLower() == "path")
                        {
                            path = rootdir.GetValue(valueName).ToString();
                        }
                    }
                }
                else if (rootdir.GetValueNames().Length == 1)
                {
                    path = rootdir.GetValue(rootdir.GetValueNames()[0]).ToString();
                }
                // The file name is concatenated with no separator, so a folder path must end in a
                // backslash. For example, "C:\Office\Office16\" checks
                // "C:\Office\Office16\Excel.exe".
                if (File.Exists(path) || File.Exists(path + "Excel.exe"))
                {
                    excelDir = path;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Compares numerically instead of as strings. "9.0" sorts before "12.0" here, whereas
        /// ordinal order would put "12.0" first. Unparsable names compare as 0, but GetExcelDir
        /// only passes names that parse.
        /// </summary>
        static int Compare(string x, string y)
        {
            double xx, yy;
            double.TryParse(x, out xx);
            double.TryParse(y, out yy);

            if (xx == yy)
            {
                return 0;
            }
            else if (xx > yy)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
    }
}

namespace Velnera.AppUpdater
{
    /// <summary>
    /// Holds the shell32 interop used to run the batch file hidden.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// Passed to ShellExecute as its show-window value. Some names are aliases sharing a value,
        /// such as SW_NORMAL and SW_SHOWNORMAL, and only SW_HIDE is used in this code.
        /// </summary>
        public enum ShowWindowCommands : int
        {
            /// <summary>
            /// <para>隐藏窗口并激活其他窗口</para>
            /// <para>Hides the window and activates another window.</para>
            /// </summary>
            SW_HIDE = 0,
            /// <summary>
            /// <para>激活并显示一个窗口。如果窗口被最小化或最大化，系统会将其恢复到初始大小和位置</para>
            /// <para>Activates and displays a window. If the window is minimized or maximized, the system restores it to its original size and position. An application should specify this flag when displaying the window for the first time.</para>
            /// </summary>
            SW_SHOWNORMAL = 1,
            /// <summary>
            /// 激活并显示一个窗口。如果窗口被最小化或最大化，系统会将其恢复到初始大小和位置
            /// SW_SHOWNORMAL
            /// Activates and displays a window. If the window is minimized or maximized, the system restores it to its original size and position. An application should specify this flag when displaying the window for the first time.
            /// </summary>
            SW_NORMAL = 1,
            /// <summary>
            /// <para>激活窗口并以最小化方式显示</para>
            /// <para>Activates the window and displays it as a minimized window.</para>
            /// </summary>
            SW_SHOWMINIMIZED = 2,
            /// <summary>
            /// <para>  最大化一个窗口，并且激活它</para>
            /// <para>Maximizes the specified window.</para>
            /// </summary>
            SW_SHOWMAXIMIZED = 3,
            /// <summary>
            /// 最大化一个窗口
            /// SW_SHOWMAXIMIZED
            /// Maximizes the specified window.
            /// </summary>
            SW_MAXIMIZE = 3,
            /// <summary>
            /// <para>以窗口最近一次的大小和状态显示窗口。激活窗口仍然维持当前激活状态</para>
            /// <para>Displays a window in its most recent size and position. The active window remains active.</para>
            /// </summary>
            SW_SHOWNOACTIVATE = 4,
            /// <summary>
            /// <para>以窗口当前的大小和位置激活并显示窗口</para>
            /// <para>Activates the window and displays it in its current size and position.</para>
            /// </summary>
            SW_SHOW = 5,
            /// <summary>
            /// <para>最小化一个窗口，激活处于顺序中的下一个顶层窗口</para>
            /// <para>Minimizes the specified window and activates the next top-level window in the z-order.</para>
            /// </summary>
            SW_MINIMIZE = 6,
            /// <summary>
            /// <para>窗口以最小化的形式显示，激活窗口仍然维持当前激活状态</para>
            /// <para>Displays the window as a minimized window. The active window remains active.</para>
            /// </summary>
            SW_SHOWMINNOACTIVE = 7,
            /// <summary>
            /// <para>以窗口最近一次的大小和状态显示窗口。激活窗口仍然维持当前激活状态</para>
            /// <para>Displays the window in its current size and position. The active window remains active.</para>
            /// </summary>
            SW_SHOWNA = 8,
            /// <summary>
            /// <para> 激活并显示窗口。如果窗口最小化或最大化，则系统将窗口恢复到原来的尺寸和位置。应用程序在第一次显示窗口的时候应该指定此标志</para>
            /// <para>Activates and displays the window. If the window is minimized or maximized, the system restores it to its original size and position. An application should specify this flag when restoring a minimized window.</para>
            /// </summary>
            SW_RESTORE = 9,
            /// <summary>
            /// <para>依据在STARTUPINFO结构中指定的SW_FLAG标志设定显示状态，STARTUPINFO 结构是由启动应用程序的程序传递给CreateProcess函数的</para>
            /// <para>Sets the show state based on the SW_* value specified in the STARTUPINFO structure passed to the CreateProcess function by the program that started the application.</para>
            /// </summary>
            SW_SHOWDEFAULT = 10,
            /// <summary>
            /// SW_MAX 10
            /// </summary>
            SW_MAX = 10
        }

        /// <summary>
        /// CharSet.Unicode binds to the wide-character ShellExecuteW, and the enum is marshalled as
        /// its int value.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecute", CharSet = CharSet.Unicode)]
        internal static extern IntPtr ShellExecute(IntPtr hwnd, string lpszOp, string lpszFile, string lpszParams,
            string lpszDir, ShowWindowCommands FsShowCmd);
    }
}
