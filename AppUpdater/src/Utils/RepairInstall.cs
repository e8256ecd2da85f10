/*
 * Abstract base for install, uninstall and repair routines, with static and instance helpers that
 * change the install folder and the Windows registry. InstallPath resolves and caches the folder
 * holding the executing assembly, and the high-DPI and install-path helpers build their file paths
 * and registry values from it. The registry helpers open keys under HKCU, HKLM (both the default
 * and the 32-bit view) or HKCR, create missing keys, write values and close handles. Each file or
 * registry helper wraps its work in a try block and swallows any exception, so a failure shows
 * only as a missing effect. Subclasses must supply Install and UnInstall, while Repair4Start and
 * ManualRepair report success unless overridden.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Velnera.Utils
{
    public abstract class RepairInstall : IDisposable
    {

        /// <summary>
        /// 安装
        /// </summary>
        public abstract bool Install();

        /// <summary>
        /// 卸载
        /// </summary>
        public abstract bool UnInstall();

        /// <summary>
        /// Cache for InstallPath. An empty string means not yet resolved; it is filled on first
        /// read and never reset.
        /// </summary>
        private static string _installPath = "";

        public static string InstallPath
        {
            get
            {
                // Example: an assembly Location of "C:\App\Updater.dll" yields "C:\App". Location
                // is empty when the assembly was loaded from bytes, and then the AppDomain base
                // directory is used instead.
                if (string.IsNullOrEmpty(_installPath))
                {
                    var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                    if (string.IsNullOrEmpty(assemblyLocation))
                    {
                        assemblyLocation = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                    }
                    else
                    {
                        assemblyLocation = Path.GetDirectoryName(assemblyLocation);
                    }
                    _installPath = assemblyLocation;
                }
                return _installPath;
            }
        }

        #region IDisposable 成员

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The base Dispose(bool) does nothing, so suppressing finalization only matters for
            // subclasses that override it to release resources.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion IDisposable 成员

        /// <summary>
        /// Default for subclasses that need no start-up repair; it reports success.
        /// </summary>
        public virtual bool Repair4Start()
        {
            return true;
        }

        /// <summary>
        /// Default ignores both arguments and reports success.
        /// </summary>
        public virtual bool ManualRepair(string excelExePath, string excelVersion)
        {
            return true;
        }

        public bool IsWin7System
        {
            // True for any NT version with major 6 or higher, not only 6.1. For example, XP at 5.1
            // gives false and 10.0 gives true.
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        public void ChangeEvn4Xp()
        {
            try
            {
                // On systems older than major version 6, the XP build of the NanUI DLL next to the
                // assembly replaces the regular one. The old file is deleted first because
                // File.Move throws when the target exists. After the move the XP file is gone, so
                // later calls change nothing.
                if (!IsWin7System)
                {
                    var xpNanUIDll = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "NetDimension.NanUI.XP.dll");
                    var nanUIDll = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "NetDimension.NanUI.dll");
                    if (File.Exists(xpNanUIDll))
                    {
                        if (File.Exists(nanUIDll))
                        {
                            File.Delete(nanUIDll);
                        }
                        File.Move(xpNanUIDll, nanUIDll);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Sets AppCompatFlags Layers entries for up to three browser subprocess executables under
        /// InstallPath. Each value name is the full executable path and the value is the
        /// compatibility flag.
        /// </summary>
        public static void DisableHeighDpi()
        {
            try
            {
                // Opened with write rights only. If the key does not exist yet, it is created.
                var reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
                    RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
                if (reg == null)
                {
                    reg = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers");
                }
                if (reg == null)
                {
                    Registry.CurrentUser.Close();
                    return;
                }
                var browserSubprocess = Path.Combine(InstallPath, "BrowserSubprocess.exe");
                var browserSubprocess64 = Path.Combine(InstallPath, "BrowserSubprocess64.exe");
                var outputBrowserSubprocess = Path.Combine(InstallPath, "DwgGrillTool", "BrowserSubprocess.exe");
                string key = "HIGHDPIAWARE";
                // Only versions with major 6 or higher and minor 2 or higher get the "~ " prefixed
                // flag. Tracing the check, 6.2 and 6.3 take the prefix, while 6.1 and 10.0 (minor
                // 0) keep the plain value.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2)
                {
                    key = "~ HIGHDPIAWARE";
                }
                // A value is written only for executables present on disk; missing files leave the
                // registry untouched.
                if (File.Exists(browserSubprocess))
                {
                    reg.SetValue(browserSubprocess, key);
                }
                if (File.Exists(browserSubprocess64))
                {
                    reg.SetValue(browserSubprocess64, key);
                }
                if (File.Exists(outputBrowserSubprocess))
                {
                    reg.SetValue(outputBrowserSubprocess, key);
                }
                reg.Close();
                reg.Dispose();
                Registry.LocalMachine.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Removes the same three value names that DisableHeighDpi writes. DeleteValue with false
        /// does not throw for an absent value, so names that were never written are passed over
        /// quietly.
        /// </summary>
        public static void DelDisableHeighDpi()
        {
            try
            {
                var reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers",
                    RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
                if (reg == null)
                {
                    Registry.CurrentUser.Close();
                    return;
                }
                var browserSubprocess = Path.Combine(InstallPath, "BrowserSubprocess.exe");
                var browserSubprocess64 = Path.Combine(InstallPath, "BrowserSubprocess64.exe");
                var outputBrowserSubprocess = Path.Combine(InstallPath, "DwgGrillTool", "BrowserSubprocess.exe");
                reg.DeleteValue(browserSubprocess, false);
                reg.DeleteValue(browserSubprocess64, false);
                reg.DeleteValue(outputBrowserSubprocess, false);
                reg.Close();
                reg.Dispose();
                Registry.LocalMachine.Close();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Makes sure HKCR\MIME\Database\Content Type\application/x-autocad exists and that its
        /// Extension value is ".dwg". Each level of the path is opened or created in turn from the
        /// top, and its handle is closed before the next level.
        /// </summary>
        public static void AddReg4Dwg()
        {
            try
            {
                //HKEY_CLASSES_ROOT\MIME
                var key = Registry.ClassesRoot.OpenSubKey(@"MIME", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey(@"MIME");
                }
                key.Close();

                //HKEY_CLASSES_ROOT\MIME\Database
                key = Registry.ClassesRoot.OpenSubKey(@"MIME\Database", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey(@"MIME\Database");
                }
                key.Close();

                //HKEY_CLASSES_ROOT\MIME\Database\Content Type
                key = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey(@"MIME\Database\Content Type");
                }
                key.Close();

                //HKEY_CLASSES_ROOT\MIME\Database\Content Type\application/x-autocad
                key = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type\application/x-autocad",
                    RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ExecuteKey);
                // A key just returned by CreateSubKey is writable, so Extension can be set on it
                // directly.
                if (key == null)
                {
                    key = Registry.ClassesRoot.CreateSubKey(@"MIME\Database\Content Type\application/x-autocad");

                    key.SetValue("Extension", ".dwg");
                }
                else
                {
                    //文件后缀
                    if (key.GetValue("Extension") == null || key.GetValue("Extension").ToString().ToLower() != ".dwg")
                    {
                        key = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type\application/x-autocad",
                            RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
                        key.SetValue("Extension", ".dwg");
                    }
                }
                key.Close();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Records the install folder under SOFTWARE\VelneRa\&lt;keyName&gt; in HKCU, then HKLM,
        /// then the 32-bit view of HKLM. All three calls share one try block, so an exception in an
        /// earlier hive (for example, no HKLM write access) skips the ones after it.
        /// </summary>
        public void WriteInstallPath(string keyName, string description)
        {
            try
            {
                WriteInstallPath(Registry.CurrentUser, keyName, description);
                WriteInstallPath(Registry.LocalMachine, keyName, description);
                //兼容32位
                var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                WriteInstallPath(localMachine32, keyName, description);
            }
            catch (Exception ex)
            {
            }
        }

        private void WriteInstallPath(RegistryKey root, string keyName, string description)
        {
            if (root == null)
            {
                return;
            }
            //获取安装位置
            var filenamePath = InstallPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

            var key = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
            if (key != null)
            {
                var velneRa = key.OpenSubKey("VelneRa", true);
                if (velneRa == null)
                {
                    velneRa = key.CreateSubKey("VelneRa", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                var productKey = velneRa.OpenSubKey(keyName, true);
                if (productKey == null)
                {
                    productKey = velneRa.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                // Both paths are compared after lowercasing, trimming and separator normalisation.
                // For example, a stored "c:\app\ " matches "C:\App" and nothing is written.
                // Description is therefore rewritten only when the path is missing or differs.
                var regInstallPath = productKey.GetValue("INSTALLPATH");
                if (regInstallPath != null)
                {
                    if (filenamePath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar)
                        !=
                        regInstallPath.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                    {
                        productKey.SetValue("Description", description);
                        productKey.SetValue("INSTALLPATH", filenamePath);
                    }
                }
                else
                {
                    productKey.SetValue("Description", description);
                    productKey.SetValue("INSTALLPATH", filenamePath);
                }
                key.Close();
                key.Dispose();
            }
            // The root key passed in is closed after each hive is processed.
            root.Close();
        }

        /// <summary>
        /// Deletes the whole SOFTWARE\VelneRa\&lt;keyName&gt; tree in the same three hives and
        /// order as WriteInstallPath. The VelneRa key itself stays, even when it is left empty.
        /// </summary>
        public void DeleteInstallPath(string keyName)
        {
            try
            {
                DeleteInstallPath(Registry.CurrentUser, keyName);
                DeleteInstallPath(Registry.LocalMachine, keyName);
                //兼容32位
                var localMachine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                DeleteInstallPath(localMachine32, keyName);
            }
            catch (Exception ex)
            {
            }
        }

        private void DeleteInstallPath(RegistryKey root, string keyName)
        {
            if (root == null)
            {
                return;
            }
            var key = root.OpenSubKey("SOFTWARE", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.WriteKey);
            if (key != null)
            {
                var velneRa = key.OpenSubKey("VelneRa", true);
                if (velneRa != null)
                {
                    // Passing false means an absent product key does not throw.
                    velneRa.DeleteSubKeyTree(keyName, false);
                }

                key.Close();
                key.Dispose();
            }
            root.Close();
        }

        /// <summary>
        /// Sets HKLM FipsAlgorithmPolicy\Enabled to DWORD 0, turning off FIPS-only mode. In that
        /// mode .NET's non-compliant MD5 implementation throws on creation. This needs write access
        /// to HKLM; without it, OpenSubKey throws and the exception is swallowed. If the key does
        /// not exist, nothing is written.
        /// </summary>
        public static void EnableFips4GetMd5()
        {
            try
            {
                var reg = Registry.LocalMachine;
                var key = reg.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key != null)
                {
                    var value = key.GetValue("Enabled");
                    // The comparison uses ToString, so both an integer 0 and a string "0" count as
                    // already disabled and are left as is.
                    if (value == null || value.ToString() != "0")
                    {
                        key.SetValue("Enabled", 0);
                    }
                    key.Close();
                    key.Dispose();
                }
                reg.Close();
            }
            catch (Exception ex)
            {
            }
        }
    }
}
