using Nexus.IPConfiguration.Configurator.NetworkAdapterConfigs;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Configurator
{
    /// <summary>
    /// The options window: lists the saved profiles by name and adds, saves and deletes them through
    /// NetworkAdapterConfigsManager, writing the profile file after each change.
    /// </summary>
    public class SettingsForm : Form
    {

        private System.ComponentModel.IContainer components = null;
        private ListBox profilesListBox;
        private TextBox nameTextBox;
        private CheckBox dhcpCheckBox;
        private TextBox ipAddressTextBox;
        private TextBox subnetMaskTextBox;
        private TextBox defaultGatewayTextBox;
        private CheckBox autoDnsCheckBox;
        private TextBox dns1TextBox;
        private TextBox dns2TextBox;
        private CheckBox proxyCheckBox;
        private TextBox proxyAddressTextBox;
        private NumericUpDown proxyPortNumericUpDown;
        private TextBox proxyOverrideTextBox;
        private Button addButton;
        private Button saveButton;
        private Button deleteButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.profilesListBox = new System.Windows.Forms.ListBox();
            this.nameTextBox = new System.Windows.Forms.TextBox();
            this.dhcpCheckBox = new System.Windows.Forms.CheckBox();
            this.ipAddressTextBox = new System.Windows.Forms.TextBox();
            this.subnetMaskTextBox = new System.Windows.Forms.TextBox();
            this.defaultGatewayTextBox = new System.Windows.Forms.TextBox();
            this.autoDnsCheckBox = new System.Windows.Forms.CheckBox();
            this.dns1TextBox = new System.Windows.Forms.TextBox();
            this.dns2TextBox = new System.Windows.Forms.TextBox();
            this.proxyCheckBox = new System.Windows.Forms.CheckBox();
            this.proxyAddressTextBox = new System.Windows.Forms.TextBox();
            this.proxyPortNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.proxyOverrideTextBox = new System.Windows.Forms.TextBox();
            this.addButton = new System.Windows.Forms.Button();
            this.saveButton = new System.Windows.Forms.Button();
            this.deleteButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // profilesListBox
            // 
            this.profilesListBox.DisplayMember = "Name";
            this.profilesListBox.Location = new System.Drawing.Point(12, 12);
            this.profilesListBox.Name = "profilesListBox";
            this.profilesListBox.Size = new System.Drawing.Size(160, 316);
            this.profilesListBox.SelectedIndexChanged += new System.EventHandler(this.profilesListBox_SelectedIndexChanged);
            this.Controls.Add(this.profilesListBox);
            // 
            // profile fields, one row each
            // 
            AddField(0, "Nazwa", this.nameTextBox, "nameTextBox");
            AddField(1, "DHCP", this.dhcpCheckBox, "dhcpCheckBox");
            AddField(2, "Adres IP", this.ipAddressTextBox, "ipAddressTextBox");
            AddField(3, "Maska podsieci", this.subnetMaskTextBox, "subnetMaskTextBox");
            AddField(4, "Brama domyślna", this.defaultGatewayTextBox, "defaultGatewayTextBox");
            AddField(5, "DNS automatycznie", this.autoDnsCheckBox, "autoDnsCheckBox");
            AddField(6, "DNS 1", this.dns1TextBox, "dns1TextBox");
            AddField(7, "DNS 2", this.dns2TextBox, "dns2TextBox");
            AddField(8, "Serwer proxy", this.proxyCheckBox, "proxyCheckBox");
            AddField(9, "Adres proxy", this.proxyAddressTextBox, "proxyAddressTextBox");
            AddField(10, "Port proxy", this.proxyPortNumericUpDown, "proxyPortNumericUpDown");
            AddField(11, "Wyjątki proxy", this.proxyOverrideTextBox, "proxyOverrideTextBox");
            this.proxyPortNumericUpDown.Maximum = 65535;
            // 
            // addButton, saveButton, deleteButton
            // 
            this.addButton.Location = new System.Drawing.Point(184, 340);
            this.addButton.Name = "addButton";
            this.addButton.Text = "Dodaj";
            this.addButton.Click += new System.EventHandler(this.addButton_Click);
            this.saveButton.Location = new System.Drawing.Point(274, 340);
            this.saveButton.Name = "saveButton";
            this.saveButton.Text = "Zapisz";
            this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
            this.deleteButton.Location = new System.Drawing.Point(364, 340);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Text = "Usuń";
            this.deleteButton.Click += new System.EventHandler(this.deleteButton_Click);
            this.Controls.Add(this.addButton);
            this.Controls.Add(this.saveButton);
            this.Controls.Add(this.deleteButton);
            // 
            // SettingsForm
            // 
            this.ClientSize = new System.Drawing.Size(500, 375);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "SettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Opcje";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void AddField(int row, string labelText, Control control, string name)
        {
            // Each row is 26 pixels below the one before. Row 11 starts at 12 + 11 * 26 = 298, so
            // the last 20-pixel control ends at 318, above the buttons at 340.
            int top = 12 + row * 26;
            // The label sits 3 pixels lower so its text lines up with the text of the 20-pixel
            // control beside it.
            this.Controls.Add(new Label() { Text = labelText, Location = new Point(184, top + 3), AutoSize = true });
            control.Location = new Point(320, top);
            control.Size = new Size(168, 20);
            control.Name = name;
            this.Controls.Add(control);
        }

        public SettingsForm()
        {
            InitializeComponent();

            // The list starts with no selection, so the fields stay empty until a profile is
            // picked.
            FillProfilesList(null);
        }

        private void FillProfilesList(NetworkAdapterConfiguration selected)
        {
            // A ListBox does not redraw an item when its Name changes, so the list is rebuilt
            // after every change to show a rename.
            profilesListBox.Items.Clear();
            foreach (NetworkAdapterConfiguration config in NetworkAdapterConfigsManager.Configs)
                profilesListBox.Items.Add(config);
            // Setting SelectedItem raises SelectedIndexChanged, which loads the chosen profile
            // back into the fields. With null nothing is selected, the handler returns at once and
            // the fields keep their text.
            profilesListBox.SelectedItem = selected;
        }

        /// <summary>
        /// Copies the fields into config. A blank name is refused with a message, since the name is
        /// the profile's key in the tray menu; config is then left as it was.
        /// </summary>
        private bool ReadFields(NetworkAdapterConfiguration config)
        {
            if (string.IsNullOrWhiteSpace(nameTextBox.Text))
            {
                MessageBox.Show("Podaj nazwę profilu.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            config.Name = nameTextBox.Text;
            config.IsDHCPEnabled = dhcpCheckBox.Checked;
            config.IPAddress = ipAddressTextBox.Text;
            config.SubnetMask = subnetMaskTextBox.Text;
            config.DefaultGateway = defaultGatewayTextBox.Text;
            config.ObtainDNSAutomatically = autoDnsCheckBox.Checked;
            config.DNS1 = dns1TextBox.Text;
            config.DNS2 = dns2TextBox.Text;
            config.UseProxy = proxyCheckBox.Checked;
            config.ProxyAddress = proxyAddressTextBox.Text;
            // Maximum is 65535 and Minimum stays at its default of 0, so the value always fits an
            // int.
            config.ProxyPort = (int)proxyPortNumericUpDown.Value;
            config.ProxyOverride = proxyOverrideTextBox.Text;
            return true;
        }

        /// <summary>
        /// Writes the profile file, and says so when that fails: the change then lasts only until
        /// the program ends.
        /// </summary>
        private void SaveProfiles()
        {
            if (!NetworkAdapterConfigsManager.SaveToFile())
                MessageBox.Show("Nie udało się zapisać pliku profili.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void profilesListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            NetworkAdapterConfiguration config = profilesListBox.SelectedItem as NetworkAdapterConfiguration;
            if (config == null)
                return;
            nameTextBox.Text = config.Name;
            dhcpCheckBox.Checked = config.IsDHCPEnabled;
            ipAddressTextBox.Text = config.IPAddress;
            subnetMaskTextBox.Text = config.SubnetMask;
            defaultGatewayTextBox.Text = config.DefaultGateway;
            autoDnsCheckBox.Checked = config.ObtainDNSAutomatically;
            dns1TextBox.Text = config.DNS1;
            dns2TextBox.Text = config.DNS2;
            proxyCheckBox.Checked = config.UseProxy;
            proxyAddressTextBox.Text = config.ProxyAddress;
            // NumericUpDown throws ArgumentOutOfRangeException when ProxyPort is outside 0..65535.
            proxyPortNumericUpDown.Value = config.ProxyPort;
            proxyOverrideTextBox.Text = config.ProxyOverride;
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            NetworkAdapterConfiguration config = new NetworkAdapterConfiguration();
            // Nothing checks for a duplicate. A second Add with the same fields stores a second
            // profile with the same name.
            if (!ReadFields(config))
                return;
            // The profile is added before the file is written so the file includes it, and the
            // list is refilled afterwards so it shows it.
            NetworkAdapterConfigsManager.AddNew(config);
            SaveProfiles();
            FillProfilesList(config);
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            NetworkAdapterConfiguration config = profilesListBox.SelectedItem as NetworkAdapterConfiguration;
            // Save changes the selected object in place. With no selection, or a blank name,
            // nothing changes and nothing is written.
            if (config == null || !ReadFields(config))
                return;
            SaveProfiles();
            FillProfilesList(config);
        }

        private void deleteButton_Click(object sender, EventArgs e)
        {
            NetworkAdapterConfiguration config = profilesListBox.SelectedItem as NetworkAdapterConfiguration;
            if (config == null)
                return;
            NetworkAdapterConfigsManager.Delete(config);
            SaveProfiles();
            // With no selection the fields still hold the deleted profile, so pressing Add brings
            // it back.
            FillProfilesList(null);
        }
    }
}
