/*
 * Persists two objects as JSON text files in the app's local application data folder: the game
 * Configuration and the local profile information. Each Load method returns null when its file
 * does not exist, so callers must handle a first run. Each Save method overwrites the whole file
 * with the serialized object.
 */
using MideRo.FileManager;
using MideRo.Logics;
using Newtonsoft.Json;
using System;
using System.IO;

namespace MideRo.Phone.Android
{
    class AndroidManager : IFileManager
    {
        const string ConfigFileName = "conf.txt";
        const string LocalProfileFileName = "profile.txt";

        /// <summary>
        /// A missing file returns null instead of a default Configuration. A file holding malformed
        /// JSON makes the deserializer throw.
        /// </summary>
        public Configuration LoadConfiguration()
        {
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                ConfigFileName);
            if (!File.Exists(filePath))
            {
                return null;
            }
            else
            {
                string rawData = File.ReadAllText(filePath);
                var conf = JsonConvert.DeserializeObject<Configuration>(rawData);
                return conf;
            }
        }

        public Logics.ProfileInformationLocal LoadLocalProfileInformation()
        {
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                LocalProfileFileName);
            if (!File.Exists(filePath))
            {
                return null;
            }
            else
            {
                string rawData = File.ReadAllText(filePath);
                var conf = JsonConvert.DeserializeObject<Logics.ProfileInformationLocal>(rawData);
                return conf;
            }
        }

        /// <summary>
        /// File.WriteAllText creates the file or replaces its contents. A later LoadConfiguration
        /// reads back exactly the JSON written here.
        /// </summary>
        public void SaveConfiguration(Configuration conf)
        {
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                 ConfigFileName);
            string rawInfo = JsonConvert.SerializeObject(conf);
            File.WriteAllText(filePath, rawInfo);
        }

        /// <summary>
        /// Uses the same JSON and overwrite rules as SaveConfiguration, but writes to the profile
        /// file.
        /// </summary>
        public void SaveLocalProfileInformation(Logics.ProfileInformationLocal info)
        {
            string filePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                 LocalProfileFileName);
            string rawInfo = JsonConvert.SerializeObject(info);
            File.WriteAllText(filePath, rawInfo);
        }
    }
}
