// Stands in for BepInEx's BaseUnityPlugin and PluginInfo. Here a plug-in's constructor reads its
// [BepInPlugin] attribute, fills in its PluginInfo, and gets its own config file under
// Paths.ConfigPath and a log source named after it, the way BepInEx sets a plug-in up before Awake.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
            {
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no [BepInPlugin] attribute");
            }
            // The host's loader may have listed the plug-in already; that record is kept.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info.Instance == null)
            {
                info.Instance = this;
            }
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }

        public override string ToString()
        {
            return Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;
        }
    }
}
