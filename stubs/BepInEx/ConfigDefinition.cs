// Stands in for BepInEx's ConfigDefinition, ConfigDescription and AcceptableValueBase. Here a
// definition is a (section, key) pair with value equality, so a fresh one finds the same entry or
// orphaned value; a description carries its text, an optional value range and free tags (such as
// a Configuration Manager attributes object).
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null
                && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        internal static ConfigDescription Empty { get; } = new ConfigDescription("");

        internal string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
    }
}
