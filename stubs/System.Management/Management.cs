// Stand-in for Windows' System.Management (WMI), for running off Windows only. It holds just the
// members the library calls, for the class Win32_NetworkAdapterConfiguration, and keeps no data of
// its own: instances are read from, and methods write to, the registry keys where Windows keeps the
// same adapter settings (NetworkCards and Tcpip\Parameters\Interfaces under HKLM).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace System.Management
{
    public class InvokeMethodOptions
    {
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { object value; properties.TryGetValue(propertyName, out value); return value; }
            set { properties[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal const string Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            using (RegistryKey tcpip = Registry.LocalMachine.OpenSubKey(Interfaces + this["SettingID"], true))
            {
                // 84 is WMI's "IP not enabled on adapter".
                result["ReturnValue"] = tcpip == null ? 84u : 0u;
                if (tcpip == null)
                    return result;
                switch (methodName)
                {
                    case "EnableDHCP":
                        tcpip.SetValue("EnableDHCP", 1);
                        break;
                    case "EnableStatic":
                        tcpip.SetValue("EnableDHCP", 0);
                        tcpip.SetValue("IPAddress", inParameters["IPAddress"]);
                        tcpip.SetValue("SubnetMask", inParameters["SubnetMask"]);
                        break;
                    case "SetGateways":
                        tcpip.SetValue("DefaultGateway", inParameters["DefaultIPGateway"]);
                        break;
                    case "SetDNSServerSearchOrder":
                        string[] servers = inParameters["DNSServerSearchOrder"] as string[] ?? new string[0];
                        tcpip.SetValue("NameServer", string.Join(",", servers.Where(s => !string.IsNullOrWhiteSpace(s))));
                        break;
                }
            }
            return result;
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementClass : IDisposable
    {
        const string NetworkCards = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkCards";

        public ManagementClass(string path)
        {
        }

        /// <summary>
        /// One instance for each NetworkCards entry, in the order of their numbers, with the values
        /// the registry holds now.
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            using (RegistryKey cards = Registry.LocalMachine.OpenSubKey(NetworkCards))
            {
                foreach (string number in (cards == null ? new string[0] : cards.GetSubKeyNames()).OrderBy(n => int.Parse(n)))
                    using (RegistryKey card = cards.OpenSubKey(number))
                        instances.Add(Read(int.Parse(number), card));
            }
            return new ManagementObjectCollection(instances);
        }

        static ManagementObject Read(int number, RegistryKey card)
        {
            ManagementObject instance = new ManagementObject();
            string settingID = card.GetValue("ServiceName") as string;
            instance["Caption"] = string.Format("[{0:D8}] {1}", number, card.GetValue("Description"));
            instance["Description"] = card.GetValue("Description");
            instance["SettingID"] = settingID;
            using (RegistryKey tcpip = Registry.LocalMachine.OpenSubKey(ManagementObject.Interfaces + settingID))
            {
                bool dhcp = tcpip != null && (int)tcpip.GetValue("EnableDHCP", 0) == 1;
                instance["IPEnabled"] = tcpip != null;
                instance["DHCPEnabled"] = dhcp;
                if (tcpip == null)
                    return instance;
                string prefix = dhcp ? "Dhcp" : "";
                instance["IPAddress"] = List(tcpip.GetValue(prefix + "IPAddress"));
                instance["IPSubnet"] = List(tcpip.GetValue(prefix + "SubnetMask"));
                instance["DefaultIPGateway"] = List(tcpip.GetValue(prefix + "DefaultGateway"));
                instance["DNSServerSearchOrder"] = List(tcpip.GetValue("NameServer")) ?? List(tcpip.GetValue("DhcpNameServer"));
            }
            return instance;
        }

        /// <summary>
        /// A list value as WMI gives it: a string array as it is, a string split at commas or
        /// spaces, and null for a missing or empty value.
        /// </summary>
        static string[] List(object value)
        {
            string[] list = value as string[] ?? (value as string ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return list.Length == 0 ? null : list;
        }

        public void Dispose()
        {
        }
    }
}
