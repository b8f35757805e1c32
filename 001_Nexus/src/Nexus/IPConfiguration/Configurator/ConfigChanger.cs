/*
 * Turns a saved profile into changes on one network adapter and the system proxy, either directly
 * or through a command line for an elevated relaunch. EncodeParams flattens a profile into twelve
 * space-separated tokens, using "#" for unused slots. DecodeParams splits those tokens back into
 * IPConfig, DNS and ProxyConfig objects, which the first ChangeConfig overload applies. Both
 * overloads apply DNS first, then DHCP or static IP, then the proxy. One adapter factory, created
 * in the static constructor, serves every call.
 */
using Nexus.IPConfiguration.Configurator.NetworkAdapterConfigs;
using Nexus.IPConfiguration.Management;
using Nexus.IPConfiguration.Management.Wrappers;

namespace Nexus.IPConfiguration.Configurator
{
    static class ConfigChanger
    {
        /// <summary>
        /// Shared by both ChangeConfig overloads to find the adapter by name.
        /// </summary>
        static NetworkAdapterFactory factory;

        static ConfigChanger()
        {
            factory = new NetworkAdapterFactory();
        }

        internal static string EncodeParams(NetworkAdapterConfiguration config, string adapterCaption)
        {
            // The caption is quoted so that a caption containing spaces stays one argument; the
            // boolean prints as "True" or "False".
            string paramsToEncode = string.Format("\"{0}\" {1} ", adapterCaption, config.IsDHCPEnabled);
            if(config.IsDHCPEnabled)
                paramsToEncode += "# # # ";
            else
                paramsToEncode += string.Format("{0} {1} {2} ", config.IPAddress, config.SubnetMask, config.DefaultGateway);
            paramsToEncode+=string.Format("{0} ", config.ObtainDNSAutomatically);
            if (config.ObtainDNSAutomatically)
                paramsToEncode += "# # ";
            else
                paramsToEncode += string.Format("{0} {1} ", string.IsNullOrWhiteSpace(config.DNS1) ? "#" : config.DNS1, string.IsNullOrWhiteSpace(config.DNS2) ? "#" : config.DNS2);
            paramsToEncode += string.Format("{0} ", config.UseProxy);
            if (config.UseProxy)
                paramsToEncode += string.Format("{0} {1} \"{2}\"", config.ProxyAddress, config.ProxyPort, config.ProxyOverride);
            else
                paramsToEncode += "# # #";
            return paramsToEncode;
        }

        /// <summary>
        /// Expects the twelve tokens from EncodeParams with quotes already removed by the
        /// command-line parser. Slots behind a flag are read only when that flag asks for them, so
        /// their "#" placeholders are never parsed; a "#" DNS slot decodes as blank. bool.Parse accepts
        /// the "True"/"False" text that string.Format produces.
        /// </summary>
        internal static void DecodeParams(string[] args, out string adapterName, out IPConfig ipConfig, out DNS dns, out ProxyConfig proxyConfig)
        {
            adapterName = args[0];

            ipConfig = new IPConfig();
            ipConfig.IsDHCPEnabled = bool.Parse(args[1]);
            if (!ipConfig.IsDHCPEnabled)
            {
                ipConfig.IPAddress = args[2];
                ipConfig.SubnetMask = args[3];
                ipConfig.DefaultGateway = args[4];
            }

            dns = new DNS();
            dns.ObtainDNSAutomatically = bool.Parse(args[5]);
            if(!dns.ObtainDNSAutomatically)
            {
                dns.DNSAddress1 = args[6] == "#" ? "" : args[6];
                dns.DNSAddress2 = args[7] == "#" ? "" : args[7];
            }

            proxyConfig = new ProxyConfig();
            proxyConfig.UseProxy = bool.Parse(args[8]);
            if(proxyConfig.UseProxy)
            {
                proxyConfig.ProxyAddress = args[9];
                proxyConfig.Port = int.Parse(args[10]);
                proxyConfig.ProxyOverride = args[11];
            }
        }

        /// <summary>
        /// Applies values decoded from the command line; a DNS slot that held "#" arrives here as
        /// an empty string and is passed to SetDns unchanged.
        /// </summary>
        internal static void ChangeConfig(string adapterName, IPConfig ipConfig, DNS dns, ProxyConfig proxyConfig)
        {
            NetworkAdapter networkAdapter = factory.GetNetworkAdapter(adapterName, false, true);
            if (dns.ObtainDNSAutomatically)
                networkAdapter.EnableAutoDNS();
            else
                networkAdapter.SetDns(new string[] { dns.DNSAddress1, dns.DNSAddress2 });
            if (ipConfig.IsDHCPEnabled)
                networkAdapter.EnableDHCP();
            else
                networkAdapter.SetIp(ipConfig.IPAddress, ipConfig.SubnetMask, ipConfig.DefaultGateway);
            // The proxy is system-wide, so it is switched on or off whichever adapter was named.
            if (proxyConfig.UseProxy)
                SystemProxyManagement.EnableProxy(proxyConfig.ProxyAddress , proxyConfig.Port , proxyConfig.ProxyOverride);
            else
                SystemProxyManagement.DisableProxy();
        }

        /// <summary>
        /// Same steps as the overload above, but reads straight from a saved profile when no
        /// relaunch is needed. Blank DNS entries are passed to SetDns as they are.
        /// </summary>
        internal static void ChangeConfig(string adapterName, NetworkAdapterConfiguration config)
        {
            NetworkAdapter networkAdapter = factory.GetNetworkAdapter(adapterName, false, true);
            if (config.ObtainDNSAutomatically)
                networkAdapter.EnableAutoDNS();
            else
                networkAdapter.SetDns(new string[] { config.DNS1, config.DNS2 });
            if (config.IsDHCPEnabled)
                networkAdapter.EnableDHCP();
            else
                networkAdapter.SetIp(config.IPAddress, config.SubnetMask,config.DefaultGateway);
            if (config.UseProxy)
                SystemProxyManagement.EnableProxy(config.ProxyAddress,config.ProxyPort,config.ProxyOverride);
            else
                SystemProxyManagement.DisableProxy();
        }
    }
}
