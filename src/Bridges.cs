/*
 * Connects the blueprint feature to two optional plugins and supplies its translated texts. Sl
 * looks up the Shopping List plugin's instance by reflection on each call and forwards layout
 * texts and paste counts to it, turning any failure into a logged warning or a false result.
 * BpText holds one string array per message, each array in the same eleven-language order starting
 * with English, and hands each to Ui.PickText with a key; several texts are composite format
 * strings filled by string.Format. BuildToolsLink answers whether Build Tools is busy or in plan
 * mode. It prefers delegates from a record in AppDomain data and falls back to reflected static
 * properties, with throttled rechecks and optional logging through Diag.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace GK2MoveBuilding
{
    // Optional link to the Shopping List plugin, found by reflection. If that plugin
    // is not loaded, or lacks the method, the calls do nothing.
    internal static class Sl
    {
        /// <summary>
        /// Walks the loaded assemblies from the last to the first and stops at the first whose type
        /// GK2ShoppingList.Plugin has both a non-null static Instance and an AddLayout(string)
        /// method. On success both outs are set; otherwise both stay null and the result is false.
        /// Nothing is cached, so every caller pays for a full scan and sees the plugin as soon as
        /// it is loaded.
        /// </summary>
        private static bool Find(out object obj, out MethodInfo method)
        {
            obj = null; method = null;
            try
            {
                var all = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = all.Length - 1; i >= 0; i--)
                {
                    Type t = null;
                    // GetType with throwOnError false gives null for a missing type, and the empty
                    // catch covers assemblies that throw when asked, so one bad assembly does not
                    // end the scan.
                    try { t = all[i].GetType("GK2ShoppingList.Plugin", false); } catch { }
                    if (t == null) continue;
                    // AccessTools finds the field and the method whether they are public or not; a
                    // missing field or a null Instance value makes this assembly be skipped.
                    FieldInfo f = AccessTools.Field(t, "Instance");
                    object inst = f != null ? f.GetValue(null) : null;
                    MethodInfo m = AccessTools.Method(t, "AddLayout", new[] { typeof(string) });
                    if (inst != null && m != null) { obj = inst; method = m; return true; }
                }
            }
            catch { }
            // Also reached when the outer try catches, for example if listing the assemblies
            // fails.
            return false;
        }

        /// <summary>
        /// True exactly when Find succeeds, so it tells whether AddLayout can be called right now,
        /// not whether LayoutPasted exists.
        /// </summary>
        public static bool Available
        {
            get
            {
                object obj; MethodInfo m;
                return Find(out obj, out m);
            }
        }

        // Tells the Shopping List how many pieces of the layout were pasted.
        public static void LayoutPasted(string text, int pasted, int total)
        {
            try
            {
                // A null or empty text ends the call before any reflection.
                if (string.IsNullOrEmpty(text)) return;
                object obj; MethodInfo baseM;
                // Find is used here only to get the instance; the AddLayout method it returns is
                // ignored.
                if (!Find(out obj, out baseM)) return;
                // Looked up on the instance's runtime type with the default binding, so only a
                // public instance method taking exactly (string, int, int) matches; when there is
                // none, the call quietly does nothing.
                var m = obj.GetType().GetMethod("LayoutPasted",
                    new[] { typeof(string), typeof(int), typeof(int) });
                if (m != null) m.Invoke(obj, new object[] { text, pasted, total });
            }
            catch (Exception e)
            {
                // Exceptions thrown inside the plugin method reach here wrapped by Invoke, so the
                // logged message is usually the wrapper's.
                Plugin.Log.LogWarning("Blueprint: Shopping List could not be told about the paste: " + e.Message);
            }
        }

        // true — текст распознан, и покупки добавлены.
        public static bool AddLayout(string text)
        {
            try
            {
                object obj; MethodInfo m;
                // Short-circuits to false when the plugin is absent. Otherwise the boxed result is
                // unboxed as bool, and a null or non-bool return throws into the catch below,
                // which logs and returns false.
                return Find(out obj, out m) && (bool)m.Invoke(obj, new object[] { text });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blueprint: Shopping List: " + e.Message);
                return false;
            }
        }
    }

    // Blueprint texts, picked by the player's language through Ui.PickText,
    // with the arrays below as the per-language tables.
    internal static class BpText
    {
        /// <summary>
        /// Every text property passes its table and a key to Ui.PickText, which decides how the two
        /// are used to choose the string.
        /// </summary>
        private static string P(string[] table, string key) { return Ui.PickText(table, key); }

        /// <summary>
        /// Each table has eleven entries in one order: English, Russian, German, French, Spanish,
        /// Portuguese, Polish, Turkish, Japanese, Chinese, Korean. A new language must go at the
        /// same index in every table.
        /// </summary>
        private static readonly string[] _keyLmb = { "LMB", "ЛКМ", "LMT", "Clic G",
            "Clic izq.", "Clique", "LPM", "Sol tık", "左クリック", "左键", "좌클릭" };
        private static readonly string[] _hintTurn = { "Turn", "Повернуть", "Drehen",
            "Tourner", "Girar", "Girar", "Obróć", "Döndür", "回転", "旋转", "회전" };
        private static readonly string[] _hintCorner1 = { "First corner", "Первый угол",
            "Erste Ecke", "Premier coin", "Primera esquina", "Primeiro canto", "Pierwszy róg",
            "İlk köşe", "最初の角", "第一个角", "첫 모서리" };
        private static readonly string[] _hintCorner2 = { "Opposite corner", "Противоположный угол",
            "Gegenüberliegende Ecke", "Coin opposé", "Esquina opuesta", "Canto oposto",
            "Przeciwległy róg", "Karşı köşe", "反対側の角", "对角", "반대쪽 모서리" };
        private static readonly string[] _libTitle = { "Blueprints (beta)", "Чертежи (бета)",
            "Blaupausen (Beta)", "Schémas (bêta)", "Planos (beta)", "Plantas (beta)", "Projekty (beta)",
            "Taslaklar (beta)", "設計図（ベータ）", "施工图（测试版）", "설계도 (베타)" };
        private static readonly string[] _libClose = { "Close", "Закрыть", "Schließen", "Fermer",
            "Cerrar", "Fechar", "Zamknij", "Kapat", "閉じる", "关闭", "닫기" };
        private static readonly string[] _libSave = { "Save", "Сохранить", "Speichern", "Enregistrer",
            "Guardar", "Salvar", "Zapisz", "Kaydet", "保存", "保存", "저장" };
        private static readonly string[] _libSkip = { "Default name", "Имя по умолчанию", "Standardname",
            "Nom par défaut", "Nombre por defecto", "Nome padrão", "Nazwa domyślna", "Varsayılan ad",
            "既定の名前", "默认名称", "기본 이름" };
        private static readonly string[] _defaultName = { "Blueprint", "Чертёж", "Blaupause",
            "Schéma", "Plano", "Planta", "Projekt", "Taslak", "設計図", "施工图", "설계도" };
        private static readonly string[] _libPieces = { "{0} pieces", "деталей: {0}", "{0} Teile",
            "{0} pièces", "{0} piezas", "{0} peças", "elementów: {0}", "{0} parça", "{0}個", "{0} 个部件", "부품 {0}개" };
        private static readonly string[] _libClipboard = { "clipboard", "буфер обмена", "Zwischenablage",
            "presse-papiers", "portapapeles", "área de transferência", "schowek", "pano", "クリップボード", "剪贴板", "클립보드" };
        private static readonly string[] _libPaste = { "Paste", "Вставить", "Einfügen", "Coller",
            "Pegar", "Colar", "Wklej", "Yapıştır", "貼り付け", "粘贴", "붙여넣기" };
        private static readonly string[] _libSaveTo = { "Save to library", "В библиотеку",
            "In Bibliothek speichern", "Ajouter à la bibliothèque", "Guardar en la biblioteca", "Salvar na biblioteca", "Zapisz w bibliotece",
            "Kitaplığa kaydet", "ライブラリに保存", "保存到库", "라이브러리에 저장" };
        private static readonly string[] _libRename = { "Rename", "Переименовать", "Umbenennen",
            "Renommer", "Renombrar", "Renomear", "Zmień nazwę", "Yeniden adlandır", "名前を変更", "重命名", "이름 변경" };
        private static readonly string[] _libCopyText = { "Copy text", "Копировать текст", "Text kopieren",
            "Copier le texte", "Copiar texto", "Copiar texto", "Kopiuj tekst", "Metni kopyala", "文字列をコピー",
            "复制文本", "텍스트 복사" };
        private static readonly string[] _libDelete = { "Delete", "Удалить", "Löschen", "Supprimer",
            "Eliminar", "Excluir", "Usuń", "Sil", "削除", "删除", "삭제" };
        private static readonly string[] _libDeleteSure = { "Sure?", "Точно?", "Sicher?", "Sûr ?",
            "¿Seguro?", "Certeza?", "Na pewno?", "Emin misiniz?", "本当に？", "确定？", "정말?" };
        private static readonly string[] _libNameAsk = { "Name the blueprint", "Назовите чертёж",
            "Blaupause benennen", "Nommez le schéma", "Nombre del plano", "Nome da planta",
            "Nazwij projekt", "Taslağı adlandırın", "設計図の名前", "为施工图命名", "설계도 이름" };
        /// <summary>
        /// These properties recompute on every read, so a language change shows up at the next read
        /// without any cache to clear.
        /// </summary>
        public static string LibTitle { get { return P(_libTitle, "BpLibTitle"); } }
        public static string LibClose { get { return P(_libClose, "BpLibClose"); } }
        public static string LibSave { get { return P(_libSave, "BpLibSave"); } }
        public static string LibSkip { get { return P(_libSkip, "BpLibSkip"); } }
        public static string LibPieces { get { return P(_libPieces, "BpLibPieces"); } }
        public static string LibClipboard { get { return P(_libClipboard, "BpLibClipboard"); } }
        public static string LibPaste { get { return P(_libPaste, "BpLibPaste"); } }
        public static string LibSaveToLibrary { get { return P(_libSaveTo, "BpLibSaveTo"); } }
        public static string LibRename { get { return P(_libRename, "BpLibRename"); } }
        public static string LibCopyText { get { return P(_libCopyText, "BpLibCopyText"); } }
        public static string LibDelete { get { return P(_libDelete, "BpLibDelete"); } }
        public static string LibDeleteSure { get { return P(_libDeleteSure, "BpLibDeleteSure"); } }
        public static string LibNameAsk { get { return P(_libNameAsk, "BpLibNameAsk"); } }
        /// <summary>
        /// The chosen word is followed by a space and the time in day.month hour:minute form, so
        /// two default names made within the same minute are identical.
        /// </summary>
        public static string DefaultName(DateTime t) { return P(_defaultName, "BpDefaultName") + " " + t.ToString("dd.MM HH:mm"); }
        public static string KeyLmb { get { return P(_keyLmb, "BpKeyLmb"); } }
        public static string HintTurn { get { return P(_hintTurn, "BpHintTurn"); } }
        public static string HintCorner1 { get { return P(_hintCorner1, "BpHintCorner1"); } }
        public static string HintCorner2 { get { return P(_hintCorner2, "BpHintCorner2"); } }
        private static readonly string[] _copyLabel = { "Copy area", "Копировать область",
            "Bereich kopieren", "Copier une zone", "Copiar zona", "Copiar área", "Kopiuj obszar", "Alanı kopyala", "範囲をコピー", "复制区域", "구역 복사" };
        private static readonly string[] _pasteLabel = { "Paste blueprint", "Вставить чертёж",
            "Blaupause einfügen", "Coller le schéma", "Pegar plano", "Colar planta", "Wklej projekt", "Taslağı yapıştır",
            "設計図を貼り付け", "粘贴施工图", "설계도 붙여넣기" };
        public static string CopyLabel { get { return P(_copyLabel, "BpCopy"); } }
        public static string PasteLabel { get { return P(_pasteLabel, "BpPaste"); } }
        private static readonly string[] _copyNone = { "No factory pieces in that area.",
            "В этой области нет деталей фабрики.", "Keine Fabrikteile in diesem Bereich.",
            "Aucune pièce d'usine dans cette zone.", "No hay piezas de fábrica en esa zona.",
            "Não há peças da fábrica nessa área.",
            "W tym obszarze nie ma elementów fabryki.", "Bu alanda fabrika parçası yok.",
            "その範囲に工場の部品がありません。", "该区域内没有工厂部件。", "그 구역에는 공장 부품이 없습니다." };
        public static string CopyNone { get { return P(_copyNone, "BpCopyNone"); } }
        private static readonly string[] _copyDone = { "Blueprint copied: {0} pieces. It is on the clipboard and saved in the blueprints folder.",
            "Чертёж скопирован: деталей — {0}. Он в буфере обмена и сохранён в папке blueprints.",
            "Blaupause kopiert: {0} Teile. In der Zwischenablage und im Ordner blueprints gespeichert.",
            "Schéma copié : {0} pièces. Il est dans le presse-papiers et enregistré dans le dossier blueprints.",
            "Plano copiado: {0} piezas. Está en el portapapeles y guardado en la carpeta blueprints.",
            "Planta copiada: {0} peças. Está na área de transferência e salva na pasta blueprints.",
            "Projekt skopiowany: {0} elementów. Jest w schowku i zapisany w folderze blueprints.",
            "Taslak kopyalandı: {0} parça. Panoda ve blueprints klasöründe kayıtlı.",
            "設計図をコピーしました：{0}個。クリップボードと blueprints フォルダに保存されています。",
            "施工图已复制：{0} 个部件。已在剪贴板，并保存在 blueprints 文件夹。",
            "설계도 복사됨: 부품 {0}개. 클립보드와 blueprints 폴더에 저장되었습니다." };
        /// <summary>
        /// Every translation in the tables behind the format methods keeps {0}, and {1} in
        /// PasteDone. A placeholder index beyond the arguments makes string.Format throw, and a
        /// dropped placeholder loses the number from the text.
        /// </summary>
        public static string CopyDone(int n) { return string.Format(P(_copyDone, "BpCopyDone"), n); }
        private static readonly string[] _pasteNone = { "No blueprint to paste. Copy an area first, or copy a GK2BP1: string to the clipboard.",
            "Нечего вставлять. Сначала скопируйте область или строку GK2BP1: в буфер обмена.",
            "Keine Blaupause zum Einfügen. Kopiere zuerst einen Bereich oder eine GK2BP1:-Zeichenfolge.",
            "Aucun schéma à coller. Copiez d'abord une zone ou une chaîne GK2BP1: dans le presse-papiers.",
            "No hay plano que pegar. Copia primero una zona o una cadena GK2BP1: al portapapeles.",
            "Nenhuma planta para colar. Copie antes uma área ou uma sequência GK2BP1: para a área de transferência.",
            "Brak projektu do wklejenia. Najpierw skopiuj obszar lub ciąg GK2BP1: do schowka.",
            "Yapıştırılacak taslak yok. Önce bir alan ya da GK2BP1: dizisi kopyalayın.",
            "貼り付ける設計図がありません。先に範囲かGK2BP1:の文字列をコピーしてください。",
            "没有可粘贴的施工图。请先复制区域，或把 GK2BP1: 字符串复制到剪贴板。",
            "붙여넣을 설계도가 없습니다. 먼저 구역이나 GK2BP1: 문자열을 복사하세요." };
        public static string PasteNone { get { return P(_pasteNone, "BpPasteNone"); } }
        private static readonly string[] _pasteBlocked = { "{0} pieces don't fit here (blocked, or outside the factory). Move the blueprint and try again.",
            "{0} деталей не встаёт сюда (занято или вне фабрики). Сдвиньте чертёж и попробуйте снова.",
            "{0} Teile passen hier nicht (blockiert oder außerhalb der Fabrik). Verschiebe die Blaupause und versuche es erneut.",
            "{0} pièces ne tiennent pas ici (bloquées ou hors de l'usine). Déplacez le schéma et réessayez.",
            "{0} piezas no caben aquí (bloqueadas o fuera de la fábrica). Mueve el plano e inténtalo de nuevo.",
            "{0} peças não cabem aqui (bloqueadas ou fora da fábrica). Mova a planta e tente de novo.",
            "{0} elementów nie mieści się tutaj (zablokowane lub poza fabryką). Przesuń projekt i spróbuj ponownie.",
            "{0} parça buraya sığmıyor (engelli ya da fabrika dışında). Taslağı kaydırıp tekrar deneyin.",
            "{0}個の部品がここに収まりません（塞がっているか工場の外）。設計図をずらして再試行してください。",
            "有 {0} 个部件放不下（被挡住或在工厂之外）。请移动施工图后重试。",
            "부품 {0}개가 여기 맞지 않습니다(막혔거나 공장 밖). 설계도를 옮겨 다시 시도하세요." };
        public static string PasteBlocked(int n) { return string.Format(P(_pasteBlocked, "BpPasteBlocked"), n); }
        private static readonly string[] _pasteLocked = { "Not unlocked yet: {0}.",
            "Ещё не открыто: {0}.", "Noch nicht freigeschaltet: {0}.",
            "Pas encore débloqué : {0}.", "Aún sin desbloquear: {0}.",
            "Ainda não desbloqueado: {0}.",
            "Jeszcze nieodblokowane: {0}.", "Henüz açılmadı: {0}.",
            "未解放：{0}。", "尚未解锁：{0}。", "아직 해금되지 않음: {0}." };
        public static string PasteLocked(string what) { return string.Format(P(_pasteLocked, "BpPasteLocked"), what); }
        private static readonly string[] _dlgTitle = { "Not enough materials",
            "Не хватает материалов", "Nicht genug Material", "Pas assez de matériaux",
            "Materiales insuficientes", "Materiais insuficientes", "Za mało materiałów",
            "Yetersiz malzeme", "材料が足りません", "材料不足", "재료 부족" };
        public static string DlgTitle { get { return P(_dlgTitle, "BpDlgTitle"); } }
        private static readonly string[] _dlgInfo = { "The blueprint needs more than you have:\n{0}",
            "Чертёж требует больше, чем у вас есть:\n{0}",
            "Die Blaupause braucht mehr, als du hast:\n{0}",
            "Le schéma demande plus que ce que vous avez :\n{0}",
            "El plano necesita más de lo que tienes:\n{0}",
            "A planta precisa de mais do que você tem:\n{0}",
            "Projekt wymaga więcej, niż masz:\n{0}",
            "Taslak sahip olduğunuzdan fazlasını gerektiriyor:\n{0}",
            "設計図には所持量以上が必要です：\n{0}",
            "施工图所需超过你拥有的：\n{0}",
            "설계도에 보유량보다 많은 재료가 필요합니다:\n{0}" };
        public static string DlgInfo(string missing) { return string.Format(P(_dlgInfo, "BpDlgInfo"), missing); }
        private static readonly string[] _dlgBuild = { "Build what I can afford",
            "Построить, что по карману", "Bauen, was ich mir leisten kann",
            "Construire ce que je peux payer", "Construir lo que pueda pagar",
            "Construir o que eu puder pagar", "Zbuduj, na co mnie stać",
            "Karşılayabildiğimi inşa et", "買える分だけ建てる", "建造力所能及的部分", "가능한 만큼 짓기" };
        public static string DlgBuild { get { return P(_dlgBuild, "BpDlgBuild"); } }
        private static readonly string[] _dlgList = { "Cancel, add the cost to Shopping List",
            "Отмена, добавить цену в список покупок",
            "Abbrechen, Kosten zur Einkaufsliste",
            "Annuler, ajouter le coût à la liste de courses",
            "Cancelar y añadir el coste a la lista de compras",
            "Cancelar e adicionar o custo à lista de compras",
            "Anuluj, dodaj koszt do listy zakupów",
            "İptal, maliyeti alışveriş listesine ekle",
            "キャンセルして費用を買い物リストへ", "取消并把费用加入购物清单",
            "취소하고 비용을 쇼핑 목록에 추가" };
        public static string DlgList { get { return P(_dlgList, "BpDlgList"); } }
        private static readonly string[] _dlgCancel = { "Cancel", "Отмена", "Abbrechen", "Annuler",
            "Cancelar", "Cancelar", "Anuluj", "İptal", "キャンセル", "取消", "취소" };
        public static string DlgCancel { get { return P(_dlgCancel, "BpDlgCancel"); } }
        private static readonly string[] _pasteDone = { "Pasted {0} of {1} pieces.",
            "Вставлено деталей: {0} из {1}.", "{0} von {1} Teilen eingefügt.",
            "{0} pièces sur {1} collées.", "Pegadas {0} de {1} piezas.",
            "Coladas {0} de {1} peças.",
            "Wklejono {0} z {1} elementów.", "{1} parçadan {0} tanesi yapıştırıldı.",
            "{1}個中{0}個を貼り付けました。", "已粘贴 {0}/{1} 个部件。", "부품 {1}개 중 {0}개를 붙여넣었습니다." };
        /// <summary>
        /// Placeholders are positional, so translations such as the Turkish, Japanese and Korean
        /// ones can put the total {1} before the pasted count {0}. For example, PasteDone(7, 10)
        /// gives "Pasted 7 of 10 pieces." in English.
        /// </summary>
        public static string PasteDone(int done, int all) { return string.Format(P(_pasteDone, "BpPasteDone"), done, all); }
        private static readonly string[] _pasteRest = { "The remaining pieces' cost is on the Shopping List.",
            "Цена оставшихся деталей — в списке покупок.",
            "Die Kosten der übrigen Teile stehen auf der Einkaufsliste.",
            "Le coût des pièces restantes est dans la liste de courses.",
            "El coste de las piezas restantes está en la lista de compras.",
            "O custo das peças restantes está na lista de compras.",
            "Koszt pozostałych elementów jest na liście zakupów.",
            "Kalan parçaların maliyeti alışveriş listesinde.",
            "残りの部品の費用は買い物リストにあります。", "其余部件的费用已在购物清单中。", "남은 부품의 비용은 쇼핑 목록에 있습니다." };
        public static string PasteRest { get { return P(_pasteRest, "BpPasteRest"); } }
        private static readonly string[] _turnImperfect =
        {
            "{0} machines won't line up turned this way", // {0}: сколько станков
            "При таком повороте не совпадут входы и выходы у станков: {0}",
            "Bei dieser Drehung passen die Anschlüsse von {0} Maschinen nicht",
            "Avec cette rotation, les entrées et sorties de {0} machines ne s'alignent pas",
            "Con este giro no encajan las entradas y salidas de {0} máquinas",
            "Com esta rotação, as entradas e saídas de {0} máquinas não se alinham",
            "Przy tym obrocie wejścia i wyjścia {0} maszyn nie pasują",
            "Bu yönde {0} makinenin giriş ve çıkışları uyuşmuyor",
            "この向きでは{0}台の機械の入口と出口が合いません", "这样旋转后，{0} 台机器的入口和出口对不上",
            "이 방향에서는 기계 {0}대의 입구와 출구가 맞지 않습니다",
        };
        /// <summary>
        /// Counterpart of TurnImperfectOne: this one puts a number into {0}, that one a machine
        /// name.
        /// </summary>
        public static string TurnImperfect(int n) { return string.Format(P(_turnImperfect, "BpTurnImperfect"), n); }
        private static readonly string[] _turnImperfectOne =
        {
            "{0} won't line up turned this way", // {0}: название станка
            "{0}: при таком повороте входы и выходы не совпадут",
            "Bei dieser Drehung passen die Anschlüsse von {0} nicht",
            "Avec cette rotation, les entrées et sorties de {0} ne s'alignent pas",
            "Con este giro no encajan las entradas y salidas de {0}",
            "Com esta rotação, as entradas e saídas de {0} não se alinham",
            "Przy tym obrocie wejścia i wyjścia ({0}) nie pasują",
            "Bu yönde {0} için giriş ve çıkışlar uyuşmuyor",
            "この向きでは{0}の入口と出口が合いません", "这样旋转后，{0} 的入口和出口对不上",
            "이 방향에서는 {0}의 입구와 출구가 맞지 않습니다",
        };
        public static string TurnImperfectOne(string machine) { return string.Format(P(_turnImperfectOne, "BpTurnImperfectOne"), machine); }
    }

    // Build Tools link: its state is read from a record published in the AppDomain data
    // when present; otherwise from its static properties, found by reflection.
    internal static class BuildToolsLink
    {
        /// <summary>
        /// Plugin GUID that Find looks up in BepInEx's Chainloader.PluginInfos.
        /// </summary>
        private const string Guid = "gk2.BuildTools";
        /// <summary>
        /// AppDomain data key read by Record; its value is used only if it is an IDictionary, and
        /// only its "busy" and "planMode" entries, when they are Func&lt;bool&gt;.
        /// </summary>
        private const string RecordKey = "gk2.buildtools.v1";
        /// <summary>
        /// Delegates taken from the record. Both are reset to null before each reread, so they are
        /// non-null only while the latest read found them.
        /// </summary>
        private static System.Func<bool> _recBusy, _recPlan;
        /// <summary>
        /// Keeps the "record found" info line to a single write.
        /// </summary>
        private static bool _recLogged;
        /// <summary>
        /// False until Find has run once, so the first call never waits on _retryAt.
        /// </summary>
        private static bool _searched;
        /// <summary>
        /// unscaledTime before which Find returns at once; float.MaxValue stops all further
        /// searches.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Last unscaledTime at which each caller name was logged as skipped, which limits those
        /// lines to one per caller every 2 seconds.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> DiagSkipped
            = new System.Collections.Generic.Dictionary<string, float>();
        /// <summary>
        /// Last logged state bits. Neither bit pattern can produce -1, so the first DiagState call
        /// always logs.
        /// </summary>
        private static int _diagBits = -1;
        /// <summary>
        /// Static properties reflected from Build Tools. Any that could not be found stay null and
        /// read as false.
        /// </summary>
        private static PropertyInfo _edit, _move, _switching, _plan;

        /// <summary>
        /// Returns a static property of any visibility, or null if the type or property is missing
        /// or the lookup throws.
        /// </summary>
        private static PropertyInfo Prop(Assembly a, string type, string name)
        {
            try { var t = a.GetType(type); return t != null
                      ? t.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                      : null; }
            catch { return null; }
        }

        // The record is looked up again at most every 2 seconds.
        private static float _recAt = -10f;
        /// <summary>
        /// _recAt starts at -10 and unscaledTime is never below zero, so the first call always
        /// rereads. Between rereads it answers from the cached delegates, returning true when at
        /// least one of them is held; Busy and PlanOn then use the fields it leaves behind.
        /// </summary>
        private static bool Record()
        {
            if (Time.unscaledTime - _recAt >= 2f)
            {
                // Clearing first means that a record removed from AppDomain data drops the old
                // delegates instead of keeping them alive.
                _recAt = Time.unscaledTime; _recBusy = null; _recPlan = null;
                try
                {
                    var d = AppDomain.CurrentDomain.GetData(RecordKey) as System.Collections.IDictionary;
                    // The as casts give null for a value of another type, so each delegate is
                    // found independently of the other.
                    if (d != null) { _recBusy = d["busy"] as System.Func<bool>; _recPlan = d["planMode"] as System.Func<bool>; }
                }
                catch { _recBusy = null; _recPlan = null; }
                // Logs which of the two delegates exist, the first time either is found.
                if ((_recBusy != null || _recPlan != null) && !_recLogged)
                {
                    _recLogged = true;
                    Plugin.Log.LogInfo("Build Tools record found (" + RecordKey + "): busy "
                        + (_recBusy != null) + ", planMode " + (_recPlan != null));
                }
            }
            return _recBusy != null || _recPlan != null;
        }
        /// <summary>
        /// A missing delegate, or one that throws, counts as false, so a broken record reads as
        /// neither busy nor planning.
        /// </summary>
        private static bool Call(System.Func<bool> f) { try { return f != null && f(); } catch { return false; } }

        // Looks up the plugin's properties; retried every 5 seconds until the plugin is found.
        private static void Find()
        {
            // Until _retryAt passes, repeated calls cost nothing.
            if (_searched && Time.unscaledTime < _retryAt) return;
            _searched = true;
            // Set before the lookup, so a plugin not yet in PluginInfos is searched for again
            // after 5 seconds; for example, a miss at t=3 means the next try comes at t=8 or
            // later.
            _retryAt = Time.unscaledTime + 5f;
            try
            {
                Assembly asm = null;
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(Guid, out info) && info != null && info.Instance != null)
                    asm = info.Instance.GetType().Assembly;
                // This early return leaves _retryAt at the 5-second mark and is the only path that
                // retries.
                if (asm == null) return;
                _edit = Prop(asm, "BuildTools.EditMode", "Active");
                _move = Prop(asm, "BuildTools.MoveSession", "Active");
                _switching = Prop(asm, "BuildTools.MoveSession", "Switching");
                _plan = Prop(asm, "BuildTools.Planner.PlanMode", "On");
                Plugin.Log.LogInfo("Build Tools found: edit " + (_edit != null) + ", move " + (_move != null)
                    + ", planner " + (_plan != null));
                // After the plugin is found, no more searches happen, even if some of the
                // properties came back null.
                _retryAt = float.MaxValue;
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("Build Tools not read: " + e.Message);
                // A failing lookup also stops all retries, so from then on Build Tools can be read
                // only through the record.
                _retryAt = float.MaxValue;
            }
        }

        /// <summary>
        /// Only a boxed bool true counts; a null property, a non-bool value or a throwing getter
        /// all give false.
        /// </summary>
        private static bool Read(PropertyInfo p)
        {
            if (p == null) return false;
            try
            {
                object v = p.GetValue(null, null);
                return v is bool && (bool)v;
            }
            catch { return false; }
        }

        /// <summary>
        /// Logs the state that Busy and PlanOn see whenever it changes. When called from Busy with
        /// a busy result, it also names the code that asked. busy is the value Busy returns, and
        /// fromBusy marks that caller.
        /// </summary>
        private static void DiagState(bool busy, bool fromBusy)
        {
            try
            {
                // Whenever either record delegate exists, the record's values are logged and the
                // reflected properties are not read.
                if (_recBusy != null || _recPlan != null)
                {
                    // Bit 1 is busy, bit 8 is plan mode, and 128 marks record mode, so a switch
                    // between record and reflection always differs from _diagBits and is logged.
                    int bb = (Call(_recBusy) ? 1 : 0) | (Call(_recPlan) ? 8 : 0) | 128;
                    if (bb != _diagBits) { _diagBits = bb;
                        Diag.Log("Build Tools record state: busy " + Call(_recBusy) + ", planMode " + Call(_recPlan)); }
                    if (fromBusy && busy)
                    {
                        // Frame 0 is this method and frame 1 is the Busy getter, so frame 2 is the
                        // code that read Busy. Its name is written as Type.Method, with "?" for
                        // any unknown part.
                        var f = new System.Diagnostics.StackFrame(2, false).GetMethod();
                        string who = f != null ? (f.DeclaringType != null ? f.DeclaringType.Name : "?") + "." + f.Name : "?";
                        // Throttled per caller through DiagSkipped, the same way as the reflection
                        // branch below.
                        float p; if (DiagSkipped.TryGetValue(who, out p) && Time.unscaledTime - p < 2f) return;
                        DiagSkipped[who] = Time.unscaledTime;
                        Diag.Log("skipped because of Build Tools (record busy): " + who);
                    }
                    return;
                }
                // Bits 1, 2, 4 and 8 are the current EditMode, MoveSession, Switching and PlanMode
                // values. Bits 16, 32 and 64 show which properties were found, so a property found
                // later also triggers a log line.
                int bits = (Read(_edit) ? 1 : 0) | (Read(_move) ? 2 : 0) | (Read(_switching) ? 4 : 0)
                         | (Read(_plan) ? 8 : 0) | (_edit != null ? 16 : 0) | (_move != null ? 32 : 0)
                         | (_plan != null ? 64 : 0);
                if (bits != _diagBits)
                {
                    _diagBits = bits;
                    Diag.Log("Build Tools state: EditMode " + Read(_edit) + ", MoveSession "
                        + Read(_move) + ", switching " + Read(_switching) + ", PlanMode " + Read(_plan)
                        + (_edit == null && _move == null && _plan == null
                            ? " (its types were not found or the plugin is not loaded)" : ""));
                }
                // PlanOn passes fromBusy false, so for it only state changes are logged.
                if (!fromBusy || !busy) return;
                var fr = new System.Diagnostics.StackFrame(2, false).GetMethod();
                string w = fr != null ? (fr.DeclaringType != null ? fr.DeclaringType.Name : "?") + "." + fr.Name : "?";
                // Each caller is logged at most once every 2 seconds.
                float t0;
                if (DiagSkipped.TryGetValue(w, out t0) && Time.unscaledTime - t0 < 2f) return;
                DiagSkipped[w] = Time.unscaledTime;
                // The reason is the first of EditMode, Move and switching that reads true. When
                // none does, busy came from the 1.5-second hold after the last busy reading.
                Diag.Log("skipped because of Build Tools (" + (Read(_edit) ? "Edit mode"
                    : Read(_move) ? "its Move" : Read(_switching) ? "its Move switching"
                    : "its action a moment ago") + "): " + w);
            }
            catch { }
        }
        // Stays busy for 1.5 seconds after Build Tools was last seen busy.
        private static float _lastBusy = -10f;
        /// <summary>
        /// When the record's busy delegate exists, it alone decides; otherwise Build Tools counts
        /// as busy if EditMode, MoveSession or its Switching flag is true. Each busy reading stamps
        /// _lastBusy, which starts at -10, so there is no hold at startup. Example: busy last seen
        /// at t=10.0 gives true at t=11.2 (1.2 &lt; 1.5) and false at t=11.6.
        /// </summary>
        public static bool Busy
        {
            get
            {
                // Record runs first, so a fresh record is preferred before any reflection search.
                Record();
                // Reflection is needed only when the record lacks a busy delegate; a record
                // holding only planMode still leads to the reflection path here.
                if (_recBusy == null) Find();
                // With no source at all, it returns false at once, with no hold time and no
                // diagnostics. A found Switching property alone does not count as a source.
                if (_recBusy == null && _edit == null && _move == null) return false;
                bool b;
                if (_recBusy != null ? Call(_recBusy) : Read(_edit) || Read(_move) || Read(_switching)) { _lastBusy = Time.unscaledTime; b = true; }
                else b = Time.unscaledTime - _lastBusy < 1.5f;
                // Diag.On is checked first, so the stack-frame work in DiagState only happens
                // while diagnostics are on.
                if (Diag.On) DiagState(b, true);
                return b;
            }
        }
        /// <summary>
        /// Prefers the record's planMode delegate. Only without it does it search by reflection and
        /// read PlanMode.On, which gives false if that property was not found. Unlike Busy, no hold
        /// time applies.
        /// </summary>
        public static bool PlanOn { get { Record(); bool r;
            if (_recPlan != null) r = Call(_recPlan);
            else { Find(); r = Read(_plan); }
            if (Diag.On) DiagState(false, false); return r; } }
    }
}
