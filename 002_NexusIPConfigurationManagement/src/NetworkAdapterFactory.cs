/*
 * Lists the machine's network adapter configurations from Win32_NetworkAdapterConfiguration, and
 * each method enumerates the instances afresh on every call. With ipOnly true, the default, only
 * instances with IPEnabled set are included; with false, every instance is. GetNetworkAdapters and
 * GetNetworkAdapter hand out NetworkAdapter objects, which the caller then owns and must dispose.
 */
using System.Collections.Generic;
using System.Management;
using Nexus.IPConfiguration.Management.Wrappers;

namespace Nexus.IPConfiguration.Management
{
    public class NetworkAdapterFactory
    {
        public List<string> GetNetworkAdaptersCaptions(bool ipOnly = true)
        {
            List<string> captions = new List<string>();

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementBaseObject networkAdapter in networkAdapterConfig.GetInstances())
            {
                if ((bool)networkAdapter["ipEnabled"] || !ipOnly)
                {
                    // An instance without a caption adds a null entry.
                    captions.Add(networkAdapter["Caption"] as string);
                }
            }

            networkAdapterConfig.Dispose();
            return captions;
        }

        public List<string> GetNetworkAdaptersSettingIDs(bool ipOnly = true)
        {
            List<string> settingIDs = new List<string>();

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementBaseObject networkAdapter in networkAdapterConfig.GetInstances())
            {
                if ((bool)networkAdapter["ipEnabled"] || !ipOnly)
                {
                    settingIDs.Add(networkAdapter["SettingID"] as string);
                }
            }

            networkAdapterConfig.Dispose();

            return settingIDs;
        }

        /// <summary>
        /// Each adapter is rebuilt through the caption constructor, which runs its own enumeration,
        /// so n matching instances cost n+1 enumerations.
        /// </summary>
        public List<NetworkAdapter> GetNetworkAdapters(bool ipOnly = true)
        {
            List<NetworkAdapter> networkAdaptersList = new List<NetworkAdapter>();

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementBaseObject networkAdapter in networkAdapterConfig.GetInstances())
            {
                if ((bool)networkAdapter["ipEnabled"] || !ipOnly)
                {
                    try
                    {
                        // Adapters whose construction throws are left out without notice, and two
                        // instances sharing a caption yield two wrappers of the first one.
                        networkAdaptersList.Add(new NetworkAdapter(networkAdapter["Caption"] as string, ipOnly));
                    }
                    catch
                    { }
                }
            }

            networkAdapterConfig.Dispose();

            return networkAdaptersList;
        }

        /// <summary>
        /// Pairs each instance's caption with its SettingID, the value to pass to GetNetworkAdapter
        /// with isSettingID true.
        /// </summary>
        public List<CaptionAndSettingID> GetCaptionsAndSettingIDs(bool ipOnly = true)
        {
            List<CaptionAndSettingID> captionAndSettingIDs = new List<CaptionAndSettingID>();

            ManagementClass networkAdapterConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            foreach (ManagementBaseObject networkAdapter in networkAdapterConfig.GetInstances())
            {
                if ((bool)networkAdapter["ipEnabled"] || !ipOnly)
                {
                    CaptionAndSettingID captionAndSettingID = new CaptionAndSettingID();

                    captionAndSettingID.Caption = networkAdapter["Caption"] as string;
                    captionAndSettingID.SettingID = networkAdapter["SettingID"] as string;

                    captionAndSettingIDs.Add(captionAndSettingID);
                }
            }

            networkAdapterConfig.Dispose();

            return captionAndSettingIDs;
        }

        /// <summary>
        /// param is read as a SettingID when isSettingID is true and as a caption otherwise; a
        /// failed lookup surfaces as the exception the chosen path throws.
        /// </summary>
        public NetworkAdapter GetNetworkAdapter(string param, bool isSettingID = false, bool ipOnly = true)
        {
            if (isSettingID)
            {
                return NetworkAdapter.CreateFromSettingID(param, ipOnly);
            }
            else
            {
                return new NetworkAdapter(param, ipOnly);
            }
        }

    }
}
