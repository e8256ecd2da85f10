using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace Velnera.CefControl.Utils
{
    /// <summary>
    /// Static helpers that read the registry or environment afresh on each call; nothing is cached.
    /// </summary>
    public class CEFOtherUtils
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(CEFOtherUtils));

        /// <summary>
        /// 是否是win7系统
        /// </summary>
        public static bool IsWin7System
        {
            // Major version 6 or above, so Vista and every later NT release also count.
            get { return Environment.OSVersion.Platform==PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;}
        }

        /// <summary>
        /// 获取 IE 代理
        /// </summary>
        /// <returns></returns>
        public static string GetIEProxy()
        {
            // Stays "" when the key is missing, the proxy is off, or any step throws.
            string proxy = "";
            try
            {
                // The key is opened writable although it is only read; if write access is refused,
                // the catch returns "".
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
                if (regKey != null)
                {
                    // A missing ProxyEnable makes ToString throw, which ends in the catch.
                    if (regKey.GetValue("ProxyEnable").ToString() == "1")
                    {
                        proxy = regKey.GetValue("ProxyServer").ToString();
                        // A value without "http", e.g. "proxy.local:8080", is returned unchanged.
                        if (!string.IsNullOrEmpty(proxy) && proxy.Contains("http"))
                        {
                            // Only the first entry's address is kept: "http=a:80;https=b:443"
                            // gives "a:80".
                            if (proxy.Contains(";"))
                            {
                                proxy = proxy.Substring(proxy.IndexOf('=') + 1);
                                proxy = proxy.Substring(0, proxy.IndexOf(';'));
                            }
                            else
                            {
                                proxy = proxy.Substring(proxy.IndexOf('=') + 1);
                            }
                        }
                    }
                    regKey.Close();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return proxy;
        }

        /// <summary>
        /// 获取默认浏览器文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultWebBrowserFilePath()
        {
            // Throws if the http open command key or its default value is missing; nothing here
            // catches that.
            RegistryKey webBrowerRegKey = Registry.ClassesRoot.OpenSubKey(@"http\shell\open\command", false);
            string webBrowerPath = webBrowerRegKey.GetValue("").ToString();
            // A quoted command such as "C:\b.exe" "%1" gives C:\b.exe; an unquoted one is returned
            // whole, arguments included.
            if (webBrowerPath.Contains("\""))
            {
                webBrowerPath = webBrowerPath.TrimStart('"');
                webBrowerPath = webBrowerPath.Substring(0, webBrowerPath.IndexOf('"'));
            }
            webBrowerRegKey.Close();
            return webBrowerPath;
        }

        /// <summary>
        /// 获取 IE 文件路径
        /// </summary>
        /// <returns></returns>
        public static string GetIEFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Internet Explorer\iexplore.exe");
        }

        /// <summary>
        /// 打开指定的网站地址
        /// </summary>
        /// <param name="url">指定的网站地址</param>
        public static void OpenWebSite(string url)
        {
            // Any failure starting IE falls back to the default browser; a failure there reaches
            // the caller.
            try
            {
                //先判断 IE 是否存在
                Process.Start(GetIEFilePath(), url);
            }
            catch (Exception)
            {
                // 如果 IE 不存在，则打开默认浏览器
                Process.Start(GetDefaultWebBrowserFilePath(), url);
            }
        }

        /// <summary>
        /// 获取 cef 的位置
        /// </summary>
        /// <param name="version"></param>
        /// <param name="bit"></param>
        /// <returns></returns>
        public static string GetCefPath(string version,string bit)
        {
            // "32" and "64" become "x86" and "x64"; any other value goes into the key name
            // unchanged.
            if (bit == "32")
            {
                bit = "x86";
            }
            else if (bit == "64")
            {
                bit = "x64";
            }
            string path = GetInstallPath("VelneRa\\Cef\\" + version + "\\" + bit);
            // Returns "", never null, when the folder is unregistered or lacks libcef.dll.
            if (!string.IsNullOrEmpty(path) && File.Exists(Path.Combine(path,"libcef.dll")))
            {
                return path;
            }
            return "";
        }

        /// <summary>
        /// 获取安装路径   
        /// </summary>
        /// <param name="strRegLocation">相对HKEY_LOCAL_MACHINE的安装路径位置</param>
        /// <returns>安装位置</returns>
        public static string GetInstallPath(string strRegLocation)
        {
            string installPath = null;

            //判定注册表地址      
            string strRegRoot = "Software\\" + strRegLocation;

            // The 32-bit view is read first; the 64-bit view is read only when that has no
            // non-blank INSTALLPATH and the OS is 64-bit.
            RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            RegistryKey regRoot = regKey.OpenSubKey(strRegRoot);

            if (regRoot == null 
                || regRoot.GetValue("INSTALLPATH") == null
                || regRoot.GetValue("INSTALLPATH").ToString().Trim()=="")
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                    regRoot = regKey.OpenSubKey(strRegRoot);
                    if (regRoot != null && regRoot.GetValue("INSTALLPATH") != null && regRoot.GetValue("INSTALLPATH").ToString().Trim() != "")
                    {
                        installPath = regRoot.GetValue("INSTALLPATH").ToString().Trim();
                    }
                }
            }
            else {
                installPath = regRoot.GetValue("INSTALLPATH").ToString().Trim();
            }

            regKey.Close();
            return installPath;
        }
    }
}
