// Stands in for the GK2 Mod Framework's localization. Here the language is the game's, and a mod
// hands in translated texts for its own keys (section names, say); Translate picks the one for the
// current language, else gives the key back.
using System;
using System.Collections.Generic;

namespace GK2.Framework
{
    public static class FrameworkLocalization
    {
        // Language code -> key -> text. Codes are kept lower case with '-' as separator.
        private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>();

        public static string CurrentLanguage
        {
            get
            {
                string lang = LazyBearTechnology.LLBase.CurrentLang;
                return string.IsNullOrEmpty(lang) ? "en" : lang;
            }
        }

        public static void AddTranslation(string language, string key, string text)
        {
            if (language == null || key == null)
            {
                return;
            }
            string code = Normalize(language);
            if (!Texts.TryGetValue(code, out var map))
            {
                Texts[code] = map = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            map[key] = text;
        }

        internal static string Translate(string key)
        {
            if (key == null)
            {
                return null;
            }
            string code = Normalize(CurrentLanguage);
            if (Find(code, key, out var text))
            {
                return text;
            }
            // "pt-br" falls back to "pt".
            int cut = code.IndexOf('-');
            if (cut > 0 && Find(code.Substring(0, cut), key, out text))
            {
                return text;
            }
            return key;
        }

        private static bool Find(string code, string key, out string text)
        {
            text = null;
            return Texts.TryGetValue(code, out var map) && map.TryGetValue(key, out text) && !string.IsNullOrEmpty(text);
        }

        // "zh_CN" and "zh-cn" name the same language.
        private static string Normalize(string language)
        {
            return language.Trim().ToLowerInvariant().Replace('_', '-');
        }
    }
}
