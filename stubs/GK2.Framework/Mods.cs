// Stands in for the GK2 Mod Framework's mod model: a mod's metadata and dependencies, the base
// class a mod derives from, and the context it gets when it registers. Here they are plain holders
// that FrameworkApi fills.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace GK2.Framework
{
    public class Gk2ModMetadata
    {
        public string Id { get; }
        internal string Name { get; }
        internal string Author { get; }
        internal string Version { get; }

        public Gk2ModMetadata(string id, string name, string author, string version, string description, bool isLibrary, bool hidden)
        {
            Id = id;
            Name = name;
            Author = author;
            Version = version;
        }
    }

    public class Gk2ModDependency
    {
        public Gk2ModDependency(string guid, string minVersion, string maxVersion, bool optional)
        {
        }
    }

    public abstract class Gk2ModBase
    {
        public abstract Gk2ModMetadata Metadata { get; }
        public abstract IReadOnlyList<Gk2ModDependency> Dependencies { get; }
        public abstract void OnRegister(Gk2ModContext context);
    }

    public class Gk2ModContext
    {
        public Gk2Settings Settings { get; }
        internal ConfigFile Config { get; }

        internal Gk2ModContext(ConfigFile config)
        {
            Config = config;
            Settings = new Gk2Settings(config);
        }
    }

    public class RegisteredMod
    {
        public Gk2ModMetadata Metadata { get; }
        internal Gk2Settings Settings { get; }

        internal RegisteredMod(Gk2ModBase mod, Gk2ModContext context)
        {
            Metadata = mod.Metadata;
            Settings = context.Settings;
        }
    }
}
