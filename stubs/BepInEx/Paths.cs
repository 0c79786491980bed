// Stands in for BepInEx's Paths. Here every folder lies under a game root the host program sets
// (its run folder); without one the current directory is the root.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;

        internal static string GameRootPath
        {
            get { return _root ?? (_root = Directory.GetCurrentDirectory()); }
        }

        internal static string BepInExRootPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx"); }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(BepInExRootPath, "config"); }
        }

        public static string PluginPath
        {
            get { return Path.Combine(BepInExRootPath, "plugins"); }
        }

        public static void SetGameRoot(string root)
        {
            _root = Path.GetFullPath(root);
        }
    }
}
