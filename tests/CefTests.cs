using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Velnera.CefControl.Utils;
using Xunit;

namespace ExWinner.Tests
{
    /// <summary>
    /// BrowserSubprocess.exe and CEFOtherUtils.
    /// </summary>
    public class CefTests
    {
        const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        static readonly string BrowserSubprocessExe = Path.Combine(TestRegistry.BinDir, "BrowserSubprocess.exe");

        public CefTests()
        {
            // xUnit builds a new instance for each test, so this runs before every one.
            TestRegistry.Reset();
        }

        [Fact]
        public void StartUsesTheRegisteredCefFolderAndTheIEProxy()
        {
            // This must match Program's choice, or the registered folder is not found.
            string version = CEFOtherUtils.IsWin7System ? "3.3239.1723.0" : "3.2623.1401.0";
            string bit = Environment.Is64BitProcess ? "x64" : "x86";
            string cefDir = TestRegistry.NewFolder("libcef.dll");
            TestRegistry.Set(Registry.LocalMachine, @"Software\VelneRa\Cef\" + version + @"\" + bit, "INSTALLPATH", cefDir);
            TestRegistry.Set(Registry.CurrentUser, InternetSettings, "ProxyEnable", 1);
            TestRegistry.Set(Registry.CurrentUser, InternetSettings, "ProxyServer", "proxy.local:8080");

            // --type=renderer makes the stub's Load return false, so Main returns without opening
            // the window.
            string output = TestRegistry.RunMono(BrowserSubprocessExe, "--type=renderer");

            // The trailing NewLine keeps a longer path from also matching.
            Assert.Contains("LibCefDir: " + cefDir + Environment.NewLine, output);
            Assert.DoesNotContain("disable-web-security", output);
            Assert.Contains("Switch: proxy-server=\"proxy.local:8080\"", output);
        }

        [Fact]
        public void StartWithoutCefOrProxyUsesTheCefFolderBesideTheExeAndShowsTheWindow()
        {
            using (Process process = TestRegistry.StartMono(BrowserSubprocessExe, ""))
            {
                string output = "";
                string line;
                // Reads until the last switch line, because Load prints the switches last before
                // the window opens.
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Switch: no-proxy-server"))
                {
                    output += line + Environment.NewLine;
                }
                // The open window should keep the process alive past 3 s, so timing out is the
                // passing case.
                bool ended = process.WaitForExit(3000);
                if (!ended)
                {
                    process.Kill();
                }

                Assert.Contains("LibCefDir: " + Path.Combine(TestRegistry.BinDir, "cef") + Environment.NewLine, output);
                Assert.Equal("Switch: no-proxy-server", line);
                Assert.False(ended, "the main window did not stay open");
            }
        }

        [Theory]
        [InlineData("1", "http=proxy.local:8080;https=proxy.local:8443", "proxy.local:8080")]
        [InlineData("1", "http=proxy.local:8080", "proxy.local:8080")]
        [InlineData("0", "http=proxy.local:8080", "")]
        public void GetIEProxyReadsBothFormsOfProxyServerWhenEnabled(string enable, string server, string expected)
        {
            TestRegistry.Set(Registry.CurrentUser, InternetSettings, "ProxyEnable", enable);
            TestRegistry.Set(Registry.CurrentUser, InternetSettings, "ProxyServer", server);

            Assert.Equal(expected, CEFOtherUtils.GetIEProxy());
        }

        [Fact]
        public void GetCefPathMapsTheBitnessAndWantsLibcef()
        {
            string cefDir = TestRegistry.NewFolder("libcef.dll");
            string emptyDir = TestRegistry.NewFolder();
            // x86 holds libcef.dll and x64 does not, so "64" must give "" and "32" must give the
            // folder.
            TestRegistry.Set(Registry.LocalMachine, @"Software\VelneRa\Cef\1.0\x86", "INSTALLPATH", cefDir);
            TestRegistry.Set(Registry.LocalMachine, @"Software\VelneRa\Cef\1.0\x64", "INSTALLPATH", emptyDir);

            Assert.Equal(cefDir, CEFOtherUtils.GetCefPath("1.0", "32"));
            Assert.Equal("", CEFOtherUtils.GetCefPath("1.0", "64"));
            Assert.Null(CEFOtherUtils.GetInstallPath(@"VelneRa\Cef\2.0\x86"));
        }

        [Fact]
        public void OpenWebSiteFallsBackToTheDefaultBrowserAndFailsOnlyWhenNoneOpens()
        {
            string browserDir = TestRegistry.NewFolder();
            string browser = Path.Combine(browserDir, "browser");
            string opened = Path.Combine(browserDir, "opened.txt");
            // A script stands in for the browser and writes its first argument to opened.txt; the
            // IE path must be absent for the fallback to run.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
            Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
            TestRegistry.Set(Registry.ClassesRoot, @"http\shell\open\command", "", "\"" + browser + "\" \"%1\"");

            CEFOtherUtils.OpenWebSite("http://localhost/exwinner");

            // Polls up to 100 × 100 ms = 10 s, since the browser starts asynchronously.
            for (int i = 0; i < 100 && !File.Exists(opened); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("http://localhost/exwinner", File.ReadAllText(opened).Trim());

            // With the default browser missing as well, the Win32Exception reaches the caller.
            TestRegistry.Set(Registry.ClassesRoot, @"http\shell\open\command", "", Path.Combine(browserDir, "missing"));
            Assert.ThrowsAny<Win32Exception>(() => CEFOtherUtils.OpenWebSite("http://localhost/exwinner"));
        }
    }
}
