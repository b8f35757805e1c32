namespace Nexus.IPConfiguration.Configurator.NetworkAdapterConfigs
{
    /// <summary>
    /// One saved profile, stored by NetworkAdapterConfigsManager through XmlSerializer. Name is the
    /// key under which it is listed in the tray menu.
    /// </summary>
    public class NetworkAdapterConfiguration
    {
        public string Name { get; set; }

        public bool IsDHCPEnabled { get; set; }

        public string IPAddress { get; set; }

        public string SubnetMask { get; set; }

        public string DefaultGateway { get; set; }

        public bool ObtainDNSAutomatically { get; set; }

        public string DNS1 { get; set; }

        public string DNS2 { get; set; }

        public bool UseProxy { get; set; }

        public string ProxyAddress { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyOverride { get; set; }
    }
}
