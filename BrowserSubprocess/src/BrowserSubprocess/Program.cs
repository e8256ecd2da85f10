using Velnera.CefControl.Utils;
using NetDimension.NanUI;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace BrowserSubprocess
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // IsWin7System is true for any NT 6.x or later, so only older systems get the 3.2623
            // build.
            string version = CEFOtherUtils.IsWin7System ? "3.3239.1723.0" : "3.2623.1401.0";
            // This follows the process, not the OS: a 32-bit process on 64-bit Windows looks for
            // x86.
            string bit = Chromium.CfxRuntime.PlatformArch == Chromium.CfxPlatformArch.x86 ? "x86" : "x64";
            string libCefDir = CEFOtherUtils.GetCefPath(version, bit);
            // GetCefPath gives "" when nothing is registered or libcef.dll is missing, and the cef
            // folder beside the exe is used instead.
            if (string.IsNullOrEmpty(libCefDir) || !Directory.Exists(libCefDir))
            {
                libCefDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cef");
            }
            Bootstrap.LibCefDir = libCefDir;
            Bootstrap.LocalesDir = Path.GetFullPath(Path.Combine(libCefDir, @"Resources\locales"));
            Bootstrap.ResourcesDir = Path.GetFullPath(Path.Combine(libCefDir, @"Resources"));

            // Only a true result opens the window and keeps the process running; otherwise Main
            // returns at once.
            if (Bootstrap.Load(
                settings =>
                {
                    settings.LogSeverity = Chromium.CfxLogSeverity.Disable;
                    settings.LogFile = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Logs\CefGlue.log"));
                    settings.Locale = "zh-CN";
                    settings.CachePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Cache\"));
                    settings.AcceptLanguageList = "zh-CN; en-US";
                },
                commandline =>
                {
                    string ieProxy = CEFOtherUtils.GetIEProxy();
                    if (string.IsNullOrEmpty(ieProxy))
                    {
                        commandline.AppendSwitch("no-proxy-server");
                    }
                    else {
                        // The address is quoted, e.g. proxy-server="proxy.local:8080".
                        commandline.AppendSwitch("proxy-server=\"" + ieProxy + "\"");
                    }
                }
                )
            )
            {
                Application.Run(new Form1());
            }
        }
    }
}
