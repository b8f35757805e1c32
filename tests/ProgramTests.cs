using Configurator;
using Microsoft.Win32;
using Nexus.IPConfiguration.Configurator;
using Nexus.IPConfiguration.Configurator.NetworkAdapterConfigs;
using Nexus.IPConfiguration.Management;
using Nexus.IPConfiguration.Management.Wrappers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nexus.Tests
{
    /// <summary>
    /// The tray program's jobs and the rules they rest on, on a real MainForm under Xvfb, against
    /// the registry seed (tests/run.sh points HOME and MONO_REGISTRY_PATH at a new folder).
    /// </summary>
    public class ProgramTests
    {
        internal const string Ethernet = "[00000001] Ethernet Adapter";
        internal const string Wireless = "[00000002] Wireless Adapter";
        internal const string WirelessKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{7B2F1C3A-9E4D-4F51-A6C2-3D8E0F1B2A41}";
        const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        const string PolishNotice = "Zmiana ustawień karty sieciowej zakończyła się sukcesem";
        static readonly string ProfileFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IP Configurator\\NetworkConfigs.xml");

        static NetworkAdapterConfiguration Dhcp()
        {
            return new NetworkAdapterConfiguration { Name = "Dom", IsDHCPEnabled = true, ObtainDNSAutomatically = true };
        }

        static NetworkAdapterConfiguration Static()
        {
            return new NetworkAdapterConfiguration
            {
                Name = "Biuro", IPAddress = "203.0.113.50", SubnetMask = "255.255.255.0", DefaultGateway = "203.0.113.1",
                DNS1 = "203.0.113.53", DNS2 = "203.0.113.54", UseProxy = true, ProxyAddress = "proxy.example", ProxyPort = 3128, ProxyOverride = "<local>"
            };
        }

        static void UseProfiles(params NetworkAdapterConfiguration[] configs)
        {
            // Configs is static and shared by every test, so each test replaces its whole
            // contents. Tests also share the registry, which is why they run one at a time.
            NetworkAdapterConfigsManager.Configs.Clear();
            NetworkAdapterConfigsManager.Configs.AddRange(configs);
        }

        static T Field<T>(MainForm form, string name)
        {
            // MainForm's fields are reached by name, so renaming one of them breaks these tests.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Opens the tray menu as a right click on the icon does.</summary>
        static ToolStripMenuItem[] OpenMenu(MainForm form)
        {
            ContextMenuStrip menu = Field<ContextMenuStrip>(form, "contextMenuStrip");
            // Closing first makes Show raise the menu's opening again, which is where the menu is
            // rebuilt.
            menu.Close();
            menu.Show(0, 0);
            return menu.Items.OfType<ToolStripMenuItem>().ToArray();
        }

        static ToolStripMenuItem OpenAdapter(MainForm form, string caption)
        {
            ToolStripMenuItem item = OpenMenu(form).First(i => i.Text == caption);
            // Opening the drop-down is what makes the form check the profile that is current.
            item.ShowDropDown();
            return item;
        }

        /// <summary>Starts the program as a user does; whenShown runs once its message loop is idle.</summary>
        static void RunProgram(Action<MainForm> whenShown)
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                // Idle fires again and again, so the handler removes itself to run whenShown only
                // once.
                Application.Idle -= idle;
                whenShown(Application.OpenForms.OfType<MainForm>().Single());
            };
            Application.Idle += idle;
            // Main blocks in the message loop, so whenShown has to end the program or the test
            // never returns.
            Program.Main(new string[0]);
        }

        static bool IsCurrent(MainForm form, string caption, string configName)
        {
            return (bool)typeof(MainForm).GetMethod("CheckIfCurrentConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { caption, configName });
        }

        static void SetLocale(string locale)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IpConfigurator"))
                key.SetValue("Locale", locale);
        }

        /// <summary>Splits a command line as Windows does for these tokens: quotes keep spaces and are dropped.</summary>
        static string[] CommandLine(string line)
        {
            // This holds only for values without quote marks, since a quote inside a value would
            // end the token.
            return Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray();
        }

        static object WirelessValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WirelessKey))
                return key.GetValue(name);
        }

        [Fact]
        public void Start_ShowsTheTrayIconWithItsMenu_AndCreatesTheLocaleAndTheProfileFile()
        {
            // Removing Locale makes the start write it again; pl-PL is expected afterwards.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IpConfigurator"))
                key.DeleteValue("Locale", false);
            bool iconVisible = false;
            string[] menu = null;

            RunProgram(form =>
            {
                iconVisible = Field<NotifyIcon>(form, "notifyIcon1").Visible;
                menu = OpenMenu(form).Select(i => i.Text).ToArray();
                Field<ToolStripMenuItem>(form, "zakończToolStripMenuItem").PerformClick();
            });

            Assert.True(iconVisible);
            // Only the last two items are fixed; the adapter items come before them.
            Assert.Equal(new[] { "Opcje", "Zakończ" }, menu.Skip(menu.Length - 2));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\IpConfigurator"))
                Assert.Equal("pl-PL", key.GetValue("Locale"));
            Assert.True(File.Exists(ProfileFile));
        }

        [Fact]
        public void AdapterMenu_ListsTheIpEnabledAdapters_EachWithTheSavedProfiles_RebuiltAtEachOpening()
        {
            UseProfiles(Dhcp(), Static());
            using (MainForm form = new MainForm())
            {
                OpenMenu(form);
                // The second opening must not add the items again.
                ToolStripMenuItem[] items = OpenMenu(form);

                // The tray lists Wireless before Ethernet, the reverse of the factory's order.
                Assert.Equal(new[] { Wireless, Ethernet, "Opcje", "Zakończ" }, items.Select(i => i.Text));
                foreach (ToolStripMenuItem adapter in items.Take(2))
                    Assert.Equal(new[] { "Dom", "Biuro" }, adapter.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            }
        }

        [Fact]
        public void CurrentProfile_OpeningAnAdapterSubmenu_ChecksTheProfileThatMatches()
        {
            UseProfiles(Dhcp(), Static());
            using (NetworkAdapter adapter = new NetworkAdapterFactory().GetNetworkAdapter(Ethernet))
            {
                adapter.EnableDHCP();
                adapter.EnableAutoDNS();
            }
            SystemProxyManagement.DisableProxy();
            using (MainForm form = new MainForm())
            {
                ToolStripMenuItem item = OpenAdapter(form, Ethernet);

                // Dom matches only because the adapter was set to DHCP with automatic DNS and the
                // proxy was turned off above.
                Assert.Equal(new[] { true, false }, item.DropDownItems.Cast<ToolStripMenuItem>().Select(c => c.Checked));
            }
        }

        [Fact]
        public void Apply_ClickingAProfile_ChangesTheAdapterAndProxy_AndShowsTheNoticeInTheLocaleLanguage()
        {
            UseProfiles(Static());
            SetLocale("pl-PL");
            using (MainForm form = new MainForm())
            {
                OpenAdapter(form, Wireless).DropDownItems[0].PerformClick();

                Assert.Equal(new[] { "203.0.113.50" }, (string[])WirelessValue("IPAddress"));
                Assert.Equal(new[] { "203.0.113.1" }, (string[])WirelessValue("DefaultGateway"));
                // NameServer is a single comma-joined string, while IPAddress and DefaultGateway
                // are string arrays.
                Assert.Equal("203.0.113.53,203.0.113.54", WirelessValue("NameServer"));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettings))
                    Assert.Equal("proxy.example:3128", key.GetValue("ProxyServer"));
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == PolishNotice);

                // The mixed-case locale must still select English.
                SetLocale("EN-gb");
                OpenAdapter(form, Wireless).DropDownItems[0].PerformClick();

                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == "Network adapter settings has been changed");
            }
        }

        [Fact]
        public void ElevatedRelaunch_WithTheTwelveTokens_AppliesTheProfileWithoutAWindow()
        {
            NetworkAdapterConfiguration config = Static();
            config.IPAddress = "203.0.113.60";
            int forms = Application.OpenForms.Count;

            Program.Main(CommandLine(ConfigChanger.EncodeParams(config, Wireless)));

            // The relaunch path changes the settings without opening any window.
            Assert.Equal(forms, Application.OpenForms.Count);
            Assert.Equal(new[] { "203.0.113.60" }, (string[])WirelessValue("IPAddress"));
        }

        [Fact]
        public void ElevatedRelaunch_WithOneDnsServer_SetsThatServerAlone()
        {
            NetworkAdapterConfiguration config = Static();
            config.DNS2 = "";

            Program.Main(CommandLine(ConfigChanger.EncodeParams(config, Wireless)));

            // With DNS2 blank, NameServer holds DNS1 alone, with no trailing comma.
            Assert.Equal("203.0.113.53", WirelessValue("NameServer"));
        }

        [Fact]
        public void Options_OneWindowAddsEditsAndDeletesProfiles_SavingEachChange()
        {
            UseProfiles();
            using (MainForm form = new MainForm())
            {
                ToolStripMenuItem options = Field<ToolStripMenuItem>(form, "opcjeToolStripMenuItem");
                options.PerformClick();
                // A second click must not open a second window, since Single would throw.
                options.PerformClick();
                SettingsForm settings = Application.OpenForms.OfType<SettingsForm>().Single();
                Func<string, Control> find = name => settings.Controls.Find(name, true).Single();

                find("nameTextBox").Text = "Dom";
                ((CheckBox)find("dhcpCheckBox")).Checked = true;
                ((CheckBox)find("autoDnsCheckBox")).Checked = true;
                ((Button)find("addButton")).PerformClick();
                find("nameTextBox").Text = "Biuro";
                ((CheckBox)find("dhcpCheckBox")).Checked = false;
                find("ipAddressTextBox").Text = "203.0.113.50";
                ((CheckBox)find("proxyCheckBox")).Checked = true;
                ((NumericUpDown)find("proxyPortNumericUpDown")).Value = 3128;
                ((Button)find("addButton")).PerformClick();
                ((Button)find("addButton")).PerformClick();
                ((ListBox)find("profilesListBox")).SelectedIndex = 0;
                // Renaming index 0 to "Dom 2" and saving changes that profile in place.
                find("nameTextBox").Text = "Dom 2";
                ((Button)find("saveButton")).PerformClick();
                ((ListBox)find("profilesListBox")).SelectedIndex = 2;
                ((Button)find("deleteButton")).PerformClick();
                settings.Close();
            }

            // Reloading from the file proves that each button wrote its change.
            NetworkAdapterConfigsManager.ReadConfig();

            Assert.Equal(new[] { "Dom 2", "Biuro" }, NetworkAdapterConfigsManager.Configs.Select(c => c.Name));
            NetworkAdapterConfiguration saved = NetworkAdapterConfigsManager.GetConfig("Biuro");
            // The proxy exceptions box was left empty, so the empty string is saved, not null.
            Assert.Equal(new object[] { false, "203.0.113.50", true, 3128, "" }, new object[] { saved.IsDHCPEnabled, saved.IPAddress, saved.UseProxy, saved.ProxyPort, saved.ProxyOverride });
        }

        [Fact]
        public void Exit_Zakończ_EndsTheProgram_AndRemovesTheTrayIcon()
        {
            bool iconDisposed = false;

            RunProgram(form =>
            {
                Field<NotifyIcon>(form, "notifyIcon1").Disposed += (s, e) => iconDisposed = true;
                Field<ToolStripMenuItem>(form, "zakończToolStripMenuItem").PerformClick();
            });

            Assert.True(iconDisposed);
        }

        [Fact]
        public void ProfileFile_IsCreatedEmptyWhenMissing_AndReadAgainOnTheNextStart()
        {
            // Deleting the folder makes CreateNewConfig create the folder as well as the file.
            if (Directory.Exists(Path.GetDirectoryName(ProfileFile)))
                Directory.Delete(Path.GetDirectoryName(ProfileFile), true);
            NetworkAdapterConfigsManager.CreateNewConfig();
            Assert.True(File.Exists(ProfileFile));
            Assert.Empty(NetworkAdapterConfigsManager.Configs);

            NetworkAdapterConfiguration config = Static();
            NetworkAdapterConfigsManager.AddNew(config);
            NetworkAdapterConfigsManager.SaveToFile();
            // Delete only changes the list in memory, so ReadConfig brings the saved profile back.
            NetworkAdapterConfigsManager.Delete(config);
            NetworkAdapterConfigsManager.ReadConfig();

            Assert.Equal(3128, NetworkAdapterConfigsManager.GetConfig("Biuro").ProxyPort);
        }

        [Fact]
        public void ProfileFile_ACorruptOneLoadsAsNoProfiles_AndAFailedSaveReturnsFalse()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile));
            File.WriteAllText(ProfileFile, "<ArrayOfNetworkAdapterConfiguration><broken");
            typeof(NetworkAdapterConfigsManager).GetProperty("Configs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            NetworkAdapterConfigsManager.ReadConfig();
            Assert.Empty(NetworkAdapterConfigsManager.Configs);

            File.Delete(ProfileFile);
            // A directory at the file's path makes the write fail.
            Directory.CreateDirectory(ProfileFile);
            bool saved = NetworkAdapterConfigsManager.SaveToFile();
            Directory.Delete(ProfileFile);
            Assert.False(saved);
        }

        [Fact]
        public void CheckIfCurrentConfig_SaysNoWhenTheAddressingTheDnsServersOrTheProxyDiffer()
        {
            ConfigChanger.ChangeConfig(Wireless, Static());
            Action<NetworkAdapterConfiguration>[] changes =
            {
                c => c.IsDHCPEnabled = true, c => c.DefaultGateway = "203.0.113.254", c => c.ObtainDNSAutomatically = true,
                c => c.DNS2 = "203.0.113.55", c => c.UseProxy = false, c => c.ProxyPort = 8080
            };
            using (MainForm form = new MainForm())
            {
                // The profiles are replaced after the form exists, so CheckIfCurrentConfig must
                // look the profile up by name at each call.
                UseProfiles(Static());
                Assert.True(IsCurrent(form, Wireless, "Biuro"));
                foreach (Action<NetworkAdapterConfiguration> change in changes)
                {
                    NetworkAdapterConfiguration changed = Static();
                    change(changed);
                    UseProfiles(changed);
                    // Each single difference must be enough to break the match.
                    Assert.False(IsCurrent(form, Wireless, "Biuro"));
                }
            }
        }

        [Fact]
        public void CheckIfCurrentConfig_WithOnlyDns2Filled_ComparesThatServer()
        {
            NetworkAdapterConfiguration config = Static();
            config.DNS1 = "";
            UseProfiles(config);
            ConfigChanger.ChangeConfig(Wireless, config);

            // With DNS1 blank, the one server compared is DNS2.
            using (MainForm form = new MainForm())
                Assert.True(IsCurrent(form, Wireless, "Biuro"));
        }

        [Fact]
        public void EncodeParams_ThroughTheCommandLine_DecodesBackADhcpProfileAndAStaticOne()
        {
            string adapterName;
            IPConfig ip;
            DNS dns;
            ProxyConfig proxy;

            ConfigChanger.DecodeParams(CommandLine(ConfigChanger.EncodeParams(Dhcp(), Wireless)), out adapterName, out ip, out dns, out proxy);
            // A DHCP profile has UseProxy false, and it comes back false.
            Assert.Equal(new object[] { Wireless, true, true, false }, new object[] { adapterName, ip.IsDHCPEnabled, dns.ObtainDNSAutomatically, proxy.UseProxy });

            ConfigChanger.DecodeParams(CommandLine(ConfigChanger.EncodeParams(Static(), Wireless)), out adapterName, out ip, out dns, out proxy);
            Assert.Equal(new object[] { false, "203.0.113.50", "255.255.255.0", "203.0.113.1" }, new object[] { ip.IsDHCPEnabled, ip.IPAddress, ip.SubnetMask, ip.DefaultGateway });
            Assert.Equal(new object[] { false, "203.0.113.53", "203.0.113.54" }, new object[] { dns.ObtainDNSAutomatically, dns.DNSAddress1, dns.DNSAddress2 });
            Assert.Equal(new object[] { true, "proxy.example", 3128, "<local>" }, new object[] { proxy.UseProxy, proxy.ProxyAddress, proxy.Port, proxy.ProxyOverride });
        }
    }
}
