/*
 * Reads or changes one adapter from the command line. With fewer than two arguments it only
 * reports. Otherwise it opens the adapter by SettingID and picks the setter by the root element
 * name of the XML file. It then reads the adapter again before printing it. Print and Join turn
 * each adapter into a few indented lines.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Nexus.IPConfiguration.Management.Wrappers;

namespace Nexus.IPConfiguration.Management.Example
{
    /// <summary>
    /// A short example of the library. With no argument it lists the IP-enabled adapters and the
    /// system proxy. With a SettingID and a file holding an IPConfig, DNS or ProxyConfig as ToString
    /// writes it, it applies that setting and prints the adapter again.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            NetworkAdapterFactory factory = new NetworkAdapterFactory();
            // Both a SettingID and a file path are needed, so with one argument or none the
            // program only reports.
            if (args.Length < 2)
            {
                // The using inside the loop disposes each adapter right after it is printed.
                foreach (NetworkAdapter adapter in factory.GetNetworkAdapters())
                    using (adapter)
                        Print(adapter);
                ProxyConfig proxy = SystemProxyManagement.GetCurrentProxyConfig();
                // GetCurrentProxyConfig gives null when the proxy is off, so null is tested here
                // rather than UseProxy.
                Console.WriteLine(proxy == null ? "Proxy: off" : string.Format("Proxy: on, {0}:{1}", proxy.ProxyAddress, proxy.Port));
                return;
            }

            string xml = File.ReadAllText(args[1]);
            // The true argument makes args[0] be matched as a SettingID; without it the lookup is
            // by caption, as the tests show.
            using (NetworkAdapter adapter = factory.GetNetworkAdapter(args[0], true))
            {
                // Any other root name changes nothing, but the adapter is still refreshed and
                // printed.
                switch (XElement.Parse(xml).Name.LocalName)
                {
                    case "IPConfig":
                        adapter.SetIp(WrapperBase.CreateFromXmlString<IPConfig>(xml));
                        break;
                    case "DNS":
                        DNS dns = WrapperBase.CreateFromXmlString<DNS>(xml);
                        // An automatic DNS goes to EnableAutoDNS, so any addresses it holds are
                        // ignored.
                        if (dns.ObtainDNSAutomatically)
                            adapter.EnableAutoDNS();
                        else
                            adapter.SetDns(dns);
                        break;
                    case "ProxyConfig":
                        ProxyConfig proxyConfig = WrapperBase.CreateFromXmlString<ProxyConfig>(xml);
                        if (proxyConfig.UseProxy)
                            SystemProxyManagement.EnableProxy(proxyConfig);
                        else
                            SystemProxyManagement.DisableProxy();
                        break;
                }
                // The adapter keeps the values it read when it was opened; the tests show
                // IsDHCPEnabled unchanged after a set until Refresh.
                adapter.Refresh();
                Print(adapter);
            }
        }

        static void Print(NetworkAdapter adapter)
        {
            Console.WriteLine(adapter.Caption);
            Console.WriteLine("  SettingID: " + adapter.SettingID);
            Console.WriteLine("  DHCP: " + adapter.IsDHCPEnabled);
            Console.WriteLine("  Address: {0}, mask {1}, gateway {2}", Join(adapter.IPAddress), Join(adapter.SubnetMask), Join(adapter.DefaultIPGateway));
            Console.WriteLine("  DNS: " + Join(adapter.DNSServers));
        }

        static string Join(string[] values)
        {
            return values == null ? "-" : string.Join(" ", values);
        }
    }
}
