// Stands in for BepInEx's Chainloader. Here it only holds the table of loaded plug-ins, which the
// host program's loader fills as it loads each one.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
