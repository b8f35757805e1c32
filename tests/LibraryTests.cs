using Microsoft.Win32;
using Nexus.IPConfiguration.Management;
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
        const string Bluetooth = "[00000003] Bluetooth Device (Personal Area Network)";
        readonly NetworkAdapterFactory factory = new NetworkAdapterFactory();

        [Fact]
        public void IpOnly_KeepsOutTheAdapterWithoutTcpIp_AndFalseLetsItIn()
        {
            Assert.Equal(new[] { ProgramTests.Ethernet, ProgramTests.Wireless }, factory.GetNetworkAdapters().Select(a => a.Caption));
            Assert.Equal(new[] { ProgramTests.Ethernet, ProgramTests.Wireless, Bluetooth }, factory.GetNetworkAdapters(false).Select(a => a.Caption));
        }

        [Fact]
        public void Refresh_ThrowsWhenTheAdapterHasVanished()
        {
            const string card = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards\9";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(card))
            {
                key.SetValue("Description", "USB Adapter");
                key.SetValue("ServiceName", "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}");
            }
            using (NetworkAdapter adapter = factory.GetNetworkAdapter("[00000009] USB Adapter", false, false))
            {
                Registry.LocalMachine.DeleteSubKeyTree(card);

                Assert.Throws<ArgumentException>(() => adapter.Refresh());
            }
        }

        [Fact]
        public void GetCurrentProxyConfig_SplitsHostAndPortWithUseProxy_AndIsNullWhenTheProxyIsOff()
        {
            SystemProxyManagement.EnableProxy("proxy.example", 8080, "<local>");
            Nexus.IPConfiguration.Management.Wrappers.ProxyConfig proxy = SystemProxyManagement.GetCurrentProxyConfig();

            Assert.Equal(new object[] { true, "proxy.example", 8080, "<local>" }, new object[] { proxy.UseProxy, proxy.ProxyAddress, proxy.Port, proxy.ProxyOverride });
            SystemProxyManagement.DisableProxy();
            Assert.Null(SystemProxyManagement.GetCurrentProxyConfig());
        }
    }
}
