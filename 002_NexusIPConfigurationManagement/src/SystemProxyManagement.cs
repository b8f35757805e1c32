/*
 * Reads and changes the current user's WinINet proxy settings, kept as the ProxyEnable,
 * ProxyServer and ProxyOverride values under the Internet Settings key in HKEY_CURRENT_USER. Each
 * change writes the registry, then calls InternetSetOption with INTERNET_OPTION_SETTINGS_CHANGED
 * followed by INTERNET_OPTION_REFRESH so WinINet rereads the new values. GetCurrentProxyConfig
 * turns the stored host:port string back into a ProxyConfig, matching the format the EnableProxy
 * overloads write.
 */
using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Nexus.IPConfiguration.Management.Wrappers;

namespace Nexus.IPConfiguration.Management
{
    public class SystemProxyManagement
    {
        static readonly int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        static readonly int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// Called with a null handle so the option applies globally rather than to one session, and
        /// with no buffer since these two options carry no data. No caller here reads the return
        /// value.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetSetOption(IntPtr hInternet,
        int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public static bool IsProxyEnabled
        {
            get
            {
                // A missing ProxyEnable value reads as 0, the proxy is off.
                using (RegistryKey internetSettings = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", false))
                {
                    // The cast expects a DWORD, so a value stored as another type throws
                    // InvalidCastException. Only exactly 1 counts as enabled.
                    int proxyEnabled = (int)internetSettings.GetValue("ProxyEnable", 0);

                    return proxyEnabled == 1;
                }
            }
        }

        public static void DisableProxy()
        {
            using (RegistryKey internetSettings = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
            {
                // Only the flag is cleared; ProxyServer and ProxyOverride stay in the registry.
                internetSettings.SetValue("ProxyEnable", 0);
            }

            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        public static void EnableProxy(string proxy, int port, string proxyOverride)
        {
            using (RegistryKey internetSettings = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
            {
                // For example, proxy "proxy" with port 8080 is stored as "proxy:8080"; the address
                // is written as given, without checks.
                internetSettings.SetValue("ProxyServer", String.Format("{0}:{1}", proxy, port));
                // No exception list is written as an empty one; SetValue throws on null.
                internetSettings.SetValue("ProxyOverride", proxyOverride ?? String.Empty);

                // SetValue with an int stores a DWORD, the type that IsProxyEnabled and
                // GetCurrentProxyConfig cast back.
                internetSettings.SetValue("ProxyEnable", 1);
            }

            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Writes the same values as the three-argument overload, taken from proxyConfig. UseProxy
        /// is not read, so this always enables the proxy.
        /// </summary>
        public static void EnableProxy(ProxyConfig proxyConfig)
        {
            using (RegistryKey internetSettings = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true))
            {
                internetSettings.SetValue("ProxyServer", String.Format("{0}:{1}", proxyConfig.ProxyAddress, proxyConfig.Port));
                internetSettings.SetValue("ProxyOverride", proxyConfig.ProxyOverride ?? String.Empty);

                internetSettings.SetValue("ProxyEnable", 1);
            }

            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        /// <summary>
        /// Returns null when the proxy is disabled, not an object with UseProxy false.
        /// </summary>
        public static ProxyConfig GetCurrentProxyConfig()
        {
            ProxyConfig proxyConfig = new ProxyConfig();

            using (RegistryKey internetSettings = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", false))
            {
                int proxyEnabled = (int)internetSettings.GetValue("ProxyEnable", 0);

                if (proxyEnabled == 1)
                {
                    string proxyConfigString = internetSettings.GetValue("ProxyServer") as string;

                    // Splitting on ':' expects host:port; for example "proxy:8080" gives
                    // ProxyAddress "proxy" and Port 8080. Any other value, such as one without a port
                    // or a per-protocol list, is returned whole as ProxyAddress with Port 0.
                    string[] serverConfigParams = proxyConfigString.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);

                    int port;
                    if (serverConfigParams.Length == 2 && int.TryParse(serverConfigParams[1], out port))
                    {
                        proxyConfig.Port = port;
                        proxyConfig.ProxyAddress = serverConfigParams[0];
                    }
                    else
                    {
                        proxyConfig.ProxyAddress = proxyConfigString;
                    }
                    // Null when no ProxyOverride value is stored.
                    proxyConfig.ProxyOverride = internetSettings.GetValue("ProxyOverride") as string;
                    proxyConfig.UseProxy = true;
                }
                else
                {
                    proxyConfig = null;
                }
            }

            return proxyConfig;
        }

    }
}
