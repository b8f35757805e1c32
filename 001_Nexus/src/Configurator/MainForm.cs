/*
 * Runs as a tray-only form, minimized and kept off the taskbar, whose notify-icon menu lists
 * network adapters, each with a submenu of saved configuration profiles. The adapter entries are
 * rebuilt every time the menu opens, and profiles matching an adapter's current settings are
 * checked when its submenu opens. Clicking a profile applies it in one of two ways. On NT-family
 * Windows 6 or later, the entry executable is relaunched with the "runas" verb and encoded
 * arguments, and a balloon appears when that process exits. Otherwise ConfigChanger applies the
 * profile in-process and a balloon follows at once, in the language read from the registry.
 */
using Nexus.IPConfiguration.Configurator;
using Nexus.IPConfiguration.Configurator.NetworkAdapterConfigs;
using Nexus.IPConfiguration.Management;
using Nexus.IPConfiguration.Management.Wrappers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Configurator
{
    public class MainForm : Form
    {

        private System.ComponentModel.IContainer components;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem zakończToolStripMenuItem;
        private ToolStripMenuItem opcjeToolStripMenuItem;
        /// <summary>
        /// Holds the open settings window, or null when there is none; the FormClosed handler
        /// resets it so the next click creates a fresh window.
        /// </summary>
        private SettingsForm settingsForm;
        /// <summary>
        /// Used to enumerate adapter captions and to look up an adapter by caption when checking
        /// the current configuration.
        /// </summary>
        private NetworkAdapterFactory factory;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Mono's NotifyIcon(IContainer) does not join the container, so the icon is disposed
                // here too; a second Dispose does nothing.
                notifyIcon1.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the context menu with exactly two fixed items, options then exit; FillContextMenu
        /// relies on these always being the last two entries.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.opcjeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.zakończToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip;
            // 
            // contextMenuStrip
            // 
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.opcjeToolStripMenuItem,
            this.zakończToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
            // 
            // opcjeToolStripMenuItem
            // 
            resources.ApplyResources(this.opcjeToolStripMenuItem, "opcjeToolStripMenuItem");
            this.opcjeToolStripMenuItem.Name = "opcjeToolStripMenuItem";
            this.opcjeToolStripMenuItem.Click += new System.EventHandler(this.opcjeToolStripMenuItem_Click);
            // 
            // zakończToolStripMenuItem
            // 
            resources.ApplyResources(this.zakończToolStripMenuItem, "zakończToolStripMenuItem");
            this.zakończToolStripMenuItem.Name = "zakończToolStripMenuItem";
            this.zakończToolStripMenuItem.Click += new System.EventHandler(this.zakończToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.contextMenuStrip.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        public MainForm()
        {
            InitializeComponent();

            factory = new NetworkAdapterFactory();
        }

        private void FillContextMenu()
        {
            // The count is captured before removing, because each RemoveAt(0) shrinks the
            // collection; with 5 items, 3 removals at index 0 leave only the two fixed items.
            int itemsCount = this.contextMenuStrip.Items.Count;

            for (int i = 0; i < itemsCount - 2; i++)
                this.contextMenuStrip.Items.RemoveAt(0);

            List<string> captions = factory.GetNetworkAdaptersCaptions(true);

            foreach (string caption in captions)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(caption);
                // Every adapter gets one child per profile name, all sharing one click handler,
                // which later reads the adapter caption from the parent item's text.
                foreach(string configName in NetworkAdapterConfigsManager.Configs.Select(c => c.Name))
                {
                    ToolStripMenuItem childItem = item.DropDownItems.Add(configName) as ToolStripMenuItem;
                    childItem.Click += childItem_Click;
                }
                item.DropDownOpening += item_DropDownOpening;
                // Inserting each entry at index 0 reverses the order: captions [A, B] produce B,
                // A, options, exit.
                this.contextMenuStrip.Items.Insert(0, item);
            }
        }

        /// <summary>
        /// Checked is only ever set to true here; this works because the items are recreated on
        /// every menu open and so always start unchecked.
        /// </summary>
        void item_DropDownOpening(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            string adapterName = item.Text;
            foreach (ToolStripMenuItem child in item.DropDownItems)
            {
                string configName = child.Text;
                if (CheckIfCurrentConfig(adapterName, configName))
                    child.Checked = true;
                // The shield icon marks every profile whenever applying it will go through an
                // elevated relaunch.
                if (CheckIfUACRequired())
                    child.Image = SystemIcons.Shield.ToBitmap();
            }

        }

        /// <summary>
        /// Returns true only when the IP, DNS and proxy parts all match; adapter values are
        /// compared against the first element of each of the adapter's arrays.
        /// </summary>
        private bool CheckIfCurrentConfig(string caption, string configName)
        {
            NetworkAdapter networkAdapter = factory.GetNetworkAdapter(caption, false, true);
            NetworkAdapterConfiguration config = NetworkAdapterConfigsManager.GetConfig(configName);

            bool dhcpResult = false;
            // The DHCP flags must agree, and for a static profile the address, mask and gateway
            // must each equal the adapter's first entry; a null adapter array counts as a
            // mismatch.
            if(config.IsDHCPEnabled == networkAdapter.IsDHCPEnabled)
            {
                dhcpResult = true;
                if(!config.IsDHCPEnabled)
                {
                    if (networkAdapter.IPAddress == null || config.IPAddress != networkAdapter.IPAddress[0])
                        dhcpResult = false;
                    if (networkAdapter.SubnetMask == null || config.SubnetMask != networkAdapter.SubnetMask[0])
                        dhcpResult = false;
                    if (networkAdapter.DefaultIPGateway == null || config.DefaultGateway != networkAdapter.DefaultIPGateway[0])
                        dhcpResult = false;
                }
            }
            else
            {
                dhcpResult = false;
            }

            bool dnsResult = true;
            if(config.ObtainDNSAutomatically == networkAdapter.ObtainDNSAutomatically)
            {
                dnsResult = true;
                if(!config.ObtainDNSAutomatically)
                {
                    int addrCount = 0;
                    if (!string.IsNullOrWhiteSpace(config.DNS1))
                        addrCount++;
                    if (!string.IsNullOrWhiteSpace(config.DNS2))
                        addrCount++;
                    if (addrCount==0 || addrCount != networkAdapter.DNSServers.Length)
                        dnsResult = false;
                    else
                    {
                        // With one server filled in, that entry is compared with the first server.
                        if (addrCount > 0 && addrCount < 2 && (string.IsNullOrWhiteSpace(config.DNS1) ? config.DNS2 : config.DNS1) != networkAdapter.DNSServers[0])
                            dnsResult = false;
                        // With two servers, order matters, so a profile with the two servers
                        // swapped does not match.
                        if(addrCount>1)
                        {
                            if (config.DNS1 != networkAdapter.DNSServers[0])
                                dnsResult = false;
                            if (config.DNS2 != networkAdapter.DNSServers[1])
                                dnsResult = false;
                        }
                    }
                }
            }
            else
            {
                dnsResult = false;
            }

            // The proxy comparison is against the system-wide proxy state, not the adapter; when
            // both sides have the proxy disabled it matches without comparing any address.
            bool proxyResult = false;
            if(config.UseProxy == SystemProxyManagement.IsProxyEnabled)
            {
                proxyResult = true;
                if(config.UseProxy)
                {
                    ProxyConfig proxyConfig = SystemProxyManagement.GetCurrentProxyConfig();
                    if (config.ProxyAddress != proxyConfig.ProxyAddress)
                        proxyResult = false;
                    if (config.ProxyOverride != proxyConfig.ProxyOverride)
                        proxyResult = false;
                    if (config.ProxyPort != proxyConfig.Port)
                        proxyResult = false;
                }
            }
            else
            {
                proxyResult = false;
            }

            if (dhcpResult)
                if (dnsResult)
                    return proxyResult;
            return false;
        }

        /// <summary>
        /// OwnerItem is the adapter entry built in FillContextMenu, so its Text is the adapter
        /// caption.
        /// </summary>
        private void childItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem configItem = sender as ToolStripMenuItem;
            ToolStripItem item = configItem.OwnerItem;
            SetNetworkAdapterConfig(item.Text, configItem.Text);
        }

        private void SetNetworkAdapterConfig(string adapterCaption, string configName)
        {
            NetworkAdapterConfiguration config = NetworkAdapterConfigsManager.GetConfig(configName);
            if(CheckIfUACRequired())
            {
                // The arguments are the token string from EncodeParams, the layout DecodeParams
                // reads back.
                string args = ConfigChanger.EncodeParams(config,adapterCaption);
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = Assembly.GetEntryAssembly().Location,
                    Arguments = args,
                    Verb = "runas"
                };
                // Without EnableRaisingEvents, Exited would not fire; the success balloon is shown
                // whenever the process exits, and its exit code is not read.
                process.EnableRaisingEvents = true;
                process.Exited += process_Exited;
                try
                {
                    process.Start();
                }
                catch (Win32Exception)
                {
                    // Thrown when the user declines the elevation prompt: nothing is applied and no
                    // notice is shown.
                    process.Dispose();
                }
            }
            else
            {
                // Applies the profile directly, then reads Locale from
                // HKCU\SOFTWARE\IpConfigurator. Via ToLower, "en-GB" in any casing selects the
                // English text; every other value selects the other message.
                ConfigChanger.ChangeConfig(adapterCaption, config);
                string regLocale = null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\IpConfigurator", true))
                {
                    regLocale = key.GetValue("Locale") as string;
                }
                if (regLocale.ToLower() == "en-gb")
                    notifyIcon1.ShowBalloonTip(5000, "Success", "Network adapter settings has been changed", ToolTipIcon.Info);
                else
                    notifyIcon1.ShowBalloonTip(5000, "Sukces", "Zmiana ustawień karty sieciowej zakończyła się sukcesem", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Handles the end of the elevated relaunch: disposes that Process, then shows the same
        /// locale-dependent balloon as the in-process path.
        /// </summary>
        void process_Exited(object sender, EventArgs e)
        {
            (sender as Process).Dispose();
            string regLocale = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\IpConfigurator", true))
            {
                regLocale = key.GetValue("Locale") as string;
            }
            if (regLocale.ToLower() == "en-gb")
                notifyIcon1.ShowBalloonTip(5000, "Success", "Network adapter settings has been changed", ToolTipIcon.Info);
            else
                notifyIcon1.ShowBalloonTip(5000, "Sukces", "Zmiana ustawień karty sieciowej zakończyła się sukcesem", ToolTipIcon.Info);
        }

        /// <summary>
        /// True only on NT-family platforms with major version 6 or above; any other platform takes
        /// the in-process path.
        /// </summary>
        private bool CheckIfUACRequired()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
                return false;

            Version version = os.Version;
            return version.Major >= 6;
        }

        private void zakończToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Keeps at most one settings window, bringing the existing one to the front instead of
        /// opening another.
        /// </summary>
        private void opcjeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (settingsForm != null)
                settingsForm.BringToFront();
            else
            {
                settingsForm = new SettingsForm();
                settingsForm.FormClosed += (o, ee) =>
                    {
                        (o as Form).Dispose();
                        settingsForm = null;
                    };
                settingsForm.Show();
            }
        }

        /// <summary>
        /// Rebuilding on every open keeps the adapter list and profile names current without any
        /// refresh logic.
        /// </summary>
        private void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            FillContextMenu();
        }
    }
}
