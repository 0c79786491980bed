// Stands in for BepInEx's [BepInPlugin] and [BepInDependency] attributes. Here [BepInPlugin] only
// carries its values, which the host program and BaseUnityPlugin read; [BepInDependency] only marks.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        internal string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = Version.TryParse(version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
        }
    }
}
