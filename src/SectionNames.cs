using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GK2MoveBuilding
{
    // The titles the config sections are shown under. The section names in the config
    // file carry a number so they sort in menu order ("1 Moving"); the player sees a plain
    // title in the chosen language instead.
    //
    // Each entry: the section's config name, then its title in en, ru, de, fr, es, pt, pl,
    // tr, ja, zh, ko (the order of SaLang.Index).
    internal static class SectionNames
    {
        private static readonly Dictionary<string, string[]> Titles = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "1 Moving", new[] { "Moving", "Перенос", "Versetzen", "Déplacement", "Mover", "Mover", "Przenoszenie", "Taşıma", "移動", "移动", "이동" } },
            { "2 Upgrades", new[] { "Upgrades", "Улучшения", "Verbesserungen", "Améliorations", "Mejoras", "Melhorias", "Ulepszenia", "Geliştirmeler", "アップグレード", "升级", "업그레이드" } },
            { "3 Blueprints", new[] { "Blueprints", "Чертежи", "Blaupausen", "Schémas", "Planos", "Plantas", "Projekty", "Taslaklar", "設計図", "施工图", "설계도" } },
            { "4 Extras", new[] { "Extras", "Дополнительно", "Extras", "Extras", "Extras", "Extras", "Dodatki", "Ekstralar", "その他", "其他", "기타" } },
            { "Gamepad", new[] { "Gamepad", "Геймпад", "Gamepad", "Manette", "Mando", "Controle", "Pad", "Oyun kumandası", "ゲームパッド", "手柄", "게임패드" } },
            { "Language", new[] { "Language", "Язык", "Sprache", "Langue", "Idioma", "Idioma", "Język", "Dil", "言語", "语言", "언어" } },
            { "General", new[] { "General", "Общие", "Allgemein", "Général", "General", "Geral", "Ogólne", "Genel", "一般", "常规", "일반" } },
            { "Debug", new[] { "Debug", "Отладка", "Debug", "Débogage", "Depuración", "Depuração", "Debugowanie", "Hata ayıklama", "デバッグ", "调试", "디버그" } },
        };

        // The codes the framework is given titles for: the same eleven languages, spelled
        // as the Language setting offers them (pt-br, zh-cn).
        private static readonly string[] FrameworkCodes = { "en", "ru", "de", "fr", "es", "pt-br", "pl", "tr", "ja", "zh-cn", "ko" };

        public static string Title(string section, string lang)
        {
            string[] t;
            // An unknown section is shown under its own name rather than hidden.
            if (section == null || !Titles.TryGetValue(section, out t)) return section;
            // A Localization file keyed by the English title wins, as for every other text.
            string text;
            if (ExtLoc.TryGet(lang, t[0], out text)) return text;
            return t[SaLang.Index(lang)];
        }

        // Only this method names the framework. NoInlining keeps that reference out of its
        // callers, so Title and everything else run without the framework assembly.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Install()
        {
            foreach (string code in FrameworkCodes)
                foreach (string section in Titles.Keys)
                    GK2.Framework.FrameworkLocalization.AddTranslation(code, section, Title(section, code));
        }
    }
}
