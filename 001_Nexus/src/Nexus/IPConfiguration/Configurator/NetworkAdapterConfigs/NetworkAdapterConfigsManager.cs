/*
 * Keeps the saved profiles in memory and in an XML file at "IP Configurator\NetworkConfigs.xml"
 * under the user's ApplicationData folder. On first use the static constructor either loads the
 * file or creates it holding an empty list. AddNew and Delete change only the in-memory list; the
 * file changes only when SaveToFile writes the whole list. GetConfig looks up a profile by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace Nexus.IPConfiguration.Configurator.NetworkAdapterConfigs
{
    static class NetworkAdapterConfigsManager
    {
        static string filePath;

        /// <summary>
        /// Only the manager replaces the list, but callers hold the same instance and see in-place
        /// changes.
        /// </summary>
        internal static List<NetworkAdapterConfiguration> Configs { get; private set; }

        static NetworkAdapterConfigsManager()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string configPath = "IP Configurator\\NetworkConfigs.xml";
            filePath = Path.Combine(appDataPath, configPath);
            // When the file is missing, a new empty list is written, so the file exists after the
            // first load.
            if (CheckConfigFileExistance())
                ReadConfig();
            else
                CreateNewConfig();
        }

        internal static void CreateNewConfig()
        {
            Configs = new List<NetworkAdapterConfiguration>();
            // The folder is created first because opening a FileStream in a missing directory
            // throws, which SaveToFile would catch and report as false.
            DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(filePath));
            if (!directory.Exists)
                directory.Create();
            SaveToFile();
        }

        internal static bool SaveToFile()
        {
            FileInfo fileInfo = new FileInfo(filePath);
            string toFile = null;
            // The list is serialized into memory first, so the file is opened and truncated only
            // once the complete text exists; a serializer exception escapes before the file is
            // touched.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<NetworkAdapterConfiguration>));
            using (StringWriter textWriter = new StringWriter())
            {
                xmlSerializer.Serialize(textWriter, Configs);
                toFile = textWriter.ToString();
            }

            try
            {
                // Truncate keeps the existing file but empties it, while CreateNew makes a missing
                // one. Either way the whole file is rewritten from toFile. A write error returns
                // false, so the caller can tell that the save failed.
                using (StreamWriter streamWriter = new StreamWriter(new FileStream(filePath, fileInfo.Exists ? FileMode.Truncate : FileMode.CreateNew)))
                {
                    streamWriter.Write(toFile);
                    streamWriter.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void ReadConfig()
        {
            string fromFile = null;
            // FileMode.Open throws when the file is absent, and this read is outside the try
            // below.
            using (StreamReader streamReader = new StreamReader(new FileStream(filePath, FileMode.Open)))
            {
                fromFile = streamReader.ReadToEnd();
                streamReader.Close();
            }
            var xmlSerializer = new XmlSerializer(typeof(List<NetworkAdapterConfiguration>));
            using (var textReader = new StringReader(fromFile))
            {
                try
                {
                    // If deserialization fails, Configs keeps its previous value. On the first
                    // load there is none, so it starts as an empty list.
                    Configs = (List<NetworkAdapterConfiguration>)xmlSerializer.Deserialize(textReader);
                }
                catch (Exception)
                {
                    if (Configs == null)
                        Configs = new List<NetworkAdapterConfiguration>();
                }
            }
        }

        private static bool CheckConfigFileExistance()
        {
            FileInfo fileInfo = new FileInfo(filePath);
            return fileInfo.Exists;
        }

        /// <summary>
        /// Changes the in-memory list only; the change is lost unless SaveToFile runs afterwards.
        /// </summary>
        internal static void AddNew(NetworkAdapterConfiguration newConfig)
        {
            Configs.Add(newConfig);
        }

        internal static void Delete(NetworkAdapterConfiguration current)
        {
            // List.Remove drops only the first matching entry, and does nothing when none matches.
            Configs.Remove(current);
        }

        internal static NetworkAdapterConfiguration GetConfig(string configName)
        {
            // The name comparison is ordinal and case-sensitive; with duplicate names the first
            // profile wins, and an unknown name yields null.
            return Configs.Where(c => c.Name == configName).FirstOrDefault();
        }
    }
}
