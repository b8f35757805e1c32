/*
 * Wraps one Windows network adapter configuration, read through the WMI class
 * Win32_NetworkAdapterConfiguration, and reads or changes its IP, gateway and DNS settings. A
 * constructor or CreateFromSettingID enumerates every configuration instance, keeps the first
 * match and holds that ManagementObject in adapter. The read-only properties index straight into
 * it, so they show values as of the last load until Refresh reloads it by SettingID. The setters
 * build WMI in-parameter objects from adapter and invoke its methods, while ObtainDNSAutomatically
 * reads the Tcpip interface key in the registry instead. Dispose releases adapter, after which
 * every setter throws ObjectDisposedException.
 */
using System;
using System.Management;
using Microsoft.Win32;
using Nexus.IPConfiguration.Management.Wrappers;

namespace Nexus.IPConfiguration.Management
{
    public class NetworkAdapter : IDisposable
    {
        #region members

        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// Set by the constructor or LoadNetworkAdapter to the matching WMI instance; it is
        /// disposed when replaced and in Dispose.
        /// </summary>
        ManagementObject adapter;

        /// <summary>
        /// Set once by Dispose; the setters check it, but the properties and Refresh do not.
        /// </summary>
        bool isDisposed;

        #endregion

        #region properties

        public string Caption
        {
            get { return adapter["Caption"] as string; }
        }
        public string[] DefaultIPGateway
        {
            get { return adapter["DefaultIPGateway"] as string[]; }
        }
        public string Description
        {
            get { return adapter["Description"] as string; }
        }
        /// <summary>
        /// The bool getters unbox directly, so a null WMI value throws NullReferenceException
        /// instead of reading as false.
        /// </summary>
        public bool IsDHCPEnabled
        {
            get { return (bool)adapter["DHCPEnabled"]; }
        }
        public string DHCPServer
        {
            get { return adapter["DHCPServer"] as string; }
        }
        public string DNSDomain
        {
            get { return adapter["DNSDomain"] as string; }
        }
        public string DNSHostName
        {
            get { return adapter["DNSHostName"] as string; }
        }
        /// <summary>
        /// The as cast yields null when WMI holds no list; otherwise servers appear in the order
        /// they are tried.
        /// </summary>
        public string[] DNSServers
        {
            get { return adapter["DNSServerSearchOrder"] as string[]; }
        }

        /// <summary>
        /// IPAddress and IPSubnet are parallel arrays: the mask at index i belongs to the address
        /// at index i.
        /// </summary>
        public string[] IPAddress
        {
            get { return adapter["IPAddress"] as string[]; }
        }
        public bool IsIPEnabled
        {
            get { return (bool)adapter["IPEnabled"]; }
        }
        public string[] SubnetMask
        {
            get { return adapter["IPSubnet"] as string[]; }
        }
        public string SettingID
        {
            get { return adapter["SettingID"] as string; }
        }

        public bool ObtainDNSAutomatically
        {
            get
            {
                // SettingID holds its own braces, as "{GUID}"; string.Format turns the doubled braces
                // back into single ones.
                string key = string.Format(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{" + this.SettingID + "}");

                // OpenSubKey returns null when no interface key exists for this SettingID; that
                // reads as a missing NameServer value.
                using(RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    string nameserver = regKey == null ? null : regKey.GetValue("NameServer") as string;

                    // True when NameServer is absent, empty or whitespace, that is, when no static
                    // DNS servers are stored for the interface.
                    return String.IsNullOrWhiteSpace(nameserver);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Finds the configuration whose SettingID equals settingID and stores it in adapter. With
        /// ipOnly true, a match with IPEnabled false throws ArgumentException; with ipOnly false it
        /// is accepted. Being private, it is reached only through Refresh.
        /// </summary>
        void LoadNetworkAdapter(string settingID, bool ipOnly)
        {
            if (String.IsNullOrWhiteSpace(settingID))
            {
                throw new ArgumentNullException("settingID");
            }

            // Released and cleared first, so the check below throws when the adapter has vanished
            // since the last load.
            if (adapter != null)
                adapter.Dispose();
            adapter = null;
            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject networkAdapter in networkAdapterConfig.GetInstances())
            {
                // String == is ordinal, so a SettingID that differs only in letter case does not
                // match.
                if ((networkAdapter["SettingID"] as string) == settingID)
                {
                    if (!((bool)networkAdapter["ipEnabled"]))
                    {
                        if (ipOnly)
                        {
                            throw new ArgumentException("Requested network adapter does not allow IP configuration");
                        }
                    }

                    adapter = networkAdapter;

                    break;
                }
            }

            // adapter is still null here only when no instance had this SettingID.
            if (adapter == null)
            {
                throw new ArgumentException("Cannot find network adapter with given caption");
            }

            networkAdapterConfig.Dispose();
        }

        /// <summary>
        /// Update the wrapper object with the latest and current settings of the network adapter
        /// </summary>
        public void Refresh()
        {
            // Does nothing when adapter is null. Both arguments are read from the old adapter
            // before LoadNetworkAdapter disposes it. Because the cached IsIPEnabled is passed as
            // ipOnly, an adapter loaded with IP enabled makes the reload throw if IP has been
            // disabled since, which leaves adapter null.
            if (adapter != null)
            {
                LoadNetworkAdapter(this.SettingID, this.IsIPEnabled);
            }
        }

        public void EnableDHCP()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("NetworkAdapter");
            }

            // EnableDHCP takes no input parameters, hence null. The returned object holds the
            // method's result code and is disposed unread, so the caller gets no result code.
            var objRet = adapter.InvokeMethod("EnableDHCP", null, null);

            objRet.Dispose();
        }

        public void EnableAutoDNS()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("NetworkAdapter");
            }

            // The in-parameter object is passed with DNSServerSearchOrder never assigned, so no
            // server list is sent; the SetDns overloads fill it instead.
            var newDNS = adapter.GetMethodParameters("SetDNSServerSearchOrder");

            var objRet2 = adapter.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);

            newDNS.Dispose();

            objRet2.Dispose();
        }

        /// <summary>
        /// Writes dns as the adapter's DNS list in the given order, first entry tried first; the
        /// entries themselves are not checked.
        /// </summary>
        public void SetDns(string[] dns)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("NetworkAdapter");
            }

            if (dns == null)
            {
                throw new ArgumentNullException("dns");
            }

            // set DNS-Server
            var newDNS = adapter.GetMethodParameters("SetDNSServerSearchOrder");

            newDNS["DNSServerSearchOrder"] = dns;

            var objRet2 = adapter.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);

            newDNS.Dispose();

            objRet2.Dispose();
        }

        public void SetDns(DNS dns)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("NetworkAdapter");
            }

            if (dns == null)
            {
                throw new ArgumentNullException("dns");
            }

            // set DNS-Server
            var newDNS = adapter.GetMethodParameters("SetDNSServerSearchOrder");

            newDNS["DNSServerSearchOrder"] = new string[] { dns.DNSAddress1, dns.DNSAddress2 };

            var objRet2 = adapter.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);

            newDNS.Dispose();

            objRet2.Dispose();
        }

        /// <summary>
        /// Sets a single static address and mask through EnableStatic, then one default gateway
        /// through SetGateways. ipConfig.IsDHCPEnabled is not read.
        /// </summary>
        public void SetIp(IPConfig ipConfig)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("NetworkAdapter");
            }

            if (String.IsNullOrWhiteSpace(ipConfig.IPAddress))
            {
                throw new ArgumentNullException("IPAddress");
            }

            if (String.IsNullOrWhiteSpace(ipConfig.SubnetMask))
            {
                throw new ArgumentNullException("SubnetMask");
            }

            if (String.IsNullOrWhiteSpace(ipConfig.DefaultGateway))
            {
                throw new ArgumentNullException("DefaultGateway");
            }

            var newIP = adapter.GetMethodParameters("EnableStatic");

            // Set the new IP addresses and subnet masks
            // multiple IP / Subnetmask combinations are supported
            newIP["IPAddress"] = new string[] { ipConfig.IPAddress };
            // The WMI method takes parallel arrays, and here each holds one element, so exactly
            // one address/mask pair is sent.
            newIP["SubnetMask"] = new string[] { ipConfig.SubnetMask };

            // Set default gateway
            var setIP = adapter.GetMethodParameters("SetGateways");

            setIP["DefaultIPGateway"] = new string[] { ipConfig.DefaultGateway };
            // The metric array pairs index-wise with DefaultIPGateway, giving the single gateway a
            // metric of 1.
            setIP["GatewayCostMetric"] = new int[] { 1 };

            // Both methods run in this order. The second runs whatever the first returned, since
            // neither result is read before disposal.
            var objRet1 = adapter.InvokeMethod("EnableStatic", newIP, null);
            var objRet2 = adapter.InvokeMethod("SetGateways", setIP, null);

            newIP.Dispose();
            setIP.Dispose();
            objRet1.Dispose();
            objRet2.Dispose();
        }

        /// <summary>
        /// Same sequence as SetIp(IPConfig), but the three values are passed directly; a blank one
        /// throws ArgumentNullException naming that parameter.
        /// </summary>
        public void SetIp(string ip, string subnetMask, string gateway)
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException("NetworkAdapter");
            }

            if (String.IsNullOrWhiteSpace(ip))
            {
                throw new ArgumentNullException("ip");
            }

            if (String.IsNullOrWhiteSpace(subnetMask))
            {
                throw new ArgumentNullException("subnetMask");
            }

            if (String.IsNullOrWhiteSpace(gateway))
            {
                throw new ArgumentNullException("gateway");
            }

            var newIP = adapter.GetMethodParameters("EnableStatic");

            // Set the new IP addresses and subnet masks
            // multiple IP / Subnetmask combinations are supported
            newIP["IPAddress"] = new string[] { ip };
            newIP["SubnetMask"] = new string[] { subnetMask };

            // Set default gateway
            var setIP = adapter.GetMethodParameters("SetGateways");

            setIP["DefaultIPGateway"] = new string[] { gateway };
            setIP["GatewayCostMetric"] = new int[] { 1 };

            var objRet1 = adapter.InvokeMethod("EnableStatic", newIP, null);
            var objRet2 = adapter.InvokeMethod("SetGateways", setIP, null);

            newIP.Dispose();
            setIP.Dispose();
            objRet1.Dispose();
            objRet2.Dispose();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Enumerates every configuration instance and keeps the first whose Caption equals caption
        /// exactly, so when several share a caption, enumeration order decides. With ipOnly true, a
        /// match with IPEnabled false is rejected.
        /// </summary>
        public NetworkAdapter(string caption, bool ipOnly = true)
        {
            if (String.IsNullOrWhiteSpace(caption))
            {
                throw new ArgumentNullException("caption");
            }

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject networkAdapter in networkAdapterConfig.GetInstances())
            {
                if ((networkAdapter["Caption"] as string) == caption)
                {
                    if (!((bool)networkAdapter["ipEnabled"]))
                    {
                        if (ipOnly)
                        {
                            throw new ArgumentException("Requested network adapter does not allow IP configuration");
                        }
                    }

                    adapter = networkAdapter;

                    break;
                }
            }

            // adapter is still null only if no caption matched.
            if (adapter == null)
            {
                throw new ArgumentException("Cannot find network adapter with given caption");
            }

            networkAdapterConfig.Dispose();
        }

        /// <summary>
        /// Resolves settingID to a caption, then builds through the caption constructor, which
        /// enumerates again. With duplicate captions the result wraps the first instance with that
        /// caption, not necessarily this SettingID. The ipOnly check runs in both passes.
        /// </summary>
        public static NetworkAdapter CreateFromSettingID(string settingID, bool ipOnly = true)
        {
            string caption = String.Empty;

            if (String.IsNullOrWhiteSpace(settingID))
            {
                throw new ArgumentNullException("settingID");
            }

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject networkAdapter in networkAdapterConfig.GetInstances())
            {
                if ((networkAdapter["SettingID"] as string) == settingID)
                {
                    if (!((bool)networkAdapter["IPEnabled"]))
                    {
                        if (ipOnly)
                        {
                            throw new ArgumentException("Requested network adapter does not allow IP configuration");
                        }
                    }

                    caption = networkAdapter["Caption"] as string;

                    break;
                }
            }

            // caption is also blank when the matching instance had no caption, and that case is
            // reported as not found.
            if (String.IsNullOrWhiteSpace(caption))
            {
                throw new ArgumentException("Cannot find network adapter with given settingID");
            }

            networkAdapterConfig.Dispose();

            return new NetworkAdapter(caption, ipOnly);
        }

        #endregion

        #region Destructors

        /// <summary>
        /// Calls after the first do nothing. There is no finalizer, so adapter is released only
        /// when Dispose is called.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                if (adapter != null)
                {
                    adapter.Dispose();
                }

                isDisposed = true;
            }
        }

        #endregion
    }
}
