/*
 * Lists, opens, changes and refreshes adapters, and sets the system proxy, through the same
 * registry keys the adapter instances are read from, so most tests write to the registry. They
 * rely on two IP-enabled adapters and one Bluetooth card without a Tcpip interface key. Each test
 * opens and disposes its own adapters. A NetworkAdapter holds the values it read until Refresh is
 * called.
 */
using Microsoft.Win32;
using Nexus.IPConfiguration.Management;
using Nexus.IPConfiguration.Management.Wrappers;
using System;
using System.Linq;
using Xunit;

namespace Nexus.Tests
{
    /// <summary>
    /// The library's jobs and the rules they rest on, through the System.Management stand-in against
    /// the registry seed.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// This card is listed only when ipOnly is false, because it has no Tcpip interface key.
        /// </summary>
        const string Bluetooth = "[00000003] Bluetooth Device (Personal Area Network)";
        const string EthernetID = "{9A3C6E21-5B7D-4C08-8F2E-61D4B0A7C35E}";
        const string WirelessID = "{7B2F1C3A-9E4D-4F51-A6C2-3D8E0F1B2A41}";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own factory.
        /// </summary>
        readonly NetworkAdapterFactory factory = new NetworkAdapterFactory();

        [Fact]
        public void ListAdapters_CaptionsSettingIDsPairsAndObjects_NameTheIpEnabledAdapters()
        {
            string[] captions = { ProgramTests.Ethernet, ProgramTests.Wireless };
            string[] ids = { EthernetID, WirelessID };

            // The default calls list only IP-enabled adapters, in NetworkCards number order, and
            // all four listings must agree on that order.
            Assert.Equal(captions, factory.GetNetworkAdaptersCaptions());
            Assert.Equal(ids, factory.GetNetworkAdaptersSettingIDs());
            Assert.Equal(captions, factory.GetCaptionsAndSettingIDs().Select(p => p.Caption));
            Assert.Equal(ids, factory.GetCaptionsAndSettingIDs().Select(p => p.SettingID));
            Assert.Equal(ids, factory.GetNetworkAdapters().Select(a => a.SettingID));
        }

        [Fact]
        public void IpOnly_KeepsOutTheAdapterWithoutTcpIp_AndFalseLetsItIn()
        {
            // Each delegate runs one listing with the given ipOnly and returns its count, so one
            // assertion covers all four.
            Func<bool, int>[] listings =
            {
                ipOnly => factory.GetNetworkAdaptersCaptions(ipOnly).Count, ipOnly => factory.GetNetworkAdaptersSettingIDs(ipOnly).Count,
                ipOnly => factory.GetCaptionsAndSettingIDs(ipOnly).Count, ipOnly => factory.GetNetworkAdapters(ipOnly).Count
            };

            // With true the count is 2, Ethernet and Wireless; with false the Bluetooth card is
            // added for 3.
            Assert.Equal(new[] { 2, 2, 2, 2 }, listings.Select(list => list(true)));
            Assert.Equal(new[] { 3, 3, 3, 3 }, listings.Select(list => list(false)));
        }

        [Fact]
        public void OpenAdapter_BySettingID_ReadsItsSettings_AndRefreshReadsThemAgain()
        {
            // Two handles on one adapter, opened by SettingID and by caption; changes made through
            // same show up in adapter only after Refresh.
            using (NetworkAdapter adapter = factory.GetNetworkAdapter(EthernetID, true))
            using (NetworkAdapter same = factory.GetNetworkAdapter(ProgramTests.Ethernet))
            {
                same.EnableDHCP();
                adapter.Refresh();
                // With DHCP on, the address and gateway come from the Dhcp-prefixed registry
                // values.
                Assert.Equal(new object[] { ProgramTests.Ethernet, true, "198.51.100.23", "198.51.100.1" }, new object[] { adapter.Caption, adapter.IsDHCPEnabled, adapter.IPAddress[0], adapter.DefaultIPGateway[0] });

                same.SetIp("198.51.100.40", "255.255.255.0", "198.51.100.1");
                // Still true, because the handle keeps its last read values until Refresh.
                Assert.True(adapter.IsDHCPEnabled);
                adapter.Refresh();
                Assert.Equal(new object[] { false, "198.51.100.40" }, new object[] { adapter.IsDHCPEnabled, adapter.IPAddress[0] });
            }
        }

        [Fact]
        public void OpenAdapter_UnknownOrWithoutTcpIp_ThrowsArgumentException()
        {
            // An unknown caption, a SettingID no adapter has, and the caption of an adapter
            // without TCP/IP each throw ArgumentException.
            Assert.Throws<ArgumentException>(() => factory.GetNetworkAdapter("[00000042] Missing Adapter"));
            Assert.Throws<ArgumentException>(() => factory.GetNetworkAdapter("{00000000-0000-0000-0000-000000000000}", true));
            Assert.Throws<ArgumentException>(() => factory.GetNetworkAdapter(Bluetooth));
        }

        [Fact]
        public void ChangeAdapter_StaticAddressAndDnsFromTheWrappers_ThenDhcpAndAutomaticDns()
        {
            using (NetworkAdapter adapter = factory.GetNetworkAdapter(ProgramTests.Wireless))
            {
                // The wrapper overloads take the same values as the string ones; the assertion
                // after Refresh checks that they reached the registry and turned DHCP off.
                adapter.SetIp(new IPConfig { IPAddress = "203.0.113.70", SubnetMask = "255.255.255.128", DefaultGateway = "203.0.113.1" });
                adapter.SetDns(new DNS { DNSAddress1 = "203.0.113.53", DNSAddress2 = "203.0.113.54" });
                adapter.Refresh();
                // DNSServers keeps both servers in order, and a NameServer that is set makes
                // ObtainDNSAutomatically false.
                Assert.Equal(new object[] { false, "203.0.113.70", "255.255.255.128", "203.0.113.53 203.0.113.54", false },
                    new object[] { adapter.IsDHCPEnabled, adapter.IPAddress[0], adapter.SubnetMask[0], string.Join(" ", adapter.DNSServers), adapter.ObtainDNSAutomatically });

                // After DHCP and automatic DNS are switched on and the adapter is refreshed, both
                // read true.
                adapter.EnableDHCP();
                adapter.EnableAutoDNS();
                adapter.Refresh();
                Assert.Equal(new[] { true, true }, new[] { adapter.IsDHCPEnabled, adapter.ObtainDNSAutomatically });
            }
        }

        [Fact]
        public void ChangeAdapter_BlankFieldsThrowArgumentNull_AndADisposedAdapterThrowsObjectDisposed()
        {
            NetworkAdapter adapter = factory.GetNetworkAdapter(ProgramTests.Wireless);
            // A blank address, an empty mask inside the wrapper and a null gateway each throw
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => adapter.SetIp(" ", "255.255.255.0", "203.0.113.1"));
            Assert.Throws<ArgumentNullException>(() => adapter.SetIp(new IPConfig { IPAddress = "203.0.113.70", SubnetMask = "", DefaultGateway = "203.0.113.1" }));
            Assert.Throws<ArgumentNullException>(() => adapter.SetIp("203.0.113.70", "255.255.255.0", null));

            // The adapter is disposed explicitly, not through using, so that calls made after
            // disposal can be checked for ObjectDisposedException.
            adapter.Dispose();

            Assert.Throws<ObjectDisposedException>(() => adapter.EnableDHCP());
            Assert.Throws<ObjectDisposedException>(() => adapter.SetDns(new[] { "203.0.113.53" }));
        }

        [Fact]
        public void ObtainDNSAutomatically_TakesABlankNameServerAsAutomatic()
        {
            using (NetworkAdapter adapter = factory.GetNetworkAdapter(ProgramTests.Wireless))
            {
                adapter.SetDns(new[] { "203.0.113.53" });
                // A NameServer of a single space holds no server, so DNS is reported as automatic.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProgramTests.WirelessKey, true))
                    key.SetValue("NameServer", " ");

                Assert.True(adapter.ObtainDNSAutomatically);
            }
        }

        [Fact]
        public void SystemProxy_EnabledFromAProxyConfig_WithOrWithoutExceptions_ThenDisabled()
        {
            SystemProxyManagement.EnableProxy(new ProxyConfig { ProxyAddress = "proxy.example", Port = 3128, ProxyOverride = "<local>" });
            Assert.True(SystemProxyManagement.IsProxyEnabled);
            Assert.Equal(3128, SystemProxyManagement.GetCurrentProxyConfig().Port);

            // When no ProxyOverride is given, the exceptions read back as an empty string, not
            // null, and the port becomes 8080.
            SystemProxyManagement.EnableProxy(new ProxyConfig { ProxyAddress = "proxy.example", Port = 8080 });
            ProxyConfig withoutExceptions = SystemProxyManagement.GetCurrentProxyConfig();
            Assert.Equal(new object[] { 8080, "" }, new object[] { withoutExceptions.Port, withoutExceptions.ProxyOverride });

            SystemProxyManagement.DisableProxy();
            Assert.False(SystemProxyManagement.IsProxyEnabled);
        }

        [Fact]
        public void Wrappers_ToStringWritesXml_ThatCreateFromXmlStringReadsBack()
        {
            // ToString writes XML whose root is ProxyConfig; the example program picks its setter
            // by this root name.
            string xml = new ProxyConfig { ProxyAddress = "proxy.example", Port = 3128, ProxyOverride = "<local>", UseProxy = true }.ToString();
            ProxyConfig back = WrapperBase.CreateFromXmlString<ProxyConfig>(xml);

            Assert.Contains("<ProxyConfig", xml);
            Assert.Equal(new object[] { "proxy.example", 3128, "<local>", true }, new object[] { back.ProxyAddress, back.Port, back.ProxyOverride, back.UseProxy });
        }

        [Fact]
        public void Refresh_ThrowsWhenTheAdapterHasVanished()
        {
            // Card number 9 is added and later removed without touching the other adapters. The D8
            // format turns its caption into "[00000009] USB Adapter".
            const string card = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards\9";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(card))
            {
                key.SetValue("Description", "USB Adapter");
                key.SetValue("ServiceName", "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}");
            }
            // The two false arguments let this adapter, which has no Tcpip interface key, be
            // opened by caption.
            using (NetworkAdapter adapter = factory.GetNetworkAdapter("[00000009] USB Adapter", false, false))
            {
                // Once the card is deleted, the next Refresh finds no instance and throws
                // ArgumentException.
                Registry.LocalMachine.DeleteSubKeyTree(card);

                Assert.Throws<ArgumentException>(() => adapter.Refresh());
            }
        }

        [Fact]
        public void GetCurrentProxyConfig_SplitsHostAndPortWithUseProxy_KeepsAValueWithoutAPortWhole_AndIsNullWhenTheProxyIsOff()
        {
            // GetCurrentProxyConfig splits the stored host and port back into "proxy.example" and
            // 8080.
            SystemProxyManagement.EnableProxy("proxy.example", 8080, "<local>");
            ProxyConfig proxy = SystemProxyManagement.GetCurrentProxyConfig();

            Assert.Equal(new object[] { true, "proxy.example", 8080, "<local>" }, new object[] { proxy.UseProxy, proxy.ProxyAddress, proxy.Port, proxy.ProxyOverride });

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
                key.SetValue("ProxyServer", "proxy.example");
            proxy = SystemProxyManagement.GetCurrentProxyConfig();
            Assert.Equal(new object[] { true, "proxy.example", 0 }, new object[] { proxy.UseProxy, proxy.ProxyAddress, proxy.Port });
            SystemProxyManagement.DisableProxy();
            // When the proxy is off the result is null, not a ProxyConfig with UseProxy false.
            Assert.Null(SystemProxyManagement.GetCurrentProxyConfig());
        }
    }
}
