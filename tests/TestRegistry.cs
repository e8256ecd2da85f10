using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExWinner.Tests
{
    /// <summary>
    /// Mono's registry for the tests: HKLM and HKCR in a folder of this run, HKCU under HOME; the keys that the code reads or writes are cleared before each test.
    /// </summary>
    public static class TestRegistry
    {
        public static readonly string MachineStore = Path.Combine(Path.GetTempPath(), "exwinner-tests-" + Guid.NewGuid().ToString("N"));

        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly string StubsDir = Path.GetFullPath(Path.Combine(BinDir, "..", "..", "..", "..", "stubs"));

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", MachineStore);
        }

        public static void Reset()
        {
            string[] userKeys =
            {
                @"Software\Microsoft\Office", @"Software\Microsoft\ScmClient", @"Software\VelneRa", @"Software\Kingsoft",
                @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"
            };
            foreach (string key in userKeys)
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
            Registry.ClassesRoot.DeleteSubKeyTree("http", false);
            Registry.ClassesRoot.DeleteSubKeyTree("MIME", false);
        }

        public static void Set(RegistryKey root, string path, string name, object value)
        {
            using (RegistryKey key = root.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        public static object Get(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                return key?.GetValue(name);
            }
        }

        public static string NewFolder(params string[] files)
        {
            string dir = Path.Combine(MachineStore, "files", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in files)
            {
                File.WriteAllText(Path.Combine(dir, file), "");
            }
            return dir;
        }

        /// <summary>
        /// Starts a program of the project under Mono, with this run's registry and the stand-ins of stubs/ on PATH and LD_LIBRARY_PATH.
        /// </summary>
        public static Process StartMono(string exePath, string arguments)
        {
            var info = new ProcessStartInfo("mono", "\"" + exePath + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exePath)
            };
            info.EnvironmentVariables["HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = MachineStore;
            info.EnvironmentVariables["PATH"] = StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = StubsDir;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs a program to its end and returns what it printed.
        /// </summary>
        public static string RunMono(string exePath, string arguments)
        {
            using (Process process = StartMono(exePath, arguments))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                bool ended = process.WaitForExit(60000);
                if (!ended)
                {
                    process.Kill();
                }
                Assert.True(ended, "the program did not end");
                return output.Result;
            }
        }
    }
}
