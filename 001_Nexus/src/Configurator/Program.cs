using Nexus.IPConfiguration.Configurator;
using Nexus.IPConfiguration.Management.Wrappers;
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Configurator
{
    static class Program
    {
        /// <summary>
        /// With arguments this is the elevated relaunch that MainForm starts: it applies the profile
        /// encoded by ConfigChanger.EncodeParams and exits without a window. Without arguments it
        /// starts the tray program.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                string adapterName;
                IPConfig ipConfig;
                DNS dns;
                ProxyConfig proxyConfig;
                ConfigChanger.DecodeParams(args, out adapterName, out ipConfig, out dns, out proxyConfig);
                ConfigChanger.ChangeConfig(adapterName, ipConfig, dns, proxyConfig);
                return;
            }

            // MainForm reads this key and value without null checks.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IpConfigurator"))
            {
                if (key.GetValue("Locale") == null)
                    key.SetValue("Locale", "pl-PL");
            }
            Application.Run(new MainForm());
        }
    }
}
