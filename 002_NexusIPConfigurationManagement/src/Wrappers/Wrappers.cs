/*
 * Plain settings containers that the management classes take and return, all derived from
 * WrapperBase, which converts them to and from XML with XmlSerializer. ToString serializes the
 * object's runtime type, so a ProxyConfig yields ProxyConfig XML. CreateFromXmlString<T> reads
 * such text back into a T, and the two round-trip when T is that same type.
 */
using System.IO;
using System.Xml.Serialization;

namespace Nexus.IPConfiguration.Management.Wrappers
{
    public class WrapperBase
    {
        #region static methods

        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the XML does not match T's
        /// serialized form.
        /// </summary>
        public static T CreateFromXmlString<T>(string xml)
        {
            T wrapper;

            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                wrapper = (T)serializer.Deserialize(reader);
            }

            return wrapper;
        }

        #endregion

        /// <summary>
        /// Overrides object.ToString, so string formatting or concatenation of any wrapper produces
        /// its full XML document.
        /// </summary>
        public override string ToString()
        {
            string xml;

            XmlSerializer serializer = new XmlSerializer(this.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, this);

                xml = writer.ToString();
            }

            return xml;
        }

    }

    public class ProxyConfig : WrapperBase
    {
        public string ProxyAddress { get; set; }

        public int Port { get; set; }

        public string ProxyOverride { get; set; }

        public bool UseProxy { get; set; }
    }

    public class IPConfig : WrapperBase
    {
        public string IPAddress { get; set; }

        public string SubnetMask { get; set; }

        public string DefaultGateway { get; set; }

        public bool IsDHCPEnabled { get; set; }
    }

    /// <summary>
    /// Holds at most two servers; NetworkAdapter.SetDns(DNS) sends both, nulls included.
    /// </summary>
    public class DNS : WrapperBase
    {
        public string DNSAddress1 { get; set; }

        public string DNSAddress2 { get; set; }

        public bool ObtainDNSAutomatically { get; set; }
    }

    public class CaptionAndSettingID : WrapperBase
    {
        public string Caption { get; set; }

        public string SettingID { get; set; }
    }
}
