using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Ixledor.Plugin.Settings
{
    /// <summary>
    /// One named plug-in setting and its value.
    /// </summary>
    [DataContract]
    public class PluginSetting
    {
        [DataMember]
        public string Name;
        [DataMember]
        public string Value;
    }

    /// <summary>
    /// The settings of one plug-in, keyed by setting name.
    /// </summary>
    [DataContract]
    public class PluginSettingCollection
    {
        [DataMember]
        public string name;
        [DataMember]
        public Dictionary<string, PluginSetting> settings = new Dictionary<string, PluginSetting>();

        public PluginSettingCollection(Ixledor.Plugin.IPlugin plugin)
        {
            name = plugin.Name;
        }
    }

    /// <summary>
    /// Reads and writes the plug-in settings file (keyed by plug-in GUID).
    /// </summary>
    public static class Loaders
    {
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, PluginSettingCollection>));

        /// <summary>
        /// The stored settings; empty when the file is missing.
        /// </summary>
        public static Dictionary<string, PluginSettingCollection> LoadSettings(string path)
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, PluginSettingCollection>();
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (Dictionary<string, PluginSettingCollection>)serializer.ReadObject(stream);
            }
        }

        public static void SaveSettings(string path, Dictionary<string, PluginSettingCollection> settings)
        {
            using (FileStream stream = File.Create(path))
            {
                serializer.WriteObject(stream, settings);
            }
        }
    }
}
