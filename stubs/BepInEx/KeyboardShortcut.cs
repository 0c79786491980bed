// Stands in for BepInEx's KeyboardShortcut. Here it is a main key plus modifier keys, written as
// "A + LeftControl" (main key first) and read back from that text.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        internal static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode _mainKey;
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _mainKey = mainKey;
            // Modifiers are kept sorted and without repeats, so equal shortcuts compare equal
            // whatever order they were given in.
            _modifiers = mainKey == KeyCode.None || modifiers == null
                ? new KeyCode[0]
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey
        {
            get { return _mainKey; }
        }

        internal IEnumerable<KeyCode> Modifiers
        {
            get { return _modifiers ?? new KeyCode[0]; }
        }

        internal static KeyboardShortcut Deserialize(string str)
        {
            var keys = new List<KeyCode>();
            foreach (string part in (str ?? "").Split('+'))
            {
                // Names only: a number or an unknown name makes the whole text invalid.
                string name = part.Trim();
                if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(key) || char.IsDigit(name[0]))
                {
                    return Empty;
                }
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { _mainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && _mainKey == other._mainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override int GetHashCode()
        {
            int hash = (int)_mainKey;
            foreach (var k in Modifiers)
            {
                hash = hash * 31 + (int)k;
            }
            return hash;
        }
    }
}
