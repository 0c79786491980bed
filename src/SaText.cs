/*
 * Holds a fixed table of the shared settings window's labels in eleven languages and picks one
 * label per request. T looks the key up in the dictionary, asks SaLang for the game's current
 * language code, turns that code into a column index, and returns that column or the first,
 * English, one. The table is filled once by the static initializer and only read afterwards. The
 * language is looked up on every call, so a change of game language shows on the next lookup.
 */
using System;
using System.Collections.Generic;

namespace GK2MoveBuilding
{
    // The shared settings window's own texts. The window is shared by several mods, so it
    // follows the game's language (SaLang) rather than this mod's Language setting.
    //
    // Each entry: { en, ru, de, fr, es, pt, pl, tr, ja, zh, ko } (the order of SaLang.Index).
    internal static class SaText
    {
        /// <summary>
        /// Keys compare ordinally, so "title" and "Title" are different keys and a miss hands the
        /// caller's key back unchanged. Every row holds eleven texts. Column 0 is the fallback for
        /// any missing or empty translation, so it has to stay filled.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "Title", new[] { "Mod settings", "Настройки модов", "Mod-Einstellungen", "Paramètres des mods", "Ajustes de mods", "Configurações dos mods", "Ustawienia modów", "Mod ayarları", "Modの設定", "模组设置", "모드 설정" } },
            { "Close", new[] { "Close", "Закрыть", "Schließen", "Fermer", "Cerrar", "Fechar", "Zamknij", "Kapat", "閉じる", "关闭", "닫기" } },
            { "FollowGame", new[] { "Follow the game", "Как в игре", "Wie im Spiel", "Comme le jeu", "Como el juego", "Como o jogo", "Jak w grze", "Oyunu izle", "ゲームに合わせる", "跟随游戏", "게임 설정 따름" } },
            { "PressKey", new[] { "Press a key... (Esc cancels)", "Нажмите клавишу... (Esc — отмена)", "Taste drücken... (Esc bricht ab)", "Appuyez sur une touche... (Échap annule)", "Pulsa una tecla... (Esc cancela)", "Pressione uma tecla... (Esc cancela)", "Naciśnij klawisz... (Esc anuluje)", "Bir tuşa basın... (Esc iptal eder)", "キーを押してください...（Escで取り消し）", "请按一个键...（Esc 取消）", "키를 누르세요... (Esc로 취소)" } },
            { "Faq", new[] { "FAQ", "Частые вопросы", "FAQ", "FAQ", "Preguntas frecuentes", "Perguntas frequentes", "FAQ", "SSS", "よくある質問", "常见问题", "자주 묻는 질문" } },
            { "Nexus", new[] { "Nexus page", "Страница на Nexus", "Nexus-Seite", "Page Nexus", "Página en Nexus", "Página no Nexus", "Strona na Nexus", "Nexus sayfası", "Nexusのページ", "Nexus 页面", "Nexus 페이지" } },
            { "SettingsTxt", new[] { "Open Settings.txt", "Открыть Settings.txt", "Settings.txt öffnen", "Ouvrir Settings.txt", "Abrir Settings.txt", "Abrir Settings.txt", "Otwórz Settings.txt", "Settings.txt dosyasını açın", "Settings.txtを開く", "打开 Settings.txt", "Settings.txt 열기" } },
            { "OtherMods", new[] { "More mods", "Другие моды", "Weitere Mods", "Autres mods", "Más mods", "Mais mods", "Więcej modów", "Diğer modlar", "ほかのMod", "更多模组", "다른 모드" } },
            { "Collection", new[] { "Mods of this collection", "Моды этой коллекции", "Mods dieser Sammlung", "Mods de cette collection", "Mods de esta colección", "Mods desta coleção", "Mody z tej kolekcji", "Bu koleksiyonun modları", "このコレクションのMod", "本合集的模组", "이 모음의 모드" } },
            { "Recommended", new[] { "Recommended mods", "Рекомендуемые моды", "Empfohlene Mods", "Mods recommandés", "Mods recomendados", "Mods recomendados", "Polecane mody", "Önerilen modlar", "おすすめのMod", "推荐的模组", "추천 모드" } },
            { "Installed", new[] { "installed", "установлен", "installiert", "installé", "instalado", "instalado", "zainstalowany", "yüklü", "導入済み", "已安装", "설치됨" } },
            { "NotInstalled", new[] { "not installed", "не установлен", "nicht installiert", "non installé", "no instalado", "não instalado", "niezainstalowany", "yüklü değil", "未導入", "未安装", "설치 안 됨" } },
        };

        // The text for the game's language; English when the language has none, the key itself
        // when the key is unknown.
        internal static string T(string key)
        {
            string[] t;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key, so T(null) gives null instead. An unknown key
            // shows on screen as its raw key, not as an exception.
            if (key == null || !Table.TryGetValue(key, out t)) return key;
            // The language is read fresh on each call, not cached.
            int i = SaLang.Index(SaLang.Code());
            // For example, if Index gives 4 (es), "Close" gives "Cerrar". If Index gives 11 or
            // more, i < t.Length fails and "Close" comes back. An empty entry falls back the same
            // way.
            return i < t.Length && !string.IsNullOrEmpty(t[i]) ? t[i] : t[0];
        }
    }
}
