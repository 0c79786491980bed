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
        public string Name { get; }
        public string Author { get; }
        public string Version { get; }
        public string Description { get; }
        // A library mod only serves other mods; a hidden one is left out of the framework's list.
        public bool IsLibrary { get; }
        public bool Hidden { get; }

        public Gk2ModMetadata(string id, string name, string author, string version, string description, bool isLibrary, bool hidden)
        {
            Id = id;
            Name = name;
            Author = author;
            Version = version;
            Description = description;
            IsLibrary = isLibrary;
            Hidden = hidden;
        }
    }

    public class Gk2ModDependency
    {
        public string Guid { get; }
        public string MinVersion { get; }
        public string MaxVersion { get; }
        public bool Optional { get; }

        public Gk2ModDependency(string guid, string minVersion, string maxVersion, bool optional)
        {
            Guid = guid;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
            Optional = optional;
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
        public ConfigFile Config { get; }
        public Gk2ModBase Mod { get; }

        internal Gk2ModContext(Gk2ModBase mod, ConfigFile config)
        {
            Mod = mod;
            Config = config;
            Settings = new Gk2Settings(config);
        }
    }

    public class RegisteredMod
    {
        public Gk2ModMetadata Metadata { get; }
        public Gk2ModBase Mod { get; }
        public ConfigFile Config { get; }
        public Gk2Settings Settings { get; }

        internal RegisteredMod(Gk2ModBase mod, Gk2ModContext context)
        {
            Metadata = mod.Metadata;
            Mod = mod;
            Config = context.Config;
            Settings = context.Settings;
        }
    }
}
