// Stands in for BepInEx's ConfigEntryBase and ConfigEntry<T>. Here an entry holds one typed value
// of a ConfigFile; setting a different value raises the entry's SettingChanged and saves the file
// when the file asks for it. ValueText turns values into the file's text and back.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>
    /// An entry's value changes through Value or BoxedValue, where setting an equal value does
    /// nothing, or quietly through Load when ConfigFile reads text. Text that fails to parse keeps
    /// the current value, so Load("abc") on an int entry leaves it at its default.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        internal object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue()
        {
            return ValueText.Write(BoxedValue, SettingType);
        }

        // Goes through BoxedValue, so a change raises SettingChanged. Text that doesn't parse
        // leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            if (ValueText.TryRead(value, SettingType, out var parsed))
            {
                BoxedValue = parsed;
            }
        }

        // The file's own loading: the value is taken quietly, with no events and no save.
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                // Unlike BepInEx, which first clamps the new value with the description's
                // AcceptableValues, this stub stores the value unchanged.
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        internal override void Load(string text)
        {
            if (ValueText.TryRead(text, typeof(T), out var parsed))
            {
                _value = (T)parsed;
            }
        }
    }

    // The text form of a setting's value, as the .cfg file holds it.
    internal static class ValueText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(object value, Type type)
        {
            if (value == null)
            {
                return "";
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(string))
            {
                // Strings are written raw here, while BepInEx escapes backslashes and control
                // characters such as line breaks so that a value can't split the file's lines.
                return (string)value;
            }
            if (type.IsEnum || type == typeof(KeyboardShortcut))
            {
                return value.ToString();
            }
            return Convert.ToString(value, Inv);
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            try
            {
                if (type == typeof(string))
                {
                    value = text;
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else if (type == typeof(int))
                {
                    value = int.Parse(text, NumberStyles.Integer, Inv);
                }
                else if (type == typeof(float))
                {
                    value = float.Parse(text, NumberStyles.Float, Inv);
                }
                else if (type == typeof(double))
                {
                    value = double.Parse(text, NumberStyles.Float, Inv);
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(KeyboardShortcut))
                {
                    value = KeyboardShortcut.Deserialize(text);
                }
                else
                {
                    value = Convert.ChangeType(text, type, Inv);
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }
    }
}
