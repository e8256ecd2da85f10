/*
 * Configures Excel so that an xll add-in from the install folder loads, and undoes that setup on
 * uninstall. GetExcelInfo fills the shared `_listExcelInfo` with every Excel of version 12 or
 * later found under HKLM, from both registry views, together with its version key and bitness. The
 * per-version steps then walk that list and edit the matching keys under HKCU: they add trusted
 * locations and OPEN values, clear disabled items, turn add-ins back on and remove stale entries.
 * Install, Repair4Start, UnInstall and ManualRepair are the entry points, and each one fills the
 * list before it calls any step that reads it. Install also removes old shortcuts and files and
 * adds a formula group to the project fee XML files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using log4net;
using Microsoft.Win32;

namespace Velnera.Utils
{
    /// <summary>
    /// Carries out one repair pass on the Excel and file-system state. Members it uses but does not
    /// declare, such as InstallPath, WriteInstallPath and DisableHeighDpi, come from RepairInstall.
    /// </summary>
    public sealed class RepairExWinner : RepairInstall
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RepairExWinner));
        /// <summary>
        /// One entry per detected Excel install, sorted by numeric version. It is empty until
        /// GetExcelInfo runs, and every per-version registry step does nothing for an empty list.
        /// </summary>
        private List<ExcelInfo> _listExcelInfo = new List<ExcelInfo>();

        public RepairExWinner()
            : base()
        {
        }

        /// <summary>
        /// Empties the list and then drops the reference to it. After disposal, any step that
        /// iterates the list would throw, so the instance cannot be reused.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _listExcelInfo.Clear();
            _listExcelInfo = null;
        }

        /// <summary>
        /// The order matters. GetExcelInfo must run first because every registry step reads its
        /// list. DelOtherXllReg removes trusted locations and OPEN values left by other install
        /// folders before WriteXllReg adds the current ones. The return value is WriteXllReg's
        /// result, which is true only when it wrote at least one registry entry.
        /// </summary>
        public override bool Install()
        {
            GetExcelInfo();
            DisInternetFilesInPV();
            EnableAllAddins();

            EnabledDisabledItems();

            DisableWpsReg();

            DisableOfficeStart();

            DisableHeighDpi();

            DelOtherXllReg();

            DelOldExWinnerReg();

            DelExWinner35Lnk();

            DelStartInfo();

            DelFirstFlag();

            DelCache();

            DelCustomReport();

            ChangeEvn4Xp();

            AddFormula4Xml();

            AddReg4Dwg();
            EnableFips4GetMd5();

            // Records the install folder under the given key and display name through the base
            // class before the xll entries are written.
            WriteInstallPath("ExWinner", "ExWinner成套报价软件");

            return WriteXllReg();
        }

        /// <summary>
        /// Adds the formula group first to the install folder's own ProjectFeeXml. It then does the
        /// same for each second-level folder under userInfo, using the install folder's
        /// ProjectFeeXml as the source for the formula file.
        /// </summary>
        private void AddFormula4Xml()
        {
            string myFeeXmlPath = Path.Combine(InstallPath, "ProjectFeeXml");
            // The install folder's own copy gets no source folder, so this call only registers the
            // formula group in files that are already there.
            AddFormula4Xml(myFeeXmlPath, "");

            string users = Path.Combine(InstallPath, "userInfo");
            if (Directory.Exists(users) == false)
                return;

            DirectoryInfo dir = new DirectoryInfo(users);
            // Goes exactly two levels deep: userInfo\<first>\<second>\ProjectFeeXml. Folders at
            // any other depth are not touched.
            foreach (DirectoryInfo item1 in dir.GetDirectories())
            {
                foreach (DirectoryInfo item2 in item1.GetDirectories())
                {
                    string srcFeeXmlPath = Path.Combine(InstallPath, "ProjectFeeXml");
                    myFeeXmlPath = Path.Combine(item2.FullName, "ProjectFeeXml");
                    AddFormula4Xml(myFeeXmlPath, srcFeeXmlPath);
                }
            }
        }

        /// <summary>
        /// Two steps. The first copies the formula XML into the target folder when the target lacks
        /// it and the source has it, and never overwrites an existing copy. The second appends a
        /// FormulaGroup element with the matching Guid to FormulaGroup.xml. Running it again
        /// changes nothing, because an existing element with that Guid ends the method before
        /// anything is appended.
        /// </summary>
        private void AddFormula4Xml(string myFeeXmlPath, string srcFeeXmlPath = "")
        {
            if (Directory.Exists(myFeeXmlPath) && Directory.Exists(srcFeeXmlPath))
            {
                var myFormulaPath = Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml");
                var srcFormulaPath = Path.Combine(srcFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml");
                if (!File.Exists(myFormulaPath) && File.Exists(srcFormulaPath))
                    File.Copy(srcFormulaPath, myFormulaPath);
            }

            string path = Path.Combine(myFeeXmlPath, "FormulaGroup.xml");
            if (!File.Exists(path))
                return;
            // The group entry is only written when its formula file is present, so
            // FormulaGroup.xml never refers to a file that is missing in this folder.
            if (!File.Exists(Path.Combine(myFeeXmlPath, "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml")))
                return;
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(path);
                XmlNode xmlDocNode = xmlDoc.SelectSingleNode("FormulaGroups");
                // Only the direct children of the FormulaGroups root are checked. A matching Guid
                // deeper in the tree would not stop a second entry.
                foreach (XmlElement childNode in xmlDocNode.ChildNodes)
                {
                    if (childNode.HasAttribute("Guid") && childNode.GetAttribute("Guid") == "232cc66d-f0b4-4cb6-94e8-ab89f93dfc46")
                        return;
                }
                // The new group is appended last, and its DisplayOrder is fixed at 11 whatever
                // orders the existing groups use.
                XmlElement xmlNode = xmlDoc.CreateElement("FormulaGroup");
                xmlNode.SetAttribute("Name", "人工辅料定额公式");
                xmlNode.SetAttribute("DisplayOrder", "11");
                xmlNode.SetAttribute("Guid", "232cc66d-f0b4-4cb6-94e8-ab89f93dfc46");
                xmlNode.SetAttribute("IsDefault", "0");
                xmlNode.SetAttribute("IsFormula", "0");
                xmlDocNode.AppendChild(xmlNode);
                xmlDoc.Save(path);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                Console.WriteLine("修改人工辅料公式失败!");
            }
        }

        /// <summary>
        /// Removes what Install adds. It clears the disabled-items lists, removes the DPI entry and
        /// the custom report files, deletes the recorded install path, and then removes every
        /// trusted location and OPEN value tied to the add-in, whatever folder they point to.
        /// </summary>
        public override bool UnInstall()
        {
            GetExcelInfo();
            EnabledDisabledItems();

            DelDisableHeighDpi();

            DelCustomReport();

            DeleteInstallPath("ExWinner");
            return DeletAllXllReg();
        }

        /// <summary>
        /// A lighter form of Install for start-up. It skips the protected-view change, the file and
        /// cache cleanup, the formula XML update and the later base-class steps, but still removes
        /// stale entries before writing the current ones.
        /// </summary>
        public override bool Repair4Start()
        {
            GetExcelInfo();
            EnableAllAddins();
            EnabledDisabledItems();

            DisableWpsReg();

            DisableOfficeStart();

            DisableHeighDpi();

            DelOtherXllReg();

            DelOldExWinnerReg();

            DelExWinner35Lnk();

            ChangeEvn4Xp();

            WriteInstallPath("ExWinner", "ExWinner成套报价软件");
            return WriteXllReg();
        }

        #region 操作Excel注册表

        /// <summary>
        /// Lists the Office version subkeys under HKLM. Each name that parses as a number of 12 or
        /// more and has an Excel\InstallRoot key is read. The first value of InstallRoot is taken
        /// either as the exe path itself or as a folder holding Excel.exe. For example,
        /// "C:\Office16\" fails File.Exists and becomes "C:\Office16\Excel.exe". Only paths that
        /// exist on disk are kept.
        /// </summary>
        private void GetExcelInfo()
        {
            _listExcelInfo.Clear();
            RegistryKey rKeyLM = Registry.LocalMachine;
            RegistryKey officeKey = rKeyLM.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (officeKey != null)
            {
                string[] keyNames = officeKey.GetSubKeyNames();
                foreach (string tmpKeyName in keyNames)
                {
                    RegistryKey excelKey = officeKey.OpenSubKey(tmpKeyName + @"\Excel\InstallRoot", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                    // The numeric check drops non-version subkeys such as "Common". Any version
                    // below 12 is skipped even when it has an InstallRoot.
                    if (Double.TryParse(tmpKeyName, out double excelVer) && excelVer >= 12 && excelKey != null)
                    {
                        string excelPath = excelKey.GetValue(excelKey.GetValueNames()[0]).ToString();
                        if (!File.Exists(excelPath))
                            excelPath = Path.Combine(excelKey.GetValue(excelKey.GetValueNames()[0]).ToString(), "Excel.exe");

                        if (File.Exists(excelPath))
                            _listExcelInfo.Add(GetExcelInfo(officeKey, tmpKeyName, excelPath));

                        excelKey.Close();
                        excelKey.Dispose();
                    }
                }
                officeKey.Close();
                officeKey.Dispose();
            }

            rKeyLM.Close();
            // In a 64-bit process the first pass reads the 64-bit view, so the 32-bit view is
            // searched afterwards. The final sort orders entries by version, so for example "12.0"
            // comes before "16.0".
            GetExcelInfoX64();
            _listExcelInfo.Sort(Compare);
        }

        /// <summary>
        /// Runs only when pointers are wider than 4 bytes, meaning a 64-bit process. It repeats the
        /// HKLM scan on the 32-bit registry view.
        /// </summary>
        private void GetExcelInfoX64()
        {
            if (IntPtr.Size <= 4)
                return;
            RegistryKey rkLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            RegistryKey officeKey = rkLM.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                rkLM.Dispose();
                return;
            }

            string[] keyNames = officeKey.GetSubKeyNames();
            foreach (string tmpKeyName in keyNames)
            {
                RegistryKey excelKey = officeKey.OpenSubKey(tmpKeyName + @"\Excel\InstallRoot", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (Double.TryParse(tmpKeyName, out double excelVer) && excelVer >= 12 && excelKey != null)
                {
                    string excelPath = excelKey.GetValue(excelKey.GetValueNames()[0]).ToString();
                    if (!File.Exists(excelPath))
                        excelPath = Path.Combine(excelKey.GetValue(excelKey.GetValueNames()[0]).ToString(), "Excel.exe");

                    // An exe path already found in the 64-bit view is not added again. The
                    // comparison is exact and case-sensitive.
                    if (File.Exists(excelPath))
                        if (_listExcelInfo.Find(s => { return s.FullPath.Equals(excelPath); }) == null)
                            _listExcelInfo.Add(GetExcelInfo(officeKey, tmpKeyName, excelPath));

                    excelKey.Close();
                    excelKey.Dispose();
                }
            }

            officeKey.Close();
            officeKey.Dispose();
            rkLM.Dispose();
        }

        /// <summary>
        /// Builds one entry from the exe path and the version key name. Bitness comes first from
        /// the exe header. If that yields nothing, the entry defaults to "32" and is set to "64"
        /// only when the Outlook key of the same version has a Bitness value of "x64".
        /// </summary>
        private ExcelInfo GetExcelInfo(RegistryKey officeKey, string mapped, string excelPath)
        {
            ExcelInfo info = new ExcelInfo
            {
                FullPath = excelPath,
                Mapped = mapped,
                Bitness = GetExcelBitByExe(excelPath)
            };
            if (string.IsNullOrEmpty(info.Bitness))
            {
                info.Bitness = "32";
                RegistryKey outlookKey = officeKey.OpenSubKey(mapped + @"\Outlook", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (outlookKey != null && outlookKey.GetValue("Bitness") != null)
                {
                    if (outlookKey.GetValue("Bitness").ToString().ToLower() == "x86")
                        info.Bitness = "32";
                    else if (outlookKey.GetValue("Bitness").ToString().ToLower() == "x64")
                        info.Bitness = "64";

                    outlookKey.Close();
                    outlookKey.Dispose();
                }
            }

            return info;
        }

        /// <summary>
        /// Returns "32" or "64" from the PE header in the first 1024 bytes of the file, or an empty
        /// string when the file cannot be read or no signature is found. Errors are swallowed, so
        /// the caller falls back to the registry.
        /// </summary>
        private string GetExcelBitByExe(string excelExePath)
        {
            string bitness = "";
            try
            {
                using (FileStream fsRead = new FileStream(excelExePath, FileMode.Open, FileAccess.Read))
                {
                    string content = "";
                    using (BinaryReader reader = new BinaryReader(fsRead, Encoding.UTF8))
                    {
                        int len = (int)fsRead.Length;
                        if (len > 1024)
                            len = 1024;
                        byte[] byteArry = reader.ReadBytes(len);
                        content = Encoding.UTF8.GetString(byteArry);

                        reader.Close();
                    }
                    // The bytes are matched as decoded UTF-8 text. After the PE signature, the
                    // machine field begins with 'L' for x86 or 'd' for x64. The loop allows one to
                    // ten NULs between "PE" and that letter: the first try is "\0PE\0L", the
                    // second "\0PE\0\0L", and so on.
                    if (content.IndexOf("PE") >= 0)
                    {
                        //\0PE\0\0L  or \0PE\0\0d
                        StringBuilder sb = new StringBuilder("\0");
                        string isX32 = "";
                        string isX64 = "";
                        for (int i = 0; i < 10; i++)
                        {
                            isX32 = "\0" + "PE" + sb.ToString() + "L";
                            isX64 = "\0" + "PE" + sb.ToString() + "d";
                            if (content.IndexOf(isX32) >= 0)
                            {
                                bitness = "32";
                                break;
                            }
                            else if (content.IndexOf(isX64) >= 0)
                            {
                                bitness = "64";
                                break;
                            }
                            sb.Append("\0");
                        }
                    }

                    fsRead.Close();
                }
            }
            catch (Exception)
            {
            }

            return bitness;
        }

        /// <summary>
        /// Picks the first free name in the sequence Location0, Location1 and so on. For example,
        /// if Location0, Location1 and Location3 exist, it returns Location2. A null list means the
        /// Trusted Locations key was just created, so it returns Location0.
        /// </summary>
        private string GetLocationName(List<string> lsNames)
        {
            if (lsNames == null)
                return "Location0";

            string key = "";
            string lcs = "Location";
            for (int i = 0; ; i++)
            {
                key = lcs + i;
                if (lsNames.Contains(key) == false)
                    break;
            }
            return key;
        }

        /// <summary>
        /// Picks the first free OPEN value name in the order OPEN, OPEN1, OPEN2 and so on. For
        /// example, if OPEN and OPEN1 exist, it returns OPEN2. A null list means the Options key
        /// was just created.
        /// </summary>
        private string GetOpenName(List<string> lsNames)
        {
            if (lsNames == null)
                return "OPEN";

            string key = "OPEN";
            string lcs = "OPEN";
            for (int i = 0; ; i++)
            {
                if (i > 0)
                    key = lcs + i;
                if (lsNames.Contains(key) == false)
                    break;
            }
            return key;
        }

        /// <summary>
        /// Orders entries by version key parsed as a number. A key that fails to parse counts as 0
        /// and sorts first.
        /// </summary>
        private int Compare(ExcelInfo x, ExcelInfo y)
        {
            double.TryParse(x.Mapped, out double a);
            double.TryParse(y.Mapped, out double b);

            if (a == b)
                return 0;
            if (a > b)
                return 1;
            return -1;
        }

        #region 写Xll启动路径

        /// <summary>
        /// For each detected Excel, adds the install folder as a trusted location and then an OPEN
        /// value that loads the xll. The result is true if either step wrote anything for any
        /// version, and false when the HKCU Office key is missing.
        /// </summary>
        private bool WriteXllReg()
        {
            bool flag = false;
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return flag;
            }

            foreach (var excelInfo in _listExcelInfo)
            {
                // WriteTrustedLocationReg returns true only when this version has no key under
                // HKCU Office. In that case the OPEN value is skipped too, and otherwise it is
                // always written.
                if (!WriteTrustedLocationReg(officeKey, excelInfo, ref flag))
                {
                    WriteOpenXllReg(officeKey, excelInfo, ref flag);
                }
            }

            officeKey.Close();
            officeKey.Dispose();

            Registry.CurrentUser.Close();
            return flag;
        }

        /// <summary>
        /// Looks through the LocationN subkeys for a Path equal to the install folder. The
        /// comparison ignores case, treats '/' and '\' alike and ignores trailing separators, so
        /// "D:\App\" matches "d:/app". If no match is found, it adds a new LocationN with
        /// AllowSubfolders=1 and sets flag.
        /// </summary>
        private bool WriteTrustedLocationReg(RegistryKey officeKey, ExcelInfo excelInfo, ref bool flag)
        {
            try
            {
                bool findvalue = false;
                List<string> locationNames = null;
                string installDir = InstallPath;
                RegistryKey excelKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Security\Trusted Locations", true);
                if (excelKey != null)
                {
                    locationNames = new List<string>(excelKey.GetSubKeyNames());
                    // Only subkeys named "location" plus an integer, in any case, are checked.
                    // Other subkeys under Trusted Locations are ignored.
                    var list = locationNames.FindAll(loc => { int id; return loc.ToLower().StartsWith("location") && int.TryParse(loc.ToLower().Replace("location", ""), out id); });
                    foreach (string item in list)
                    {
                        RegistryKey locKey = excelKey.OpenSubKey(item, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                        object objPath = locKey.GetValue("Path");
                        if (objPath != null && installDir.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar) == objPath.ToString().Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar))
                            findvalue = true;
                    }
                }
                else
                {
                    // If the Trusted Locations key is missing but the version key exists, the
                    // Excel\Security\Trusted Locations chain is created. If the version key is
                    // missing, nothing is created for that version.
                    RegistryKey officeVerKey = officeKey.OpenSubKey(excelInfo.Mapped, true);
                    if (officeVerKey == null)
                        return true;
                    excelKey = officeKey.CreateSubKey(excelInfo.Mapped + @"\Excel").CreateSubKey("Security").CreateSubKey("Trusted Locations");
                }

                if (excelKey != null && !findvalue)
                {
                    string locName = GetLocationName(locationNames);
                    RegistryKey locationKey = excelKey.CreateSubKey(locName);
                    locationKey.SetValue("AllowSubfolders", 1, RegistryValueKind.DWord);
                    locationKey.SetValue("Path", installDir);
                    locationKey.Close();
                    locationKey.Dispose();
                    excelKey.Close();
                    excelKey.Dispose();
                    flag = true;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            // Errors are logged and also end with false, so WriteXllReg still attempts the OPEN
            // value.
            return false;
        }

        /// <summary>
        /// Chooses the xll by bitness: "32" gives ExWinner.xll and anything else gives
        /// ExWinner64.xll. If no OPEN value with a "/r " switch already points to that path, it
        /// writes the next free OPEN name as /R "path" and sets flag.
        /// </summary>
        private void WriteOpenXllReg(RegistryKey officeKey, ExcelInfo excelInfo, ref bool flag)
        {
            try
            {
                bool findvalue = false;
                List<string> valueNames = null;
                string xllPath = excelInfo.Bitness == "32" ? Path.Combine(InstallPath, "ExWinner.xll") : Path.Combine(InstallPath, "ExWinner64.xll");
                RegistryKey excelKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Options", true);
                if (excelKey != null)
                {
                    valueNames = new List<string>(excelKey.GetValueNames());
                    // Accepts "OPEN" itself or "OPEN" followed by an integer, in any case. Values
                    // such as OPENX are left out.
                    var list = valueNames.FindAll(n => { int id; return n.ToLower().StartsWith("open") && (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out id)); });
                    foreach (string item in list)
                    {
                        string openXllPath = excelKey.GetValue(item)?.ToString() ?? string.Empty;
                        if (openXllPath.Trim().ToLower().StartsWith("/r "))
                        {
                            // The existing value is reduced to its path by dropping the leading
                            // "/r ", the quotes and any outer spaces. It is then compared,
                            // ignoring case and separator style, with the xll path.
                            if (xllPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) == (openXllPath.Trim().Substring(3).Replace("\"", "").Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)))
                                findvalue = true;
                        }
                    }
                }
                else
                {
                    // If Options is missing, it is created under the version's Excel key. When
                    // that key is also missing, excelKey stays null and nothing is written.
                    RegistryKey officeVerKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                    excelKey = officeVerKey?.CreateSubKey("Options");
                }
                if (excelKey != null && !findvalue)
                {
                    string valueName = GetOpenName(valueNames);
                    excelKey.SetValue(valueName, "/R \"" + xllPath + "\"");
                    excelKey.Close();
                    excelKey.Dispose();
                    flag = true;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Used by UnInstall. For each version it removes the add-in's trusted locations and OPEN
        /// values, and it returns true if at least one was deleted.
        /// </summary>
        private bool DeletAllXllReg()
        {
            bool bDeleted = false;
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return bDeleted;
            }

            foreach (var excelInfo in _listExcelInfo)
            {
                DeletAllTrustedLocationReg(officeKey, excelInfo, ref bDeleted);
                DeletAllOpenXllReg(officeKey, excelInfo, ref bDeleted);
            }

            officeKey.Close();
            officeKey.Dispose();

            Registry.CurrentUser.Close();

            return bDeleted;
        }

        /// <summary>
        /// Deletes each LocationN whose Path no longer exists as a folder or holds either xll name.
        /// This includes the current install folder, unlike DelOtherTrustedLocationReg.
        /// </summary>
        private static void DeletAllTrustedLocationReg(RegistryKey officeKey, ExcelInfo excelInfo, ref bool flag)
        {
            try
            {
                RegistryKey excelExKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Security\Trusted Locations", true);
                if (excelExKey == null)
                    return;

                List<string> locationNames = new List<string>(excelExKey.GetSubKeyNames());
                foreach (string item in locationNames)
                {
                    int id;
                    if (item.ToLower().StartsWith("location") && int.TryParse(item.ToLower().Replace("location", ""), out id))
                    {
                        RegistryKey locKey = excelExKey.OpenSubKey(item, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                        if (locKey != null)
                        {
                            string dirPath = locKey.GetValue("Path")?.ToString() ?? string.Empty;
                            dirPath = dirPath.Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                            if (!Directory.Exists(dirPath) || File.Exists(Path.Combine(dirPath, "exwinner.xll")) || File.Exists(Path.Combine(dirPath, "exwinner64.xll")))
                            {
                                excelExKey.DeleteSubKey(item, false);
                                flag = true;
                            }
                            locKey.Close();
                            locKey.Dispose();
                        }
                    }
                }
                excelExKey.Close();
                excelExKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Deletes each OPEN value whose path, once the "/r " switch and quotes are removed and the
        /// text is lowercased, ends with either xll file name. The folder it sits in does not
        /// matter.
        /// </summary>
        private static void DeletAllOpenXllReg(RegistryKey officeKey, ExcelInfo excelInfo, ref bool flag)
        {
            bool EndsWithXll(string str)
            {
                return str.EndsWith("exwinner.xll") || str.EndsWith("exwinner64.xll");
            }
            try
            {
                RegistryKey excelExKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Options", true);
                if (excelExKey == null)
                    return;

                List<string> valueNames = new List<string>(excelExKey.GetValueNames());
                var list = valueNames.FindAll(n => { int id; return n.ToLower().StartsWith("open") && (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out id)); });
                foreach (string item in list)
                {
                    string openXllPath = excelExKey.GetValue(item)?.ToString() ?? string.Empty;

                    if (openXllPath.Trim().ToLower().StartsWith("/r "))
                        openXllPath = openXllPath.Trim().Substring(3).Replace("\"", "").Trim();
                    else
                        openXllPath = openXllPath.Trim().Replace("\"", "").Trim();

                    openXllPath = openXllPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    if (EndsWithXll(openXllPath))
                    {
                        excelExKey.DeleteValue(item);
                        flag = true;
                    }
                }
                excelExKey.Close();
                excelExKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        #endregion

        /// <summary>
        /// For each version whose Excel\Options key exists under HKCU, sets
        /// DisableBootToOfficeStart to 1 when it is missing or not 1. Any error, including a
        /// missing Office key, ends the method without a message.
        /// </summary>
        private void DisableOfficeStart()
        {
            try
            {
                RegistryKey regMicro = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MicroSoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                foreach (var excelInfo in _listExcelInfo)
                {
                    string mapped = excelInfo.Mapped;
                    RegistryKey regExcel = regMicro.OpenSubKey(mapped + @"\Excel\Options", true);
                    if (regExcel != null)
                    {
                        object objValue = regExcel.GetValue("DisableBootToOfficeStart");
                        if (objValue == null || objValue.ToString() != "1")
                            regExcel.SetValue("DisableBootToOfficeStart", 1);

                        regExcel.Close();
                        regExcel.Dispose();
                    }
                }
                regMicro.Close();
                regMicro.Dispose();

                Registry.CurrentUser.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Two independent passes, each in its own try, so a failure in the first still lets the
        /// second run. The first deletes every value under Resiliency\DisabledItems except the one
        /// named "(默认)". The second deletes the StartupItems subtree under Resiliency.
        /// </summary>
        private void EnabledDisabledItems()
        {
            try
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MicroSoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                foreach (var excelInfo in _listExcelInfo)
                {
                    string mapped = excelInfo.Mapped;
                    RegistryKey excelKey = regKey.OpenSubKey(mapped + @"\Excel\Resiliency\DisabledItems", true);
                    if (excelKey != null)
                    {
                        string[] valueNames = excelKey.GetValueNames();
                        foreach (string name in valueNames)
                        {
                            if (name != "(默认)")
                                excelKey.DeleteValue(name, false);
                        }
                        excelKey.Close();
                        excelKey.Dispose();
                    }
                }
                regKey.Close();
                regKey.Dispose();

                Registry.CurrentUser.Close();
            }
            catch (Exception)
            {
            }
            try
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MicroSoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                foreach (var excelInfo in _listExcelInfo)
                {
                    string mapped = excelInfo.Mapped;
                    using (RegistryKey excelKey = regKey.OpenSubKey(mapped + @"\Excel\Resiliency", true))
                    {
                        excelKey?.DeleteSubKeyTree("StartupItems", false);
                        excelKey?.Close();
                    }
                }
                regKey.Close();
                regKey.Dispose();

                Registry.CurrentUser.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// For each version, resets RequireAddinSig and DisableAllAddins under Excel\Security from
        /// 1 to 0. Values that are missing or hold anything else are left alone. Each version has
        /// its own try, so one failure does not stop the others.
        /// </summary>
        private void EnableAllAddins()
        {
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return;
            }

            foreach (var excelInfo in _listExcelInfo)
            {
                string mapped = excelInfo.Mapped;
                try
                {
                    RegistryKey excelKey = officeKey.OpenSubKey(mapped + @"\Excel\Security", true);
                    if (excelKey != null)
                    {
                        object objValue = excelKey.GetValue("RequireAddinSig");
                        if (objValue != null && objValue.ToString() == "1")
                            excelKey.SetValue("RequireAddinSig", 0);
                        objValue = excelKey.GetValue("DisableAllAddins");
                        if (objValue != null && objValue.ToString() == "1")
                            excelKey.SetValue("DisableAllAddins", 0);

                        excelKey.Close();
                        excelKey.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            officeKey.Close();
            officeKey.Dispose();

            Registry.CurrentUser.Close();
        }

        /// <summary>
        /// For each version, changes DisableInternetFilesInPV under Security\ProtectedView from 0
        /// to 1. The value is only changed when it already exists and is 0.
        /// </summary>
        private void DisInternetFilesInPV()
        {
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (officeKey != null)
            {
                foreach (var excelInfo in _listExcelInfo)
                {
                    string mapped = excelInfo.Mapped;
                    try
                    {
                        RegistryKey excelKey = officeKey.OpenSubKey(mapped + @"\Excel\Security\ProtectedView", true);
                        if (excelKey != null)
                        {
                            object objValue = excelKey.GetValue("DisableInternetFilesInPV");
                            if (objValue != null && objValue.ToString() == "0")
                                excelKey.SetValue("DisableInternetFilesInPV", 1);

                            excelKey.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }
                officeKey.Close();
                officeKey.Dispose();
            }
            Registry.CurrentUser.Close();
        }

        /// <summary>
        /// Under the other office suite's key opened here, each numeric version subkey gets an
        /// et\LoadMacros key, created if needed. Both xll paths are then set to "0" there. A
        /// missing suite key ends the method quietly.
        /// </summary>
        private void DisableWpsReg()
        {
            try
            {
                string path = Path.Combine(InstallPath, "ExWinner.xll");
                string path2 = Path.Combine(InstallPath, "ExWinner64.xll");
                RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Kingsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (officeKey == null)
                    return;

                foreach (var item in officeKey.GetSubKeyNames())
                {
                    if (double.TryParse(item, out double itemName))
                    {
                        RegistryKey itemsReg = officeKey.CreateSubKey(item + @"\et\LoadMacros");
                        DisableWpsRegSetValue(itemsReg, path);
                        DisableWpsRegSetValue(itemsReg, path2);

                        itemsReg.Close();
                        itemsReg.Dispose();
                    }
                }

                officeKey.Close();
                officeKey.Dispose();
                Registry.CurrentUser.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Value names are matched against the xll path ignoring case, and every match is set to
        /// "0" if it differs. Only when no name matched is a new value named by the path added.
        /// </summary>
        private void DisableWpsRegSetValue(RegistryKey itemsReg, string xllPath)
        {
            bool flag = false;
            foreach (var pathValueName in itemsReg.GetValueNames())
            {
                if (pathValueName.ToLower() == xllPath.ToLower())
                {
                    object objValue = itemsReg.GetValue(pathValueName);
                    if (objValue == null || objValue.ToString() != "0")
                        itemsReg.SetValue(pathValueName, "0");
                    flag = true;
                }
            }
            if (!flag)
                itemsReg.SetValue(xllPath, "0");
        }

        #endregion 操作Excel注册表

        #region 删除旧注册表及文件

        /// <summary>
        /// Removes the ExWinnerLoader and ExWinner subkeys of
        /// Software\Microsoft\Office\Excel\AddIns under both HKCU and HKLM. Each hive has its own
        /// try, so an error on one, such as a missing AddIns key, is logged and the other is still
        /// processed.
        /// </summary>
        private void DelOldExWinnerReg()
        {
            void DelReg(RegistryKey key)
            {
                try
                {
                    RegistryKey hkeyCom = key.OpenSubKey(@"Software\Microsoft\Office\Excel\AddIns", true);
                    hkeyCom.DeleteSubKey("ExWinnerLoader", false);
                    hkeyCom.DeleteSubKey("ExWinner", false);
                    hkeyCom.Close();
                    hkeyCom.Dispose();
                    key.Close();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            DelReg(Registry.CurrentUser);
            DelReg(Registry.LocalMachine);
        }

        /// <summary>
        /// Deletes the shortcuts for the application, its uninstaller and the repair tool. Each
        /// name is tried in turn, and a failure for one name does not stop the next.
        /// </summary>
        private void DelExWinner35Lnk()
        {
            try
            {
                string lnkName = string.Format("{0}.lnk", "ExWinner成套报价软件");
                string unLnkName = string.Format("{0}.lnk", "卸载 ExWinner成套报价软件");
                string repLnkName = string.Format("{0}.lnk", "修复工具");
                DelExWinner35Lnk(lnkName);
                DelExWinner35Lnk(unLnkName);
                DelExWinner35Lnk(repLnkName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks the user and common desktops and two Start Menu program folders for both the user
        /// and all users, deleting the shortcut wherever it exists. An exception stops the
        /// remaining locations for this name only.
        /// </summary>
        private void DelExWinner35Lnk(string lnkName)
        {
            try
            {
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), lnkName);
                if (File.Exists(filePath))
                    File.Delete(filePath);

                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), lnkName);
                if (File.Exists(filePath))
                    File.Delete(filePath);

                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), lnkName);
                if (File.Exists(filePath))
                    File.Delete(filePath);

                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                filePath = Path.Combine(folderPath, "利驰软件", @"ExWinner成套报价软件", lnkName);
                if (File.Exists(filePath))
                    File.Delete(filePath);
                filePath = Path.Combine(folderPath, "利驰软件", @"ExWinner成套报价软件(DHub)", lnkName);
                if (File.Exists(filePath))
                    File.Delete(filePath);

                string commonFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                filePath = Path.Combine(commonFolderPath, "利驰软件", @"ExWinner成套报价软件", lnkName);
                if (File.Exists(filePath))
                    File.Delete(filePath);
                filePath = Path.Combine(commonFolderPath, "利驰软件", @"ExWinner成套报价软件(DHub)", lnkName);
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes start.txt and start.bat from the install folder. Each file has its own try, so a
        /// locked first file does not block the second.
        /// </summary>
        private void DelStartInfo()
        {
            void DelFile(string file)
            {
                try
                {
                    string filePath = Path.Combine(InstallPath, file);
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception)
                {
                }
            }
            DelFile("start.txt");
            DelFile("start.bat");
        }

        /// <summary>
        /// Deletes the install folder's Cache directory with everything under it. Errors are
        /// ignored.
        /// </summary>
        private void DelCache()
        {
            try
            {
                string filePath = Path.Combine(InstallPath, "Cache");
                if (Directory.Exists(filePath))
                    Directory.Delete(filePath, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the IsFirst marker file in the install folder if present. Errors are ignored.
        /// </summary>
        private void DelFirstFlag()
        {
            try
            {
                string filePath = Path.Combine(InstallPath, "IsFirst");
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes three report and template files from the install folder. Each deletion is
        /// independent and fails silently.
        /// </summary>
        private void DelCustomReport()
        {
            void DelFile(string file)
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (Exception)
                {
                }
            }
            DelFile(Path.Combine(InstallPath, "甲方报表(valrivik).xlsx"));
            DelFile(Path.Combine(InstallPath, "ExcelTemplate", "SGCC_Model.xlsx"));
            DelFile(Path.Combine(InstallPath, "ExcelTemplate", "SGCC_NoModel.xlsx"));
        }

        #endregion 删除旧注册表及文件

        #region 删除旧的Excel启动路径

        /// <summary>
        /// Removes trusted locations and OPEN values that belong to the add-in but not to the
        /// current install, for every detected version. Install and Repair4Start call it before
        /// WriteXllReg, so only current entries remain afterwards.
        /// </summary>
        private void DelOtherXllReg()
        {
            RegistryKey officeKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
            if (officeKey == null)
            {
                Registry.CurrentUser.Close();
                return;
            }

            foreach (var excelInfo in _listExcelInfo)
            {
                DelOtherTrustedLocationReg(officeKey, excelInfo);
                DelOtherOpenXllReg(officeKey, excelInfo);
            }

            officeKey.Close();
            officeKey.Dispose();

            Registry.CurrentUser.Close();
        }

        private static void DelOtherTrustedLocationReg(RegistryKey officeKey, ExcelInfo excelInfo)
        {
            try
            {
                // The install folder is normalized the same way as each Path value: trimmed,
                // lowercased, with '/' turned into '\' and trailing separators removed. This makes
                // equal folders compare equal.
                string installDir = (InstallPath ?? string.Empty).Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                RegistryKey excelExKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Security\Trusted Locations", true);
                if (excelExKey == null)
                    return;

                List<string> locationNames = new List<string>(excelExKey.GetSubKeyNames());
                foreach (string item in locationNames)
                {
                    int id;
                    if (item.ToLower().StartsWith("location") && int.TryParse(item.ToLower().Replace("location", ""), out id))
                    {
                        RegistryKey locKey = excelExKey.OpenSubKey(item, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                        if (locKey != null)
                        {
                            string dirPath = locKey.GetValue("Path")?.ToString() ?? string.Empty;
                            dirPath = dirPath.Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                            // An entry is kept when it is the install folder. Otherwise it is
                            // deleted if its folder is gone or holds either xll. For example, with
                            // the install at D:\App, "C:\Old\" containing exwinner.xll is deleted
                            // and "d:/app/" is kept.
                            if (installDir != dirPath && (!Directory.Exists(dirPath) || File.Exists(Path.Combine(dirPath, "exwinner.xll")) || File.Exists(Path.Combine(dirPath, "exwinner64.xll"))))
                                excelExKey.DeleteSubKey(item, false);
                            locKey.Close();
                        }
                    }
                }
                excelExKey.Close();
                excelExKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private static void DelOtherOpenXllReg(RegistryKey officeKey, ExcelInfo excelInfo)
        {
            try
            {
                string installDir = InstallPath;
                // Only the xll matching this Excel's bitness counts as current. For 64-bit Excel,
                // a value /R "D:\App\ExWinner.xll" becomes d:\app\exwinner.xll, which differs from
                // d:\app\exwinner64.xll, so the value is deleted even though it points into the
                // install folder.
                string xllPath = Path.Combine(installDir, excelInfo.Bitness == "32" ? "ExWinner.xll" : "ExWinner64.xll");
                xllPath = xllPath.ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                RegistryKey excelExKey = officeKey.OpenSubKey(excelInfo.Mapped + @"\Excel\Options", true);
                if (excelExKey == null)
                    return;

                List<string> valueNames = new List<string>(excelExKey.GetValueNames());
                var list = valueNames.FindAll(n => { int id; return n.ToLower().StartsWith("open") && (n.ToLower() == "open" || int.TryParse(n.ToLower().Replace("open", ""), out id)); });
                foreach (string item in list)
                {
                    string openXllPath = excelExKey.GetValue(item)?.ToString();
                    // Empty or missing values are skipped, because the path normalization below
                    // needs text.
                    if (string.IsNullOrWhiteSpace(openXllPath))
                        continue;

                    if (openXllPath.Trim().ToLower().StartsWith("/r "))
                        openXllPath = openXllPath.Trim().Substring(3);

                    openXllPath = openXllPath.Replace("\"", "").Trim().ToLower().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);


                    if (xllPath != openXllPath && (openXllPath.EndsWith("exwinner.xll") || openXllPath.EndsWith("exwinner64.xll")))
                        excelExKey.DeleteValue(item);
                }
                excelExKey.Close();
                excelExKey.Dispose();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
        #endregion
        /// <summary>
        /// Writes the user-supplied Excel path into HKLM so that GetExcelInfo can find it, and then
        /// runs the full Install.
        /// </summary>
        public override bool ManualRepair(string excelExePath, string excelVersion)
        {
            RepairExcelReg(excelExePath, excelVersion);

            return Install();
        }

        /// <summary>
        /// Maps the version text to an Office key by the first year found: 2007 to 12.0, 2010 to
        /// 14.0, 2013 to 15.0 and 2016 to 16.0. For example, "Excel 2010" gives "14.0". Any other
        /// text returns without changes.
        /// </summary>
        private void RepairExcelReg(string excelExePath, string excelVersion)
        {
            try
            {
                string verKey = "";
                if (excelVersion.IndexOf("2007") > -1)
                    verKey = "12.0";
                else if (excelVersion.IndexOf("2010") > -1)
                    verKey = "14.0";
                else if (excelVersion.IndexOf("2013") > -1)
                    verKey = "15.0";
                else if (excelVersion.IndexOf("2016") > -1)
                    verKey = "16.0";
                else
                    return;

                RegistryKey rkLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office", RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ExecuteKey);
                if (rkLM == null)
                {
                    Registry.LocalMachine.Close();
                    return;
                }

                // Each level of Office\<ver>\Excel\InstallRoot is opened for writing or created if
                // missing. The path is then stored as the Path value, which GetExcelInfo reads as
                // the first value of that key.
                RegistryKey vKey = rkLM.OpenSubKey(verKey, true);
                if (vKey == null)
                    vKey = rkLM.CreateSubKey(verKey);
                RegistryKey excelKey = vKey.OpenSubKey(@"Excel", true);
                if (excelKey == null)
                    excelKey = vKey.CreateSubKey(@"Excel");
                RegistryKey installRootKey = excelKey.OpenSubKey(@"InstallRoot", true);
                if (installRootKey == null)
                    installRootKey = excelKey.CreateSubKey(@"InstallRoot");

                installRootKey.SetValue(@"Path", excelExePath);

                vKey.Close();
                vKey.Dispose();
                excelKey.Close();
                excelKey.Dispose();
                installRootKey.Close();
                installRootKey.Dispose();
                rkLM.Close();
                rkLM.Dispose();

                Registry.LocalMachine.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private void BackFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;
            if (File.Exists(filePath + ".bak"))
                return;
            try
            {
                File.Copy(filePath, filePath + ".bak");
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private void UpdateExcelManifest(string manifestPath)
        {
            if (string.IsNullOrEmpty(manifestPath) || !File.Exists(manifestPath))
                return;

            BackFile(manifestPath);

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(manifestPath);
                XmlNode docRoot = doc.DocumentElement;
                XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
                nsMgr.AddNamespace("lead", "urn:schemas-microsoft-com:asm.v1");
                foreach (XmlNode node in doc.SelectNodes("//lead:dependency", nsMgr))
                {
                    if (node.FirstChild?.FirstChild?.Attributes["publicKeyToken"]?.Value == "6595b64144ccf1df")
                        return;
                }
                // New nodes use the root element's namespace, so they match the manifest's default
                // namespace instead of having none.
                XmlNode depNode = doc.CreateNode(XmlNodeType.Element, "dependency", docRoot.NamespaceURI);
                docRoot.AppendChild(depNode);

                XmlComment memoComm = doc.CreateComment(" 启用 Windows 公共控件和对话框的主题(Windows XP 和更高版本) ");
                depNode.ParentNode.InsertBefore(memoComm, depNode);

                XmlNode depAssembly = doc.CreateNode(XmlNodeType.Element, "dependentAssembly", docRoot.NamespaceURI);
                depNode.AppendChild(depAssembly);

                XmlNode assIdent = doc.CreateNode(XmlNodeType.Element, "assemblyIdentity", docRoot.NamespaceURI);
                depAssembly.AppendChild(assIdent);

                if (assIdent is XmlElement assIdentElem)
                {
                    assIdentElem.SetAttribute("type", "win32");
                    assIdentElem.SetAttribute("name", "Microsoft.Windows.Common-Controls");
                    assIdentElem.SetAttribute("version", "6.0.0.0");
                    assIdentElem.SetAttribute("processorArchitecture", "*");
                    assIdentElem.SetAttribute("publicKeyToken", "6595b64144ccf1df");
                    assIdentElem.SetAttribute("language", "*");
                }

                doc.Save(manifestPath);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
    }
}
