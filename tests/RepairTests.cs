using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Velnera.Utils;
using Xunit;

namespace ExWinner.Tests
{
    /// <summary>
    /// The launcher AppStart and the repair library RepairExWinner.
    /// </summary>
    public class RepairTests : IDisposable
    {
        /// <summary>
        /// The Excel 16.0 user key; the trailing backslash lets subkey names be appended directly.
        /// </summary>
        const string Office = @"Software\Microsoft\Office\16.0\Excel\";

        /// <summary>
        /// Its Guid matches the one FormulaGroupCount counts.
        /// </summary>
        const string FormulaFile = "Formula_232cc66d-f0b4-4cb6-94e8-ab89f93dfc46.xml";

        /// <summary>
        /// This is a fixed shared folder, not a temporary one, so Dispose removes what the tests
        /// put there.
        /// </summary>
        static readonly string InstallPath = RepairInstall.InstallPath;

        static readonly string[] InstallFiles = { "ProjectFeeXml", "userInfo", "Cache", "IsFirst", "start.txt", "甲方报表(valrivik).xlsx" };

        public RepairTests()
        {
            TestRegistry.Reset();
            // Also clears leftovers from a run that stopped before Dispose.
            Dispose();
        }

        public void Dispose()
        {
            foreach (string name in InstallFiles)
            {
                string path = Path.Combine(InstallPath, name);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                // File.Delete raises no error for a missing file, so each name is tried both as a
                // folder and as a file.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Registers an Excel install whose Excel.exe holds the given text, and the user's Excel key that Excel makes at its first start.
        /// </summary>
        static string RegisterExcel(string version, string exeText)
        {
            string dir = TestRegistry.NewFolder();
            File.WriteAllText(Path.Combine(dir, "Excel.exe"), exeText);
            // The Path ends in a separator; the launcher test expects Excel.exe under it.
            TestRegistry.Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\" + version + @"\Excel\InstallRoot", "Path", dir + "/");
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\" + version + @"\Excel").Close();
            return dir;
        }

        static string RunLauncher(string installDir)
        {
            // The launcher is copied into a fresh folder so the paths it writes can be checked
            // against installDir.
            foreach (string file in new[] { "AppUpdater.exe", "Velnera.Utils.dll", "log4net.dll" })
            {
                File.Copy(Path.Combine(TestRegistry.BinDir, file), Path.Combine(installDir, file));
            }
            return TestRegistry.RunMono(Path.Combine(installDir, "AppUpdater.exe"), "");
        }

        [Fact]
        public void LauncherRepairsTheRegistryAndStartsExcel()
        {
            RegisterExcel("16.0", "");
            string installDir = TestRegistry.NewFolder();

            string output = RunLauncher(installDir);

            Assert.Contains("Excel stand-in started", output);
            Assert.Equal("1", TestRegistry.Get(Registry.CurrentUser, @"Software\Microsoft\ScmClient", "ShowLogin"));
            Assert.Equal("/R \"" + Path.Combine(installDir, "ExWinner.xll") + "\"", TestRegistry.Get(Registry.CurrentUser, Office + "Options", "OPEN"));
        }

        [Fact]
        public void LauncherWithStartTxtHandsAHiddenBatchToTheShell()
        {
            string excelDir = RegisterExcel("16.0", "");
            string installDir = TestRegistry.NewFolder();
            File.WriteAllText(Path.Combine(installDir, "start.txt"), "1");

            string output = RunLauncher(installDir);

            string batPath = Path.Combine(installDir, "start.bat");
            // With start.txt present, a hidden batch (show 0) starts Excel instead of the launcher
            // starting it.
            Assert.Contains("ShellExecute: open " + batPath + " (show 0)", output);
            Assert.DoesNotContain("Excel stand-in started", output);
            // Its first line is the quoted Excel path: InstallRoot's folder joined with Excel.exe.
            Assert.Equal("\"" + Path.Combine(excelDir, "Excel.exe") + "\"", File.ReadLines(batPath).First());
        }

        [Fact]
        public void Repair4StartRegistersTheAddInForEachExcel()
        {
            // With 'd' after PE\0\0, the 64-bit ExWinner64.xll is expected.
            RegisterExcel("16.0", "MZ\0\0PE\0\0d");
            // A set DisableAllAddins flag is expected back at 0.
            TestRegistry.Set(Registry.CurrentUser, Office + "Security", "DisableAllAddins", 1);

            Assert.True(InstallUtils.Repair4Start());

            Assert.Equal("/R \"" + Path.Combine(InstallPath, "ExWinner64.xll") + "\"", TestRegistry.Get(Registry.CurrentUser, Office + "Options", "OPEN"));
            Assert.Equal(InstallPath, TestRegistry.Get(Registry.CurrentUser, Office + @"Security\Trusted Locations\Location0", "Path"));
            Assert.Equal(0, TestRegistry.Get(Registry.CurrentUser, Office + "Security", "DisableAllAddins"));
            // This uses the same INSTALLPATH value name that GetInstallPath reads.
            Assert.Equal(InstallPath, TestRegistry.Get(Registry.LocalMachine, @"SOFTWARE\VelneRa\ExWinner", "INSTALLPATH"));
        }

        [Fact]
        public void Repair4StartClearsWhatKeepsTheAddInFromLoading()
        {
            RegisterExcel("16.0", "");
            // Entries under DisabledItems are removed, while the StartupItems key is removed
            // entirely.
            TestRegistry.Set(Registry.CurrentUser, Office + @"Resiliency\DisabledItems", "item", "x");
            TestRegistry.Set(Registry.CurrentUser, Office + @"Resiliency\StartupItems", "item", "x");
            TestRegistry.Set(Registry.CurrentUser, Office + "Options", "DisableBootToOfficeStart", 0);
            // The Kingsoft 6.0 key makes the xll get a LoadMacros entry of "0".
            TestRegistry.Set(Registry.CurrentUser, @"Software\Kingsoft\Office\6.0", "Version", "6");
            // The loader add-in key is expected to be removed along with its LoadBehavior.
            TestRegistry.Set(Registry.CurrentUser, @"Software\Microsoft\Office\Excel\AddIns\ExWinnerLoader", "LoadBehavior", 3);

            Assert.True(InstallUtils.Repair4Start());

            Assert.Null(TestRegistry.Get(Registry.CurrentUser, Office + @"Resiliency\DisabledItems", "item"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Office + @"Resiliency\StartupItems"));
            Assert.Equal(1, TestRegistry.Get(Registry.CurrentUser, Office + "Options", "DisableBootToOfficeStart"));
            Assert.Equal("0", TestRegistry.Get(Registry.CurrentUser, @"Software\Kingsoft\Office\6.0\et\LoadMacros", Path.Combine(InstallPath, "ExWinner.xll")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\AddIns\ExWinnerLoader"));
            // BrowserSubprocess.exe gets a HIGHDPIAWARE compatibility layer for the current user.
            Assert.Equal("HIGHDPIAWARE", TestRegistry.Get(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", Path.Combine(InstallPath, "BrowserSubprocess.exe")));
        }

        [Theory]
        [InlineData("MZ\0\0PE\0\0L", null, "ExWinner.xll")]
        [InlineData("MZ", "x64", "ExWinner64.xll")]
        public void TheXllFollowsExcelsBitness(string exeText, string outlookBitness, string xll)
        {
            // 'L' with no Outlook key gives the 32-bit xll; a bare "MZ" with Outlook Bitness x64
            // gives the 64-bit one.
            RegisterExcel("16.0", exeText);
            if (outlookBitness != null)
            {
                TestRegistry.Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\16.0\Outlook", "Bitness", outlookBitness);
            }

            InstallUtils.Repair4Start();

            Assert.Equal("/R \"" + Path.Combine(InstallPath, xll) + "\"", TestRegistry.Get(Registry.CurrentUser, Office + "Options", "OPEN"));
        }

        [Fact]
        public void ExcelBefore2007IsLeftAlone()
        {
            // Version 11.0 makes Repair4Start return false and write no Options key.
            RegisterExcel("11.0", "");

            Assert.False(InstallUtils.Repair4Start());

            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\11.0\Excel\Options"));
        }

        [Fact]
        public void AnotherFoldersRegistrationIsRemoved()
        {
            RegisterExcel("16.0", "");
            string otherDir = TestRegistry.NewFolder("ExWinner.xll");
            // Entries pointing at another folder's ExWinner.xll are overwritten with InstallPath.
            TestRegistry.Set(Registry.CurrentUser, Office + @"Security\Trusted Locations\Location0", "Path", otherDir);
            TestRegistry.Set(Registry.CurrentUser, Office + "Options", "OPEN", "/R \"" + Path.Combine(otherDir, "ExWinner.xll") + "\"");
            // An OPEN1 entry for a different xll must survive untouched.
            TestRegistry.Set(Registry.CurrentUser, Office + "Options", "OPEN1", "/R \"/opt/other/Other.xll\"");

            InstallUtils.Repair4Start();

            Assert.Equal(InstallPath, TestRegistry.Get(Registry.CurrentUser, Office + @"Security\Trusted Locations\Location0", "Path"));
            Assert.Equal("/R \"" + Path.Combine(InstallPath, "ExWinner.xll") + "\"", TestRegistry.Get(Registry.CurrentUser, Office + "Options", "OPEN"));
            Assert.Equal("/R \"/opt/other/Other.xll\"", TestRegistry.Get(Registry.CurrentUser, Office + "Options", "OPEN1"));
        }

        static string WriteFeeXml(string folder)
        {
            Directory.CreateDirectory(folder);
            // The file starts with one unrelated group (Guid 1), so the count checks only the
            // added group.
            File.WriteAllText(Path.Combine(folder, "FormulaGroup.xml"), "<FormulaGroups><FormulaGroup Name=\"A\" Guid=\"1\" /></FormulaGroups>");
            return Path.Combine(folder, "FormulaGroup.xml");
        }

        static int FormulaGroupCount(string path)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            return doc.SelectNodes("/FormulaGroups/FormulaGroup[@Guid='232cc66d-f0b4-4cb6-94e8-ab89f93dfc46']").Count;
        }

        [Fact]
        public void InstallPreparesExcelAndTheInstallFolder()
        {
            RegisterExcel("16.0", "");
            // Install must flip these: ProtectedView internet files to 1 and the FIPS policy to 0.
            TestRegistry.Set(Registry.CurrentUser, Office + @"Security\ProtectedView", "DisableInternetFilesInPV", 0);
            TestRegistry.Set(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", "Enabled", 1);
            string groups = WriteFeeXml(Path.Combine(InstallPath, "ProjectFeeXml"));
            File.WriteAllText(Path.Combine(InstallPath, "ProjectFeeXml", FormulaFile), "<Formulas />");
            // Each user's ProjectFeeXml gets the group and a copy of the formula file.
            string userGroups = WriteFeeXml(Path.Combine(InstallPath, "userInfo", "company", "user", "ProjectFeeXml"));
            // start.txt and Cache are expected to be gone after Install.
            File.WriteAllText(Path.Combine(InstallPath, "start.txt"), "1");
            Directory.CreateDirectory(Path.Combine(InstallPath, "Cache"));

            using (var repair = new RepairExWinner())
            {
                Assert.True(repair.Install());
            }

            Assert.Equal(1, TestRegistry.Get(Registry.CurrentUser, Office + @"Security\ProtectedView", "DisableInternetFilesInPV"));
            Assert.Equal(0, TestRegistry.Get(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Lsa\FipsAlgorithmPolicy", "Enabled"));
            Assert.Equal(".dwg", TestRegistry.Get(Registry.ClassesRoot, @"MIME\Database\Content Type\application/x-autocad", "Extension"));
            Assert.False(File.Exists(Path.Combine(InstallPath, "start.txt")));
            Assert.False(Directory.Exists(Path.Combine(InstallPath, "Cache")));
            Assert.Equal(1, FormulaGroupCount(groups));
            Assert.Equal(1, FormulaGroupCount(userGroups));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(userGroups), FormulaFile)));
        }

        [Fact]
        public void TheFormulaGroupIsAddedOnceOnly()
        {
            string groups = WriteFeeXml(Path.Combine(InstallPath, "ProjectFeeXml"));
            File.WriteAllText(Path.Combine(InstallPath, "ProjectFeeXml", FormulaFile), "<Formulas />");

            using (var repair = new RepairExWinner())
            {
                repair.Install();
                // A second Install must not add the group again.
                repair.Install();
            }

            Assert.Equal(1, FormulaGroupCount(groups));
        }

        [Fact]
        public void UnInstallRemovesWhatInstallWrote()
        {
            RegisterExcel("16.0", "");
            // UnInstall is expected to delete this report file from InstallPath.
            File.WriteAllText(Path.Combine(InstallPath, "甲方报表(valrivik).xlsx"), "");
            string layers = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
            using (var repair = new RepairExWinner())
            {
                repair.Install();
                Assert.True(repair.UnInstall());
            }

            Assert.Null(TestRegistry.Get(Registry.CurrentUser, Office + "Options", "OPEN"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Office + @"Security\Trusted Locations\Location0"));
            // ExWinner keys are expected to be gone from both hives.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\VelneRa\ExWinner"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VelneRa\ExWinner"));
            Assert.Null(TestRegistry.Get(Registry.CurrentUser, layers, Path.Combine(InstallPath, "BrowserSubprocess.exe")));
            Assert.False(File.Exists(Path.Combine(InstallPath, "甲方报表(valrivik).xlsx")));
        }

        [Fact]
        public void ManualRepairRegistersTheGivenExcelThenInstalls()
        {
            // Only the exe exists; ManualRepair must derive version 16.0 from the name "Microsoft
            // Excel 2016".
            string excelExe = Path.Combine(TestRegistry.NewFolder("Excel.exe"), "Excel.exe");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office").Close();
            Registry.CurrentUser.CreateSubKey(Office).Close();

            using (var repair = new RepairExWinner())
            {
                Assert.True(repair.ManualRepair(excelExe, "Microsoft Excel 2016"));
            }

            // Unlike in RegisterExcel, the stored Path is the full exe path, not its folder.
            Assert.Equal(excelExe, TestRegistry.Get(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\16.0\Excel\InstallRoot", "Path"));
            Assert.NotNull(TestRegistry.Get(Registry.CurrentUser, Office + "Options", "OPEN"));
        }

        [Fact]
        public void ManualRepairWithAnUnknownVersionWritesNoExcel()
        {
            string excelExe = Path.Combine(TestRegistry.NewFolder("Excel.exe"), "Excel.exe");
            // The empty Office key lets the check below open it; an unknown name such as Excel
            // 2003 must add no version subkey.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office").Close();

            using (var repair = new RepairExWinner())
            {
                repair.ManualRepair(excelExe, "Microsoft Excel 2003");
            }

            using (RegistryKey office = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office"))
            {
                Assert.Empty(office.GetSubKeyNames());
            }
        }
    }
}
