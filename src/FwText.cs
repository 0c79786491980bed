/*
 * Translates short English UI strings into the mod's chosen language at run time. L first asks
 * ExtLoc for the language FileLang reports. If ExtLoc has nothing, it falls back to the built-in
 * Table, reading each translation array at the position where the language code's prefix sits in
 * Langs. At does the same for a language the caller names. The language comes from a non-blank
 * ExtLoc.Override, otherwise the framework's current language, otherwise "en". The Table position
 * L uses is worked out once and cached in _idx. Any gap in the lookup returns the English text
 * unchanged.
 */
using GK2.Framework;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GK2MoveBuilding
{
    // Short runtime strings: keep the English text in the code and pick a translation from
    // a small table keyed by that English text. A translation from the mod's Localization
    // folder (ExtLoc) is preferred over this table.
    //
    // Each entry: { English, ru, de, fr, es, pt, pl, tr, ja, zh, ko }. A missing responding string is treated as English.
    internal static class FwText
    {
        /// <summary>
        /// Language code prefixes, in the same order as the translation arrays in Table: Langs[i]
        /// picks t[i] in every lookup. Inserting or reordering a code here shifts which translation
        /// is shown unless every array changes with it. English has no slot, so a language matching
        /// none of these prefixes gets the English key back. Matching is by prefix on a lowercased
        /// code, so region variants such as "pt-br" or "zh_cn" land on "pt" and "zh".
        /// </summary>
        private static readonly string[] Langs = { "ru", "de", "fr", "es", "pt", "pl", "tr", "ja", "zh", "ko" };

        /// <summary>
        /// Cache for Index. -2 means not yet worked out, -1 means English or unknown, and 0 to 9 is
        /// a position in Langs. Nothing in this class resets it to -2, so after the first L call
        /// the table language stays fixed. A later change to the Language setting or the game's
        /// language does not move it, though ExtLoc lookups in L still follow the new language.
        /// </summary>
        private static int _idx = -2;

        // The game's language from GK2.Framework.FrameworkLocalization.CurrentLanguage.
        // NoInlining keeps the framework call in its own method, so the caller's try/catch
        // can catch a failure to reach it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FrameworkLanguage()
        {
            // A null result is allowed here: FileLang turns it into "en". An exception thrown here
            // also goes to FileLang, which discards it.
            return FrameworkLocalization.CurrentLanguage;
        }

        // The language the Localization folder's json files are keyed by. The Language config
        // entry wins when filled in; otherwise follow the game's language.
        private static string FileLang()
        {
            // The Override is trimmed, so an entry of only spaces counts as empty and falls
            // through to the game's language. A null Override is treated the same way. Case is
            // left alone, so ExtLoc receives the code as typed: " PT-BR " becomes "PT-BR".
            string o = (ExtLoc.Override ?? "").Trim();
            // A non-blank Override wins outright, even when it names a language Table has no slot
            // for, such as "it". In that case L can get text only from ExtLoc and otherwise
            // returns English.
            if (o.Length > 0) return o;
            string lang = null;
            // Any exception from reaching the framework is swallowed and leaves lang null. A
            // missing or failing framework therefore degrades to English instead of breaking every
            // text lookup.
            try { lang = FrameworkLanguage(); } catch { }
            // FileLang never returns null, but it can return an empty string when the framework
            // reports one. An empty string matches no Langs prefix, so the table side treats it as
            // English.
            return lang ?? "en";
        }

        // Index into Langs, or -1 for English / anything unknown.
        private static int Index
        {
            get
            {
                // Fast path for every call after the first. Each path below stores either -1 or a
                // Langs position, never -2, so the detection and the loop run only once.
                if (_idx != -2) return _idx;
                // Detection goes through FileLang, so the cached position reflects the Language
                // config entry if one was set at the moment of the first lookup.
                string lang = FileLang();
                // Lowercase before matching so codes such as "RU" or "De-DE" still hit the
                // lowercase prefixes. For example, "De-DE" becomes "de-de", which starts with "de"
                // and gives index 1 (German).
                lang = (lang ?? "en").ToLowerInvariant();
                // Store -1 before scanning, so a code matching no prefix, such as "en" or "it", is
                // cached as English and not detected again on later calls.
                _idx = -1;
                // The first match wins, scanning in Langs order. For example, "zh_cn" fails "ru"
                // through "ja", matches "zh" at index 8, and its translations come from t[8].
                for (int i = 0; i < Langs.Length; i++)
                    if (lang.StartsWith(Langs[i])) { _idx = i; break; }
                return _idx;
            }
        }

        /// <summary>
        /// Keyed by the exact English text callers pass to L and At. The default string comparer is
        /// case-sensitive and ordinal, so a key differing from the caller's text in case, spacing
        /// or punctuation is not found, and the caller gets its English back. The arrays hold no
        /// English slot and are read at the Langs position. A duplicate key in this initializer
        /// would throw while the class initializes, making every member of FwText unusable.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "Unlock protected layouts", new[] { "Снять защиту с разметок", "Geschützte Layouts freigeben", "Débloquer les plans protégés", "Desbloquear diseños protegidos", "Desbloquear layouts protegidos", "Odblokuj chronione układy", "Korumalı düzenlerin kilidini açın", "保護された区画を解除", "解锁受保护的布局", "보호된 구획 잠금 해제" } },
            { "Some graveyard layouts are protected by the game and can't be removed. With this on, a protected layout can be removed or moved once it's empty. Off by default: why the game protects them is unknown, so make a save first.", new[] { "Некоторые разметки кладбища защищены игрой, и их нельзя убрать. Если включить, защищённую разметку можно убрать или перенести, когда она пуста. По умолчанию выключено: зачем игра их защищает, неизвестно, так что сначала сохранитесь.", "Einige Friedhofs-Layouts sind vom Spiel geschützt und lassen sich nicht entfernen. Ist dies an, lässt sich ein geschütztes Layout entfernen oder versetzen, sobald es leer ist. Standardmäßig aus: Warum das Spiel sie schützt, ist unbekannt - vorher speichern.", "Certains plans du cimetière sont protégés par le jeu et ne peuvent pas être retirés. Avec cette option, un plan protégé peut être retiré ou déplacé une fois vide. Désactivé par défaut : on ignore pourquoi le jeu les protège, faites d'abord une sauvegarde.", "Algunos diseños del cementerio están protegidos por el juego y no se pueden quitar. Con esto activado, un diseño protegido se puede quitar o mover cuando está vacío. Desactivado por defecto: no se sabe por qué el juego los protege, así que guarda antes.", "Alguns layouts do cemitério são protegidos pelo jogo e não podem ser removidos. Com isto ligado, um layout protegido pode ser removido ou movido quando estiver vazio. Desligado por padrão: não se sabe por que o jogo os protege, então salve antes.", "Niektóre układy cmentarza są chronione przez grę i nie da się ich usunąć. Po włączeniu chroniony układ można usunąć lub przenieść, gdy jest pusty. Domyślnie wyłączone: nie wiadomo, czemu gra je chroni, więc najpierw zrób zapis.", "Bazı mezarlık düzenleri oyun tarafından korunur ve kaldırılamaz. Bu açıkken korumalı bir düzen boşaldığında kaldırılabilir veya taşınabilir. Varsayılan olarak kapalı: oyunun neden koruduğu bilinmiyor, önce kayıt alın.", "墓場の区画の一部はゲームに保護されていて撤去できません。オンにすると、保護された区画も空なら撤去・移動できます。既定ではオフ：保護の理由は不明なので、先にセーブしてください。", "墓地的部分布局受游戏保护，无法拆除。开启后，受保护的布局在清空后可以拆除或移动。默认关闭：游戏为何保护它们尚不清楚，请先存档。", "묘지 구획 중 일부는 게임이 보호하고 있어 철거할 수 없습니다. 켜면 보호된 구획도 비어 있을 때 철거하거나 옮길 수 있습니다. 기본값은 꺼짐: 게임이 왜 보호하는지 알 수 없으니 먼저 저장하세요." } },
            { "Upgrade arrow", new[] { "Стрелка улучшения", "Verbessern-Pfeil", "Flèche d'amélioration", "Flecha de mejora", "Seta de melhoria", "Strzałka ulepszenia", "Geliştirme oku", "アップグレードの矢印", "升级箭头", "업그레이드 화살표" } },
            { "Show the Upgrade arrow in a station's window (next to its close button) when the station has a better tier. Off hides the arrow; the gamepad key still upgrades, and building the better tier on the old one by hand still works.", new[] { "Показывать стрелку «Улучшить» в окне станции (рядом с кнопкой закрытия), если у станции есть следующий уровень. Если выключить, стрелки не будет; кнопка геймпада по-прежнему улучшает, и поставить улучшенную постройку на старую вручную тоже можно.", "Zeigt den Verbessern-Pfeil im Fenster einer Station (neben dem Schließen-Knopf), wenn es eine bessere Stufe gibt. Aus blendet den Pfeil aus; die Gamepad-Taste verbessert weiterhin, und die bessere Stufe von Hand auf die alte zu bauen geht weiterhin.", "Affiche la flèche Améliorer dans la fenêtre d'un poste (à côté du bouton de fermeture) quand il existe un niveau supérieur. Désactivée, la flèche disparaît ; la touche de la manette améliore toujours, et construire le niveau supérieur à la main sur l'ancien marche toujours.", "Muestra la flecha Mejorar en la ventana de una estación (junto al botón de cerrar) cuando tiene un nivel mejor. Desactivada, la flecha no aparece; la tecla del mando sigue mejorando y construir el nivel mejor a mano sobre el antiguo sigue funcionando.", "Mostra a seta Melhorar na janela de uma estação (ao lado do botão de fechar) quando ela tem um nível melhor. Desligada, a seta some; o botão do controle continua melhorando, e construir o nível melhor à mão sobre o antigo continua funcionando.", "Pokazuje strzałkę Ulepsz w oknie stanowiska (obok przycisku zamknięcia), gdy ma ono wyższy poziom. Wyłączona – strzałki nie ma; przycisk pada nadal ulepsza, a postawienie lepszego poziomu ręcznie na starym nadal działa.", "Bir istasyonun daha iyi bir seviyesi varsa penceresinde (kapat düğmesinin yanında) Geliştir okunu gösterir. Kapalıyken ok görünmez; oyun kolu tuşu yine geliştirir ve daha iyi seviyeyi elle eskisinin üzerine kurmak yine çalışır.", "設備に上位の段階があるとき、そのウィンドウ（閉じるボタンの横）にアップグレードの矢印を表示します。オフにすると矢印は消えますが、ゲームパッドのキーでのアップグレードや、上位の建物を手で古い建物の上に建てることは引き続きできます。", "当工作台有更高等级时，在其窗口中（关闭按钮旁）显示“升级”箭头。关闭后箭头不显示；手柄按键仍可升级，手动把更高等级建在旧建筑上也照常可用。", "작업대에 더 높은 단계가 있으면 그 창(닫기 버튼 옆)에 업그레이드 화살표를 표시합니다. 끄면 화살표가 사라지지만, 게임패드 키로 업그레이드하거나 더 높은 단계를 옛 건물 위에 직접 짓는 것은 그대로 됩니다." } },
            { "Upgrade a station", new[] { "Улучшить станцию", "Station verbessern", "Améliorer un poste", "Mejorar una estación", "Melhorar uma estação", "Ulepsz stanowisko", "İstasyonu geliştirin", "設備をアップグレード", "升级工作台", "작업대 업그레이드" } },
            { "Gamepad action that presses the Upgrade arrow in a station's window. CharacterWindow is the game's Create / View button, which it doesn't use in these windows; None leaves upgrading to the mouse. Other action names: see Settings.txt.", new[] { "Действие геймпада, которое нажимает стрелку «Улучшить» в окне станции. CharacterWindow — кнопка Create / View, которую игра в этих окнах не использует; None оставляет улучшение мыши. Другие названия действий: см. Settings.txt.", "Gamepad-Aktion, die den Verbessern-Pfeil im Fenster einer Station drückt. CharacterWindow ist die Create-/View-Taste des Spiels, die es in diesen Fenstern nicht nutzt; None überlässt das Verbessern der Maus. Weitere Aktionsnamen: siehe Settings.txt.", "Action de la manette qui appuie sur la flèche Améliorer dans la fenêtre d'un poste. CharacterWindow est le bouton Create / View du jeu, qu'il n'utilise pas dans ces fenêtres ; None laisse l'amélioration à la souris. Autres noms d'actions : voir Settings.txt.", "Acción del mando que pulsa la flecha Mejorar en la ventana de una estación. CharacterWindow es el botón Create / View del juego, que no usa en estas ventanas; None deja la mejora al ratón. Otros nombres de acción: ver Settings.txt.", "Ação do controle que aperta a seta Melhorar na janela de uma estação. CharacterWindow é o botão Create / View do jogo, que ele não usa nessas janelas; None deixa a melhoria para o mouse. Outros nomes de ação: veja Settings.txt.", "Akcja pada, która naciska strzałkę Ulepsz w oknie stanowiska. CharacterWindow to przycisk Create / View gry, którego w tych oknach nie używa; None zostawia ulepszanie myszy. Inne nazwy akcji: zobacz Settings.txt.", "Bir istasyonun penceresindeki Geliştir okuna basan oyun kolu eylemi. CharacterWindow, oyunun bu pencerelerde kullanmadığı Create / View düğmesidir; None geliştirmeyi fareye bırakır. Diğer eylem adları: Settings.txt dosyasına bakın.", "設備のウィンドウでアップグレードの矢印を押すゲームパッド操作。CharacterWindowはゲームがこれらのウィンドウで使わないCreate / Viewボタンです。Noneならアップグレードはマウスのみ。ほかの操作名はSettings.txtを参照。", "在工作台窗口中按下“升级”箭头的手柄操作。CharacterWindow 是游戏在这些窗口中不使用的 Create / View 键；None 则只用鼠标升级。其他操作名称见 Settings.txt。", "작업대 창에서 업그레이드 화살표를 누르는 게임패드 동작. CharacterWindow는 게임이 이 창들에서 사용하지 않는 Create / View 버튼이며, None이면 마우스로만 업그레이드합니다. 다른 동작 이름은 Settings.txt를 참고하세요." } },
            { "Upgrade in place", new[] { "Улучшение на месте", "Vor Ort verbessern", "Améliorer sur place", "Mejorar en el sitio", "Melhorar no lugar", "Ulepszanie na miejscu", "Yerinde geliştirin", "その場でアップグレード", "原地升级", "제자리 업그레이드" } },
            { "Place a better building of the same kind (chest II, furnace II, a bench, a church shrine...) right on the old one. The old one hides under the construction site; when the site is finished it becomes the new one, keeping what it held and its crafts, and its usual demolition refund drops. Tear the site down and the old one is back.", new[] { "Ставьте улучшенную постройку того же вида (сундук II, плавильную печь II, скамью, алтарь...) прямо на старую. Старая прячется под стройплощадкой; когда площадка достроена, старая становится новой — со всем содержимым и крафтами, а обычный возврат за снос выпадает рядом. Снесёте площадку — старая вернётся.", "Setze ein besseres Gebäude derselben Art (Kiste II, Schmelzofen II, eine Bank, einen Kirchenschrein...) direkt auf das alte. Das alte verschwindet unter der Baustelle; ist sie fertig, wird es zum neuen, behält Inhalt und Herstellungen, und die übliche Abrissrückgabe fällt heraus. Reißt du die Baustelle ab, ist das alte wieder da.", "Placez un bâtiment meilleur du même type (coffre II, fourneau II, un banc, un autel...) directement sur l'ancien. L'ancien se cache sous le chantier ; une fois le chantier terminé, il devient le nouveau, avec son contenu et ses fabrications, et le remboursement habituel de démolition tombe à côté. Démolissez le chantier et l'ancien revient.", "Coloca un edificio mejor del mismo tipo (cofre II, fragua II, un banco, un santuario de la iglesia...) justo encima del antiguo. El antiguo se oculta bajo la obra; cuando la obra termina, se convierte en el nuevo, con su contenido y sus fabricaciones, y cae el reembolso habitual por demolerlo. Si derribas la obra, el antiguo vuelve.", "Coloque uma construção melhor do mesmo tipo (baú II, fornalha II, um banco, um santuário da igreja...) em cima da antiga. A antiga fica escondida sob a obra; quando a obra termina, ela vira a nova, mantendo o conteúdo e as fabricações, e o reembolso normal da demolição cai ao lado. Derrube a obra e a antiga volta.", "Postaw lepszy budynek tego samego rodzaju (skrzynię II, piec II, ławkę, kościelną kaplicę...) prosto na starym. Stary chowa się pod placem budowy; gdy budowa się skończy, staje się nowym, z zawartością i produkcją, a zwykły zwrot za rozbiórkę wypada obok. Zburz plac budowy, a stary wróci.", "Aynı türden daha iyi bir yapıyı (sandık II, fırın II, bir bank, bir sunak...) doğrudan eskisinin üzerine koyun. Eskisi inşaat alanının altına gizlenir; inşaat bitince yenisine dönüşür, içindekiler ve üretimleri kalır, olağan yıkım iadesi yanına düşer. İnşaat alanını yıkarsanız eskisi geri gelir.", "同じ種類のより良い建物（宝箱II、炉II、ベンチ、祭壇など）を古い建物の上に直接置けます。古い建物は建設現場の下に隠れ、完成すると中身と製作ごと新しい建物になり、通常の解体の払い戻しが落ちます。建設現場を壊すと古い建物が戻ります。", "把同类更好的建筑（箱子II、熔炉II、长椅、教堂神殿……）直接放在旧建筑上。旧建筑会藏在工地下面；工地完工后它变成新建筑，保留内容物和制作，并掉落通常的拆除返还。拆掉工地，旧建筑就会回来。", "같은 종류의 더 좋은 건물(상자 II, 용광로 II, 벤치, 교회 성지...)을 옛 건물 바로 위에 놓을 수 있습니다. 옛 건물은 공사장 아래에 숨고, 공사가 끝나면 내용물과 제작을 그대로 가진 채 새 건물이 되며, 평소의 철거 환급이 떨어집니다. 공사장을 부수면 옛 건물이 돌아옵니다." } },
            { "Keep moving", new[] { "Продолжать перенос", "Weiter versetzen", "Continuer à déplacer", "Seguir moviendo", "Continuar movendo", "Przenoś dalej", "Taşımaya devam edin", "続けて移動", "继续移动", "계속 옮기기" } },
            { "After a building is moved, stay in move mode to pick up the next one. Esc or a right click leaves it as usual.", new[] { "После переноса постройки остаётесь в режиме переноса и можете сразу взять следующую. Esc или правый клик выходят из него как обычно.", "Nach dem Versetzen eines Gebäudes bleibst du im Versetzmodus und kannst gleich das nächste aufnehmen. Esc oder Rechtsklick beendet ihn wie gewohnt.", "Après avoir déplacé un bâtiment, vous restez en mode déplacement pour prendre le suivant. Échap ou un clic droit en sort comme d'habitude.", "Tras mover un edificio, sigues en el modo mover para coger el siguiente. Esc o el clic derecho salen como siempre.", "Depois de mover uma construção, você continua no modo mover para pegar a próxima. Esc ou o clique direito saem como de costume.", "Po przeniesieniu budynku zostajesz w trybie przenoszenia i możesz od razu wziąć następny. Esc lub prawy klik wychodzą z niego jak zwykle.", "Bir yapıyı taşıdıktan sonra taşıma modunda kalırsınız ve bir sonrakini hemen alabilirsiniz. Esc veya sağ tık her zamanki gibi çıkar.", "建物を移動したあとも移動モードのままになり、すぐ次の建物を持ち上げられる。Escか右クリックでいつも通り終了。", "移动一座建筑后仍停留在移动模式，可以直接拿起下一座。Esc 或右键照常退出。", "건물을 옮긴 뒤에도 옮기기 모드에 남아 바로 다음 건물을 집을 수 있다. Esc나 오른쪽 클릭으로 평소처럼 나간다." } },
            { "Bring the scarecrows back (one-shot)", new[] { "Вернуть пугала (разово)", "Vogelscheuchen zurückholen (einmalig)", "Remettre les épouvantails (une fois)", "Devolver los espantapájaros (una vez)", "Trazer os espantalhos de volta (uma vez)", "Przywróć strachy na wróble (jednorazowo)", "Korkulukları geri getirin (tek seferlik)", "かかしを元に戻す（1回限り）", "恢复稻草人（一次性）", "허수아비 되돌리기(1회)" } },
            { "Turn on to put every garden scarecrow you removed or moved back where the game had it. It turns itself off again.", new[] { "Включите, чтобы вернуть все убранные или перемещённые пугала в саду туда, где их поставила игра. Потом настройка сама выключится.", "Einschalten, um jede entfernte oder versetzte Vogelscheuche im Garten dorthin zurückzustellen, wo das Spiel sie hatte. Danach schaltet es sich wieder aus.", "Activez pour remettre chaque épouvantail retiré ou déplacé du jardin là où le jeu l'avait placé. L'option se désactive ensuite.", "Actívalo para devolver cada espantapájaros del jardín que quitaste o moviste a donde lo tenía el juego. Luego se desactiva solo.", "Ative para devolver cada espantalho do jardim que você removeu ou moveu para onde o jogo o tinha. Depois se desliga sozinho.", "Włącz, aby każdy usunięty lub przestawiony strach na wróble w ogrodzie wrócił tam, gdzie postawiła go gra. Potem opcja sama się wyłączy.", "Kaldırdığınız ya da taşıdığınız her bahçe korkuluğunu oyunun koyduğu yere geri koymak için açın. Sonra kendiliğinden kapanır.", "オンにすると、撤去・移動した庭のかかしをすべてゲームの元の場所に戻す。その後は自動でオフになる。", "开启后，所有被你移除或移动的花园稻草人都会回到游戏原来的位置。之后会自动关闭。", "켜면 치우거나 옮긴 정원 허수아비를 모두 게임이 두었던 자리로 되돌린다. 그 뒤 저절로 꺼진다." } },
            { "Destroy rusty tools", new[] { "Уничтожать ржавые инструменты", "Rostige Werkzeuge zerstören", "Détruire les outils rouillés", "Destruir herramientas oxidadas", "Destruir ferramentas enferrujadas", "Niszcz zardzewiałe narzędzia", "Paslı aletleri yok edin", "サビた道具を壊す", "摧毁生锈的工具", "녹슨 도구 파괴" } },
            { "The game won't let you destroy the rusty starting tools. With this on, the inventory's Destroy works on a rusty axe, pickaxe, hammer, shovel, sword or armor once you carry a better one of the same kind.", new[] { "Игра не даёт уничтожить ржавые стартовые инструменты. Если включить, «Уничтожить» в инвентаре работает для ржавых топора, кирки, молотка, лопаты, меча и брони, когда у вас с собой есть такой же инструмент получше.", "Das Spiel lässt die rostigen Startwerkzeuge nicht zerstören. Ist dies an, funktioniert Zerstören im Inventar für rostige Axt, Spitzhacke, Hammer, Schaufel, Schwert und Rüstung, sobald du ein besseres Stück derselben Art dabeihast.", "Le jeu ne permet pas de détruire les outils rouillés du départ. Avec cette option, Détruire dans l'inventaire fonctionne sur la hache, la pioche, le marteau, la pelle, l'épée ou l'armure rouillés dès que vous portez un meilleur du même type.", "El juego no deja destruir las herramientas oxidadas del principio. Con esto activado, Destruir en el inventario funciona con el hacha, pico, martillo, pala, espada o armadura oxidados en cuanto llevas uno mejor del mismo tipo.", "O jogo não deixa destruir as ferramentas enferrujadas iniciais. Com isto ligado, Destruir no inventário funciona com machado, picareta, martelo, pá, espada ou armadura enferrujados assim que você carrega um melhor do mesmo tipo.", "Gra nie pozwala zniszczyć zardzewiałych narzędzi startowych. Po włączeniu Zniszcz w wyposażeniu działa na zardzewiałą siekierę, kilof, młotek, łopatę, miecz lub pancerz, gdy masz przy sobie lepszy przedmiot tego samego rodzaju.", "Oyun paslı başlangıç aletlerini yok etmenize izin vermez. Bu açıkken, aynı türden daha iyisini taşıdığınızda envanterdeki Yok Et paslı balta, kazma, çekiç, kürek, kılıç veya zırh için çalışır.", "ゲームでは最初のサビた道具を壊せません。オンにすると、同じ種類のより良い道具を持っていれば、サビた斧・つるはし・ハンマー・ショベル・剣・よろいを所持品の「壊す」で捨てられます。", "游戏不允许摧毁初始的生锈工具。开启后，只要身上带着同类更好的工具，就能在物品栏里用“摧毁”处理生锈的斧头、十字镐、锤子、铲子、剑或护甲。", "게임은 처음의 녹슨 도구를 파괴할 수 없게 합니다. 켜면 같은 종류의 더 좋은 도구를 가지고 있을 때 인벤토리의 파괴로 녹슨 도끼, 곡괭이, 망치, 삽, 검, 갑옷을 없앨 수 있습니다." } },
            { "Give back the rusty tools (one-shot)", new[] { "Вернуть ржавые инструменты (разово)", "Rostige Werkzeuge zurückgeben (einmalig)", "Rendre les outils rouillés (une fois)", "Devolver las herramientas oxidadas (una vez)", "Devolver as ferramentas enferrujadas (uma vez)", "Oddaj zardzewiałe narzędzia (jednorazowo)", "Paslı aletleri geri verin (tek seferlik)", "サビた道具を返す（1回限り）", "归还生锈的工具（一次性）", "녹슨 도구 돌려받기(1회)" } },
            { "Turn on to get back the rusty starting tools you destroyed (to research them, say). Each one that is nowhere in the save goes into your bag, one of each, if there's room. It turns itself off again.", new[] { "Включите, чтобы вернуть уничтоженные ржавые стартовые инструменты (например, чтобы их исследовать). Каждый, которого нет нигде в сохранении, попадёт в сумку, по одному, если есть место. Потом настройка сама выключится.", "Einschalten, um zerstörte rostige Startwerkzeuge zurückzubekommen (etwa um sie zu erforschen). Jedes, das nirgends im Spielstand ist, kommt in die Tasche, je eins, wenn Platz ist. Danach schaltet es sich wieder aus.", "Activez pour récupérer les outils rouillés du départ que vous avez détruits (pour les étudier, par exemple). Chacun qui n'est nulle part dans la sauvegarde va dans le sac, un de chaque, s'il y a de la place. L'option se désactive ensuite.", "Actívalo para recuperar las herramientas oxidadas del principio que destruiste (para investigarlas, por ejemplo). Cada una que no esté en ninguna parte de la partida va a la bolsa, una de cada, si hay sitio. Luego se desactiva solo.", "Ative para recuperar as ferramentas enferrujadas iniciais que você destruiu (para pesquisá-las, por exemplo). Cada uma que não esteja em nenhum lugar do save vai para a bolsa, uma de cada, se houver espaço. Depois se desliga sozinho.", "Włącz, aby odzyskać zniszczone zardzewiałe narzędzia startowe (np. żeby je zbadać). Każde, którego nie ma nigdzie w zapisie, trafi do torby, po jednym, jeśli jest miejsce. Potem opcja sama się wyłączy.", "Yok ettiğiniz paslı başlangıç aletlerini geri almak için açın (örneğin araştırmak için). Kayıtta hiçbir yerde olmayan her biri, yer varsa birer tane çantanıza gelir. Sonra kendiliğinden kapanır.", "オンにすると、壊した最初のサビた道具を取り戻せる（研究したいときなど）。セーブのどこにもないものが、空きがあれば1つずつ袋に入る。その後は自動でオフになる。", "开启后可以取回你摧毁的初始生锈工具（比如用来研究）。存档里哪里都没有的每一件，只要有空位，就各放一件到包里。之后会自动关闭。", "켜면 파괴한 처음의 녹슨 도구를 되찾는다(연구하려고 할 때 등). 세이브 어디에도 없는 것이 자리가 있으면 하나씩 가방에 들어온다. 그 뒤 저절로 꺼진다." } },
            { "Carry the contents", new[] { "Переносить содержимое", "Inhalt mitnehmen", "Transporter le contenu", "Llevar el contenido", "Levar o conteúdo", "Przenoś zawartość", "İçeriği taşıyın", "中身ごと運ぶ", "连同内容一起搬", "내용물 함께 옮기기" } },
            { "Chests, racks and shelves keep what they hold when moved, instead of dropping it on the ground.", new[] { "Сундуки, стойки и полки при переносе сохраняют содержимое, а не вываливают его на землю.", "Kisten, Gestelle und Regale behalten beim Versetzen ihren Inhalt, statt ihn auf den Boden fallen zu lassen.", "Les coffres, râteliers et étagères gardent leur contenu une fois déplacés, au lieu de le laisser tomber au sol.", "Los cofres, soportes y estantes conservan su contenido al moverlos, en vez de soltarlo en el suelo.", "Baús, suportes e prateleiras mantêm o conteúdo ao serem movidos, em vez de derrubá-lo no chão.", "Skrzynie, stojaki i półki po przeniesieniu zachowują zawartość, zamiast wysypać ją na ziemię.", "Sandıklar, raflar ve askılar taşındığında içindekileri yere dökmek yerine korur.", "宝箱・ラック・棚を移動しても、中身を地面に落とさずそのまま保ちます。", "移动箱子、架子和货架时保留里面的东西，而不是掉在地上。", "상자, 거치대, 선반을 옮겨도 내용물을 바닥에 쏟지 않고 그대로 유지합니다." } },
            { "Put the zombie down", new[] { "Ставить зомби на землю", "Zombie absetzen", "Poser le zombie", "Dejar al zombi en el suelo", "Pôr o zumbi no chão", "Postaw zombie na ziemi", "Zombiyi yere bırakın", "ゾンビを降ろす", "放下僵尸", "좀비 내려놓기" } },
            { "A zombie working in a moved building is put down where the building stood.", new[] { "Зомби, работавший в перенесённой постройке, остаётся стоять там, где она была.", "Ein Zombie, der im versetzten Gebäude arbeitete, wird dort abgesetzt, wo das Gebäude stand.", "Un zombie qui travaillait dans le bâtiment déplacé est posé là où se trouvait le bâtiment.", "Un zombi que trabajaba en el edificio movido se queda donde estaba el edificio.", "Um zumbi que trabalhava na construção movida fica onde ela estava.", "Zombie pracujący w przeniesionym budynku zostaje postawiony tam, gdzie budynek stał.", "Taşınan binada çalışan zombi, binanın durduğu yere bırakılır.", "移動した建物で働いていたゾンビは、建物のあった場所に降ろされます。", "在被移动建筑里工作的僵尸会被放在建筑原来的位置。", "옮긴 건물에서 일하던 좀비는 건물이 있던 자리에 내려놓습니다." } },
            { "Move key", new[] { "Клавиша переноса", "Versetzen-Taste", "Touche de déplacement", "Tecla para mover", "Tecla para mover", "Klawisz przenoszenia", "Taşıma tuşu", "移動キー", "移动键", "이동 키" } },
            { "Hold this key in the game's remove mode and click a building to move it instead of demolishing it.", new[] { "Зажмите её в режиме сноса и щёлкните постройку, чтобы перенести её, а не снести.", "Halte sie im Abrissmodus gedrückt und klicke auf ein Gebäude, um es zu versetzen statt abzureißen.", "Maintenez-la en mode démolition et cliquez sur un bâtiment pour le déplacer au lieu de le démolir.", "Mantenla pulsada en el modo de demolición y haz clic en un edificio para moverlo en vez de derribarlo.", "Segure-a no modo de demolição e clique numa construção para movê-la em vez de demoli-la.", "Przytrzymaj go w trybie rozbiórki i kliknij budynek, by go przenieść zamiast rozebrać.", "Yıkım modunda bunu basılı tutup bir binaya tıklarsanız bina yıkılmak yerine taşınır.", "撤去モードでこのキーを押しながら建物をクリックすると、壊さずに移動できます。", "在拆除模式下按住此键并点击建筑，即可移动而不是拆除。", "철거 모드에서 이 키를 누른 채 건물을 클릭하면 철거하지 않고 옮깁니다." } },
            { "Moves buildings with a Move button in the build menu, upgrades a building in place, and copies and pastes parts of the underground factory as blueprints.", new[] { "Переносит постройки кнопкой «Перенести» в меню строительства, улучшает постройку на месте и копирует и вставляет части подземной фабрики как чертежи.", "Versetzt Gebäude mit einer Versetzen-Schaltfläche im Baumenü, verbessert ein Gebäude vor Ort und kopiert und fügt Teile der unterirdischen Fabrik als Blaupausen ein.", "Déplace les bâtiments avec un bouton Déplacer dans le menu de construction, améliore un bâtiment sur place et copie et colle des parties de l'usine souterraine sous forme de schémas.", "Mueve edificios con un botón Mover en el menú de construcción, mejora un edificio en el sitio y copia y pega partes de la fábrica subterránea como planos.", "Move construções com um botão Mover no menu de construção, melhora uma construção no lugar e copia e cola partes da fábrica subterrânea como plantas.", "Przenosi budynki przyciskiem Przenieś w menu budowy, ulepsza budynek na miejscu oraz kopiuje i wkleja części podziemnej fabryki jako projekty.", "İnşa menüsündeki Taşı düğmesiyle binaları taşır, bir binayı yerinde geliştirir ve yeraltı fabrikasının parçalarını taslak olarak kopyalayıp yapıştırır.", "建築メニューの「移動」ボタンで建物を移動し、建物をその場でアップグレードし、地下工場の一部を設計図としてコピー・貼り付けできます。", "通过建造菜单中的“移动”按钮移动建筑，原地升级建筑，并把地下工厂的部分内容作为施工图复制和粘贴。", "건설 메뉴의 이동 버튼으로 건물을 옮기고, 건물을 제자리에서 업그레이드하며, 지하 공장의 일부를 설계도로 복사하고 붙여넣을 수 있습니다." } },
            { "Blueprint buttons", new[] { "Кнопки чертежей", "Blaupausen-Schaltflächen", "Boutons de schémas", "Botones de planos", "Botões de plantas", "Przyciski projektów", "Taslak düğmeleri", "設計図ボタン", "施工图按钮", "설계도 버튼" } },
            { "Show \"Copy area\" and \"Paste blueprint\" in the underground factory's build window. Off hides the two buttons; Esc or a right click always leaves copy and paste.", new[] { "Показывать «Копировать область» и «Вставить чертёж» в окне строительства подземной фабрики. Если выключить, обе кнопки скрыты; Esc или правый клик всегда выходят из копирования и вставки.", "Zeigt „Bereich kopieren“ und „Blaupause einfügen“ im Baufenster der unterirdischen Fabrik. Aus blendet die beiden Schaltflächen aus; Esc oder Rechtsklick beendet Kopieren und Einfügen immer.", "Affiche « Copier une zone » et « Coller le schéma » dans la fenêtre de construction de l'usine souterraine. Désactivé, les deux boutons disparaissent ; Échap ou un clic droit quitte toujours la copie et le collage.", "Muestra «Copiar zona» y «Pegar plano» en la ventana de construcción de la fábrica subterránea. Desactivado, oculta los dos botones; Esc o clic derecho siempre salen de copiar y pegar.", "Mostra «Copiar área» e «Colar planta» na janela de construção da fábrica subterrânea. Desligado, esconde os dois botões; Esc ou o clique direito sempre saem de copiar e colar.", "Pokazuje „Kopiuj obszar” i „Wklej projekt” w oknie budowy podziemnej fabryki. Wyłączone ukrywa oba przyciski; Esc lub prawy klik zawsze wychodzą z kopiowania i wklejania.", "Yeraltı fabrikasının inşa penceresinde \"Alanı kopyala\" ve \"Taslağı yapıştır\" düğmelerini gösterir. Kapalıyken iki düğme gizlenir; Esc veya sağ tık kopyalama ve yapıştırmadan her zaman çıkar.", "地下工場の建築ウィンドウに「範囲をコピー」と「設計図を貼り付け」を表示します。オフにすると2つのボタンが隠れます。Escか右クリックでコピー・貼り付けはいつでも終了できます。", "在地下工厂的建造窗口中显示“复制区域”和“粘贴施工图”。关闭后隐藏这两个按钮；Esc 或右键始终可以退出复制和粘贴。", "지하 공장의 건설 창에 '구역 복사'와 '설계도 붙여넣기'를 표시합니다. 끄면 두 버튼이 숨겨지며, Esc나 오른쪽 클릭으로 언제든 복사와 붙여넣기를 나갈 수 있습니다." } },
            { "Language", new[] { "Язык", "Sprache", "Langue", "Idioma", "Idioma", "Język", "Dil", "言語", "语言", "언어" } },
            { "Language of this mod's texts: a code such as en, ru, pt-br, zh_cn, or your own with a file in the mod's Localization folder. Empty follows the game.", new[] { "Язык текстов этого мода: код вроде en, ru, pt-br, zh_cn или свой, если в папке Localization мода есть файл. Пусто — язык игры.", "Sprache der Texte dieses Mods: ein Code wie en, ru, pt-br, zh_cn oder ein eigener, wenn der Ordner Localization des Mods eine Datei dafür hat. Leer folgt dem Spiel.", "Langue des textes de ce mod : un code comme en, ru, pt-br, zh_cn, ou le vôtre si le dossier Localization du mod contient un fichier. Vide : la langue du jeu.", "Idioma de los textos de este mod: un código como en, ru, pt-br, zh_cn, o el tuyo si la carpeta Localization del mod tiene un archivo. Vacío sigue al juego.", "Idioma dos textos deste mod: um código como en, ru, pt-br, zh_cn, ou o seu, se a pasta Localization do mod tiver um arquivo. Vazio segue o jogo.", "Język tekstów tego moda: kod jak en, ru, pt-br, zh_cn albo własny, jeśli folder Localization moda ma plik. Puste – język gry.", "Bu modun metinlerinin dili: en, ru, pt-br, zh_cn gibi bir kod ya da modun Localization klasöründe dosyası olan kendi kodunuz. Boşsa oyunun dilini izler.", "このModの文章の言語。en、ru、pt-br、zh_cn などのコード、またはModのLocalizationフォルダにファイルがある独自のコード。空ならゲームの言語に従います。", "本模组文字的语言：如 en、ru、pt-br、zh_cn 的代码，或模组 Localization 文件夹中有对应文件的自定义代码。留空则跟随游戏。", "이 모드 문구의 언어: en, ru, pt-br, zh_cn 같은 코드, 또는 모드의 Localization 폴더에 파일이 있는 자신의 코드. 비워 두면 게임을 따릅니다." } },
        };

        /// <summary>
        /// Returns the English text translated into the current language. The order is: ExtLoc for
        /// the language FileLang reports now, then Table at the cached Index, then the English
        /// itself. For example, with the game in Russian and no ExtLoc match, L("Move key") gives
        /// "Клавиша переноса", L("Not in table") gives "Not in table", and L(null) gives null.
        /// </summary>
        public static string L(string en)
        {
            string e;
            // A null input skips ExtLoc entirely. FileLang is evaluated on every call here, unlike
            // Index, so a changed Override reaches ExtLoc at once. When TryGet returns true, its
            // out value is returned as given.
            if (en != null && ExtLoc.TryGet(FileLang(), en, out e)) return e;
            string[] t;
            // Reading Index may trigger the one-time language detection, which calls FileLang
            // again.
            int i = Index;
            // Any of these cases returns the English text: an English or unknown language (i is
            // -1), a null input, no table entry, an array too short for this language's position,
            // or a null or empty translation in that slot. Checking i >= t.Length before reading
            // t[i] keeps a short array from throwing.
            if (i < 0 || en == null || !Table.TryGetValue(en, out t)
                || i >= t.Length || string.IsNullOrEmpty(t[i])) return en;
            // Reached only for a non-empty translation. For example, index 7 with the key
            // "Language" returns "言語".
            return t[i];
        }

        // A string in a named language rather than the game's: what the in-game Language setting
        // previews while it is still unsaved.
        public static string At(string en, string lang)
        {
            string e;
            // The named language goes to ExtLoc exactly as given, without FileLang's trimming or
            // Override handling. The caller therefore controls which code is previewed, case
            // included.
            if (en != null && ExtLoc.TryGet(lang, en, out e)) return e;
            string[] t;
            // IndexOf is worked out fresh on every call and neither reads nor writes _idx.
            // Previewing a language here leaves the language that L uses unchanged.
            int i = IndexOf(lang);
            // Same fallbacks as L. For example, At("Language", "de") with no ExtLoc match returns
            // "Sprache", At("Language", "en") returns "Language", and an unknown key returns
            // itself.
            if (i < 0 || en == null || !Table.TryGetValue(en, out t)
                || i >= t.Length || string.IsNullOrEmpty(t[i])) return en;
            // For example, At("Language", "pl-PL") lowercases to "pl-pl", matches "pl" at index 5,
            // and returns "Język".
            return t[i];
        }

        /// <summary>
        /// The uncached counterpart of the matching in the Index getter, used only by At.
        /// </summary>
        private static int IndexOf(string lang)
        {
            // A null language is read as "en", which matches no prefix. Lowercasing lets
            // mixed-case codes such as "JA" reach index 7.
            lang = (lang ?? "en").ToLowerInvariant();
            // Returns at the first prefix hit, in Langs order, just as the Index loop breaks on
            // its first match. Both paths therefore agree on any given code.
            for (int i = 0; i < Langs.Length; i++) if (lang.StartsWith(Langs[i])) return i;
            // -1 makes At fall back to the English text whenever ExtLoc had no match for this
            // language.
            return -1;
        }
    }
}
