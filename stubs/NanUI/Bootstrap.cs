// Stand-in for NanUI's Bootstrap and ChromiumFX's runtime types (NetDimension.NanUI, Chromium).
// It loads no CEF: Load runs the program's callbacks and writes what it was given to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using Chromium;

namespace NetDimension.NanUI
{
    /// <summary>
    /// 启动 CEF 的入口 (stand-in)
    /// </summary>
    public static class Bootstrap
    {
        public static string LibCefDir { get; set; }

        public static string LocalesDir { get; set; }

        public static string ResourcesDir { get; set; }

        /// <summary>
        /// 加载 CEF；进程命令行带 --type= 时(CEF 子进程)返回 false
        /// </summary>
        public static bool Load(Action<CfxSettings> settingsBuilder, Action<CfxCommandLine> commandLineProcessor)
        {
            var settings = new CfxSettings();
            var commandLine = new CfxCommandLine();
            settingsBuilder?.Invoke(settings);
            commandLineProcessor?.Invoke(commandLine);

            Console.WriteLine("LibCefDir: " + LibCefDir);
            Console.WriteLine("LocalesDir: " + LocalesDir);
            Console.WriteLine("ResourcesDir: " + ResourcesDir);
            Console.WriteLine("Locale: " + settings.Locale);
            Console.WriteLine("CachePath: " + settings.CachePath);
            Console.WriteLine("LogFile: " + settings.LogFile);
            foreach (string name in commandLine.Switches)
            {
                Console.WriteLine("Switch: " + name);
            }
            return !Environment.GetCommandLineArgs().Any(arg => arg.StartsWith("--type="));
        }
    }
}

namespace Chromium
{
    public enum CfxPlatformArch
    {
        x86,
        x64
    }

    public enum CfxLogSeverity
    {
        Disable
    }

    public static class CfxRuntime
    {
        /// <summary>
        /// 当前进程的位数
        /// </summary>
        public static CfxPlatformArch PlatformArch
        {
            get { return Environment.Is64BitProcess ? CfxPlatformArch.x64 : CfxPlatformArch.x86; }
        }
    }

    public class CfxSettings
    {
        public CfxLogSeverity LogSeverity { get; set; }

        public string LogFile { get; set; }

        public string Locale { get; set; }

        public string CachePath { get; set; }

        public string AcceptLanguageList { get; set; }
    }

    public class CfxCommandLine
    {
        internal List<string> Switches { get; } = new List<string>();

        public void AppendSwitch(string name)
        {
            Switches.Add(name);
        }
    }
}
