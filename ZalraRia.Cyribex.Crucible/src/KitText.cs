/*
 * Builds the localized text for the crucible_ui product as one flat key-to-text table per
 * language, then hands those tables to ProductTranslations.FromTables. Create assembles each
 * language's table from four sources in a fixed sequence. First come the positional Rows arrays,
 * matched index by index against KeyOrder. Then come the two MenuRows entries, the entries that
 * CyribexMenuTips and HudLayoutText add for that language, and finally the keyed SettingRows texts
 * when the language has them. Default holds one set built during static initialization, and Text
 * and Format forward to a caller-supplied set or to Default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// All members are static and all tables are filled by static initializers. Any exception while
/// building them, such as a Rows array shorter than KeyOrder, a language missing from MenuRows or a
/// duplicate key, surfaces as a TypeInitializationException the first time the class is touched.
/// The class then stays unusable for the rest of the process, including plain reads of the key
/// constants' neighbours such as Keys and Default.
/// </summary>
public static class KitText
{
    /// <summary>
    /// Product identifier passed to ProductTranslations.FromTables together with the tables. It
    /// names the whole set and is never itself a key in any language table, unlike every other
    /// constant in this class.
    /// </summary>
    public const string Product = "crucible_ui";
    /// <summary>
    /// The constants from here through Off are resolved by position. Create pairs each constant's
    /// index in KeyOrder with the string at the same index in a language's Rows array, so Close
    /// always takes element 0. Changing a constant's string value changes the key callers must
    /// pass, but not which text it maps to.
    /// </summary>
    public const string Close = "close";
    /// <summary>
    /// Index 1 in KeyOrder, so each language's second Rows string is its text; in English that is
    /// "Unavailable".
    /// </summary>
    public const string BlockedTopic = "blocked_topic";
    /// <summary>
    /// Index 2, the heading text; in English "Join refused".
    /// </summary>
    public const string RefusalTitle = "refusal_title";
    /// <summary>
    /// Index 3. In every language this text ends with a colon, so it reads as a lead-in to the
    /// lines that follow it. Those lines are the next four keys, whose texts name a mod and a
    /// version.
    /// </summary>
    public const string RefusalIntro = "refusal_intro";
    /// <summary>
    /// The texts for this key and the next three carry {0} and {1} placeholders, so they are meant
    /// for Format rather than Text. Every language keeps both placeholders in the same argument
    /// order, so one call shape works for all seven. For example, English "Install {0} {1}." and
    /// Korean "{0} {1}을(를) 설치하세요." both take the name first and the version second.
    /// </summary>
    public const string RefusalInstall = "refusal_install";
    /// <summary>
    /// Index 5. {0} is the thing to update and {1} is the target, as in English "Update {0} to
    /// {1}." or German "Aktualisiere {0} auf {1}.".
    /// </summary>
    public const string RefusalUpdate = "refusal_update";
    /// <summary>
    /// Index 6, the same two placeholders as RefusalInstall, followed by a request to the host.
    /// </summary>
    public const string RefusalInstallOrAsk = "refusal_install_or_ask";
    /// <summary>
    /// Index 7. {0} takes the server's value and {1} takes the local player's value, for example
    /// English "Server {0}, you: {1}".
    /// </summary>
    public const string RefusalVersions = "refusal_versions";
    /// <summary>
    /// Index 8. A plain phrase with no placeholders, so Text returns it as stored.
    /// </summary>
    public const string RefusalNotInstalled = "refusal_not_installed";
    /// <summary>
    /// Index 9, the last of the refusal texts. It has no placeholders.
    /// </summary>
    public const string RefusalFooter = "refusal_footer";
    /// <summary>
    /// Index 10; in English "Other effects".
    /// </summary>
    public const string TipOther = "tip_other";
    /// <summary>
    /// Index 11; a full sentence with no closing period in any language.
    /// </summary>
    public const string TipNothing = "tip_nothing";
    /// <summary>
    /// Index 12, the search label.
    /// </summary>
    public const string Search = "search";
    /// <summary>
    /// Index 13, the message shown when no on-screen keyboard is available.
    /// </summary>
    public const string KeyboardUnavailable = "keyboard_unavailable";
    /// <summary>
    /// Index 14. The text itself tells the player that Escape cancels and Backspace clears; the key
    /// handling that matches this lies outside this class.
    /// </summary>
    public const string KeyCapture = "key_capture";
    /// <summary>
    /// Index 15. Every language's text ends with a single ellipsis character rather than three
    /// dots.
    /// </summary>
    public const string EditText = "edit_text";
    /// <summary>
    /// Index 16. The text varies by language: Spanish and French use yes and no words here ("Sí",
    /// "Oui") instead of on and off.
    /// </summary>
    public const string On = "on";
    /// <summary>
    /// Index 17, the last KeyOrder entry. Every Rows array therefore needs at least 18 strings.
    /// </summary>
    public const string Off = "off";
    /// <summary>
    /// This key and MenuBack are not in KeyOrder, so the positional loop never reads them. Create
    /// fills them from MenuRows instead, using element 0 for Settings and element 1 for Back. Every
    /// language present in Rows must therefore also appear in MenuRows with both strings.
    /// </summary>
    public const string MenuSettings = "menu_settings";
    /// <summary>
    /// Element 1 of the language's MenuRows array; in English "Back".
    /// </summary>
    public const string MenuBack = "menu_back";

    /// <summary>
    /// The index contract for Rows: entry i here is the key for element i of every language array.
    /// To add a key, insert its text at the same index in all seven Rows arrays. Appending a key
    /// without adding strings makes Create throw IndexOutOfRangeException, and a reordered entry
    /// silently swaps texts between keys. Keys is built by concatenating this array first, so Keys
    /// follows the same order. Keys is declared below this field, which matters because static
    /// initializers run top to bottom.
    /// </summary>
    private static readonly string[] KeyOrder =
    [
        Close, BlockedTopic, RefusalTitle, RefusalIntro, RefusalInstall, RefusalUpdate,
        RefusalInstallOrAsk, RefusalVersions, RefusalNotInstalled, RefusalFooter,
        TipOther, TipNothing, Search, KeyboardUnavailable, KeyCapture, EditText, On, Off
    ];

    /// <summary>
    /// Every key this class and its helpers place in the tables, in this order: the KeyOrder keys,
    /// then the two menu keys, then CyribexMenuTips.Keys, then HudLayoutText.Keys. The SettingRows
    /// keys are not included, so code that walks Keys never sees the settings titles or help text.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
        KeyOrder.Concat([MenuSettings, MenuBack]).Concat(CyribexMenuTips.Keys)
            .Concat(HudLayoutText.Keys).ToArray();

    // Settings/Back per language.
    private static readonly Dictionary<string, string[]> MenuRows = new()
    {
        ["English"] = ["Settings", "Back"],
        ["Korean"] = ["설정", "뒤로"],
        ["Spanish"] = ["Ajustes", "Volver"],
        ["Chinese"] = ["设置", "返回"],
        ["Russian"] = ["Настройки", "Назад"],
        ["French"] = ["Paramètres", "Retour"],
        ["German"] = ["Einstellungen", "Zurück"]
    };

    // Locale translations per language, English first, then Korean, Spanish,
    // Chinese, Russian, French, German. Keep all tables in step.
    private static readonly Dictionary<string, string[]> Rows = new(StringComparer.Ordinal)
    {
        ["English"] =
        [
            "Close",
            "Unavailable",
            "Join refused",
            "The server refused this connection because these mods do not match. Change them, then join again:",
            "Install {0} {1}.",
            "Update {0} to {1}.",
            "Install {0} {1}, or ask the host to update.",
            "Server {0}, you: {1}",
            "not installed",
            "The server's log has a refusal code for this join; give it to the host if you need help.",
            "Other effects",
            "Nothing you wear or carry gives this",
            "Search",
            "No on-screen keyboard here; connect a keyboard to type.",
            "Press a key. Escape cancels; Backspace clears.",
            "Edit text…",
            "On",
            "Off"
        ],
        ["Korean"] =
        [
            "닫기",
            "사용할 수 없음",
            "접속 거부됨",
            "다음 모드가 일치하지 않아 서버가 접속을 거부했습니다. 변경한 뒤 다시 접속하세요:",
            "{0} {1}을(를) 설치하세요.",
            "{0}을(를) {1}(으)로 업데이트하세요.",
            "{0} {1}을(를) 설치하거나 호스트에게 업데이트를 요청하세요.",
            "서버 {0}, 내 버전: {1}",
            "설치 안 됨",
            "서버 로그에 이번 접속의 거부 코드가 있습니다. 도움이 필요하면 호스트에게 전달하세요.",
            "기타 효과",
            "착용하거나 소지한 것 중 이 효과를 주는 것이 없습니다",
            "검색",
            "화상 키보드를 사용할 수 없습니다. 입력하려면 키보드를 연결하세요.",
            "키를 누르세요. Esc는 취소, Backspace는 지우기입니다.",
            "텍스트 편집…",
            "켜짐",
            "꺼짐"
        ],
        ["Spanish"] =
        [
            "Cerrar",
            "No disponible",
            "Conexión rechazada",
            "El servidor rechazó esta conexión porque estos mods no coinciden. Cámbialos y vuelve a entrar:",
            "Instala {0} {1}.",
            "Actualiza {0} a {1}.",
            "Instala {0} {1} o pide al anfitrión que actualice.",
            "Servidor {0}, tú: {1}",
            "no instalado",
            "El registro del servidor tiene un código de rechazo para esta conexión; dáselo al anfitrión si necesitas ayuda.",
            "Otros efectos",
            "Nada de lo que llevas te da esto",
            "Buscar",
            "No hay teclado en pantalla; conecta un teclado para escribir.",
            "Pulsa una tecla. Escape cancela; Retroceso borra.",
            "Editar texto…",
            "Sí",
            "No"
        ],
        ["Chinese"] =
        [
            "关闭",
            "不可用",
            "加入被拒绝",
            "由于以下模组不匹配，服务器拒绝了此连接。请调整后重新加入：",
            "安装 {0} {1}。",
            "将 {0} 更新到 {1}。",
            "安装 {0} {1}，或请主机更新。",
            "服务器 {0}，你：{1}",
            "未安装",
            "服务器日志中有本次加入的拒绝代码；如需帮助，请提供给主机。",
            "其他效果",
            "你穿戴或携带的物品都不提供此项",
            "搜索",
            "此处没有屏幕键盘；请连接键盘输入。",
            "请按一个键。Esc 取消；Backspace 清除。",
            "编辑文本…",
            "开",
            "关"
        ],
        ["Russian"] =
        [
            "Закрыть",
            "Недоступно",
            "Вход отклонён",
            "Сервер отклонил подключение: эти моды не совпадают. Измените их и подключитесь снова:",
            "Установите {0} {1}.",
            "Обновите {0} до {1}.",
            "Установите {0} {1} или попросите хоста обновиться.",
            "Сервер {0}, у вас: {1}",
            "не установлен",
            "В журнале сервера есть код отказа для этого подключения; передайте его хосту, если нужна помощь.",
            "Другие эффекты",
            "Ничто из надетого или носимого не даёт этого",
            "Поиск",
            "Экранная клавиатура недоступна; подключите клавиатуру для ввода.",
            "Нажмите клавишу. Escape отменяет, Backspace очищает.",
            "Изменить текст…",
            "Вкл",
            "Выкл"
        ],
        ["French"] =
        [
            "Fermer",
            "Indisponible",
            "Connexion refusée",
            "Le serveur a refusé cette connexion car ces mods ne correspondent pas. Modifiez-les, puis reconnectez-vous :",
            "Installez {0} {1}.",
            "Mettez à jour {0} vers {1}.",
            "Installez {0} {1}, ou demandez à l'hôte de mettre à jour.",
            "Serveur {0}, vous : {1}",
            "non installé",
            "Le journal du serveur contient un code de refus pour cette connexion ; donnez-le à l'hôte si vous avez besoin d'aide.",
            "Autres effets",
            "Rien de ce que vous portez ne donne cela",
            "Rechercher",
            "Aucun clavier à l'écran ici ; branchez un clavier pour écrire.",
            "Appuyez sur une touche. Échap annule ; Retour arrière efface.",
            "Modifier le texte…",
            "Oui",
            "Non"
        ],
        ["German"] =
        [
            "Schließen",
            "Nicht verfügbar",
            "Beitritt abgelehnt",
            "Der Server hat diese Verbindung abgelehnt, weil diese Mods nicht übereinstimmen. Ändere sie und tritt erneut bei:",
            "Installiere {0} {1}.",
            "Aktualisiere {0} auf {1}.",
            "Installiere {0} {1} oder bitte den Host, zu aktualisieren.",
            "Server {0}, du: {1}",
            "nicht installiert",
            "Das Serverprotokoll enthält einen Ablehnungscode für diesen Beitritt; gib ihn dem Host, wenn du Hilfe brauchst.",
            "Weitere Effekte",
            "Nichts, was du trägst, gibt dies",
            "Suchen",
            "Keine Bildschirmtastatur verfügbar; schließe eine Tastatur an, um zu tippen.",
            "Drücke eine Taste. Escape bricht ab, Rücktaste löscht.",
            "Text bearbeiten…",
            "An",
            "Aus"
        ]
    };

    // Language -> setting key -> text.
    private static readonly Dictionary<string, Dictionary<string, string>> SettingRows =
        new(StringComparer.Ordinal)
        {
            ["English"] = new(StringComparer.Ordinal)
            {
                ["cfg_look_heading"] = "Look",
                ["cfg_look__styled_panels_name"] = "Styled Panels",
                ["cfg_look__styled_panels_help"] =
                    "The brown framed look of CyriBex panels, their cells and buttons. Off: the game's wood. Crucible.UI owns this local player setting.",
                ["cfg_look__panel_theme_name"] = "Panel Theme",
                ["cfg_look__panel_theme_help"] =
                    "Timber: shared warm wallpaper with softly chopped, beveled wood edges. Brown: the original brown artwork. Styled Panels off restores the game's panels. Cosmetic, local to this player. Crucible.UI owns this local player setting.",
                ["cfg_look__timber_border_width_name"] = "Timber Border Width",
                ["cfg_look__timber_border_width_help"] =
                    "How thick the wooden edge of CyriBex panels is. Crucible.UI owns this local player setting.",
                ["cfg_look__timber_border_jaggedness_name"] = "Timber Border Jaggedness",
                ["cfg_look__timber_border_jaggedness_help"] =
                    "How roughly the wooden edge of CyriBex panels is cut. Crucible.UI owns this local player setting.",
                ["cfg_look__night_shade_name"] = "Night Shade",
                ["cfg_look__night_shade_help"] =
                    "How dark CyriBex panels get at night, as the game's own wooden panels darken with the light around you (dark weather shades them too). 1 keeps them as bright as day; 0.65 at midnight in clear weather. Gray only, never the weather's color. Cells never change. Crucible.UI owns this local player setting.",
                ["cfg_look__theme_game_panels_name"] = "Theme Game Panels",
                ["cfg_look__theme_game_panels_help"] =
                    "Dress the game's own wood panels (crafting, character dialogs, settings) in the Timber look. Auto: when a CyriBex product that lays out the inventory asks for it. Always or Never override. Crucible.UI owns this local player setting.",
                ["cfg_look__cyribex_map_frames_name"] = "CyriBex Map Frames",
                ["cfg_look__cyribex_map_frames_help"] =
                    "Draw CyriBex wood-and-bronze frames over the game's minimap and large map. The map itself (terrain, pins, fog) is the game's own and stays untouched. Off: the game's maps exactly as they were. Cosmetic, local to this player. Crucible.UI owns this local player setting.",
                ["cfg_look__cyribex_screen_layout_name"] = "CyriBex Screen Layout",
                ["cfg_look__cyribex_screen_layout_help"] =
                    "Lay the inventory screen out in named regions: the grid at the top left, the equipment panel beside it, the character header and the crafting panel in a column at the right, and a dock for product panels under the equipment panel. Off: the game's own placement. Local to this player. Crucible.UI owns this local player setting.",
                ["cfg_general_heading"] = "General",
                ["cfg_general__cyribex_menu_key_name"] = "CyriBex Menu Key",
                ["cfg_general__cyribex_menu_key_help"] =
                    "Opens the CyriBex menu (the window list of Esc > CyriBex) from anywhere in game, except while chat, the console or a text field has the keys. Empty: no key; Esc > CyriBex still works. Crucible.UI owns this local player setting.",
                ["cfg_notices_heading"] = "Notices",
                ["cfg_notices__stacked_notices_name"] = "Stacked Notices",
                ["cfg_notices__stacked_notices_help"] =
                    "Show CyriBex notices in a stack. Off uses the game's own message. Local to this player, drawn by Crucible UI, and the server does not override it. Takes effect at once. Crucible.UI owns this local player setting.",
                ["cfg_notices__position_name"] = "Position",
                ["cfg_notices__position_help"] =
                    "Corner of the screen for the CyriBex notice stack: TopLeft, TopRight, BottomLeft or BottomRight. The stack stays clear of the compass and the Active effects row. Local to this player. Takes effect at once. Crucible.UI owns this local player setting.",
                ["cfg_notices__duration_name"] = "Duration",
                ["cfg_notices__duration_help"] =
                    "How long each CyriBex notice stays, in seconds. The same notice again restarts this time and raises its count. Local to this player. Applies to the next notice. Crucible.UI owns this local player setting.",
                ["cfg_notices__maximum_visible_name"] = "Maximum Visible",
                ["cfg_notices__maximum_visible_help"] =
                    "How many CyriBex notices show at once. The newest sits at the top. Further notices wait until a space opens. Local to this player. Takes effect at once. Crucible.UI owns this local player setting."
            },
            ["Spanish"] = new(StringComparer.Ordinal)
            {
                ["cfg_look_heading"] = "Aspecto",
                ["cfg_look__styled_panels_name"] = "Paneles con estilo",
                ["cfg_look__styled_panels_help"] =
                    "El aspecto marrón enmarcado de los paneles de CyriBex, sus celdas y botones. Desactivado: la madera del juego. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_look__panel_theme_name"] = "Tema de los paneles",
                ["cfg_look__panel_theme_help"] =
                    "Timber: fondo cálido compartido con bordes de madera biselados y suavemente tallados. Brown: el arte marrón original. Con Paneles con estilo desactivado vuelven los paneles del juego. Estético, solo para este jugador. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_look__timber_border_width_name"] = "Grosor del borde Timber",
                ["cfg_look__timber_border_width_help"] =
                    "Grosor del borde de madera de los paneles de CyriBex. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_look__timber_border_jaggedness_name"] = "Irregularidad del borde Timber",
                ["cfg_look__timber_border_jaggedness_help"] =
                    "Lo toscamente tallado que está el borde de madera de los paneles de CyriBex. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_look__night_shade_name"] = "Sombra nocturna",
                ["cfg_look__night_shade_help"] =
                    "Cuánto se oscurecen de noche los paneles de CyriBex, igual que los paneles de madera del juego se oscurecen con la luz que te rodea (el mal tiempo también los oscurece). 1 los mantiene tan claros como de día; 0.65 a medianoche con cielo despejado. Solo gris, nunca el color del clima. Las celdas nunca cambian. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_look__theme_game_panels_name"] = "Tematizar paneles del juego",
                ["cfg_look__theme_game_panels_help"] =
                    "Viste los paneles de madera del propio juego (elaboración, diálogos del personaje, ajustes) con el aspecto Timber. Auto: cuando lo pide un producto de CyriBex que organiza el inventario. Always o Never lo fuerzan. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_look__cyribex_map_frames_name"] = "Marcos de mapa de CyriBex",
                ["cfg_look__cyribex_map_frames_help"] =
                    "Dibuja marcos de madera y bronce de CyriBex sobre el minimapa y el mapa grande del juego. El mapa en sí (terreno, marcas, niebla) es del juego y no se toca. Desactivado: los mapas del juego tal como eran. Estético, solo para este jugador. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_look__cyribex_screen_layout_name"] = "Disposición de pantalla de CyriBex",
                ["cfg_look__cyribex_screen_layout_help"] =
                    "Organiza la pantalla de inventario en zonas con nombre: la cuadrícula arriba a la izquierda, el panel de equipo a su lado, la cabecera del personaje y el panel de elaboración en una columna a la derecha, y un espacio para paneles de productos bajo el panel de equipo. Desactivado: la colocación propia del juego. Solo para este jugador. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_general_heading"] = "General",
                ["cfg_general__cyribex_menu_key_name"] = "Tecla del menú de CyriBex",
                ["cfg_general__cyribex_menu_key_help"] =
                    "Abre el menú de CyriBex (la lista de ventanas de Esc > CyriBex) desde cualquier lugar del juego, salvo mientras el chat, la consola o un campo de texto usan el teclado. Vacío: sin tecla; Esc > CyriBex sigue funcionando. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_notices_heading"] = "Avisos",
                ["cfg_notices__stacked_notices_name"] = "Avisos apilados",
                ["cfg_notices__stacked_notices_help"] =
                    "Muestra los avisos de CyriBex en una pila. Desactivado: el mensaje del propio juego. Solo para este jugador, lo dibuja Crucible UI y el servidor no lo cambia. Tiene efecto al momento. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_notices__position_name"] = "Posición",
                ["cfg_notices__position_help"] =
                    "Esquina de la pantalla para la pila de avisos de CyriBex: TopLeft, TopRight, BottomLeft o BottomRight. La pila no tapa la brújula ni la fila de Efectos activos. Solo para este jugador. Tiene efecto al momento. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_notices__duration_name"] = "Duración",
                ["cfg_notices__duration_help"] =
                    "Cuánto permanece cada aviso de CyriBex, en segundos. El mismo aviso otra vez reinicia este tiempo y aumenta su cuenta. Solo para este jugador. Se aplica al aviso siguiente. Crucible.UI gestiona esta configuración local del jugador.",
                ["cfg_notices__maximum_visible_name"] = "Máximo visible",
                ["cfg_notices__maximum_visible_help"] =
                    "Cuántos avisos de CyriBex se muestran a la vez. El más reciente queda arriba. Los demás esperan hasta que haya sitio. Solo para este jugador. Tiene efecto al momento. Crucible.UI gestiona esta configuración local del jugador."
            },
            ["French"] = new(StringComparer.Ordinal)
            {
                ["cfg_look_heading"] = "Apparence",
                ["cfg_look__styled_panels_name"] = "Panneaux stylisés",
                ["cfg_look__styled_panels_help"] =
                    "L'aspect brun encadré des panneaux CyriBex, de leurs cases et de leurs boutons. Désactivé : le bois du jeu. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_look__panel_theme_name"] = "Thème des panneaux",
                ["cfg_look__panel_theme_help"] =
                    "Timber : fond chaleureux partagé avec des bords en bois biseautés et légèrement taillés. Brown : l'illustration brune d'origine. Désactiver « Panneaux stylisés » rétablit les panneaux du jeu. Ce réglage est purement esthétique et ne concerne que ce joueur. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_look__timber_border_width_name"] = "Épaisseur de la bordure Timber",
                ["cfg_look__timber_border_width_help"] =
                    "Épaisseur du bord en bois des panneaux CyriBex. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_look__timber_border_jaggedness_name"] = "Irrégularité de la bordure Timber",
                ["cfg_look__timber_border_jaggedness_help"] =
                    "À quel point le bord en bois des panneaux CyriBex est taillé grossièrement. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_look__night_shade_name"] = "Ombre nocturne",
                ["cfg_look__night_shade_help"] =
                    "À quel point les panneaux CyriBex s'assombrissent la nuit, comme les panneaux en bois du jeu s'assombrissent avec la lumière autour de vous (le mauvais temps les assombrit aussi). 1 les garde aussi clairs qu'en plein jour ; 0.65 à minuit par temps clair. Gris uniquement, jamais la couleur de la météo. Les cases ne changent jamais. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_look__theme_game_panels_name"] = "Thème des panneaux du jeu",
                ["cfg_look__theme_game_panels_help"] =
                    "Habille les panneaux en bois du jeu (fabrication, dialogues du personnage, paramètres) de l'aspect Timber. Auto : quand un produit CyriBex qui organise l'inventaire le demande. Always ou Never forcent le choix. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_look__cyribex_map_frames_name"] = "Cadres de carte CyriBex",
                ["cfg_look__cyribex_map_frames_help"] =
                    "Dessine des cadres CyriBex en bois et bronze sur la minicarte et la grande carte du jeu. La carte elle-même (terrain, repères, brouillard) appartient au jeu et reste intacte. Désactivé : les cartes du jeu exactement comme avant. Cosmétique, local à ce joueur. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_look__cyribex_screen_layout_name"] = "Disposition d'écran CyriBex",
                ["cfg_look__cyribex_screen_layout_help"] =
                    "Organise l'écran d'inventaire en zones nommées : la grille en haut à gauche, le panneau d'équipement à côté, l'en-tête du personnage et le panneau de fabrication dans une colonne à droite, et un emplacement pour les panneaux de produits sous le panneau d'équipement. Désactivé : le placement d'origine du jeu. Local à ce joueur. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_general_heading"] = "Général",
                ["cfg_general__cyribex_menu_key_name"] = "Touche du menu CyriBex",
                ["cfg_general__cyribex_menu_key_help"] =
                    "Ouvre le menu CyriBex (la liste des fenêtres de Échap > CyriBex) n'importe où en jeu, sauf quand le chat, la console ou un champ de texte utilise le clavier. Vide : aucune touche ; Échap > CyriBex fonctionne toujours. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_notices_heading"] = "Avis",
                ["cfg_notices__stacked_notices_name"] = "Avis empilés",
                ["cfg_notices__stacked_notices_help"] =
                    "Affiche les avis CyriBex en pile. Désactivé : le message du jeu. Local à ce joueur, dessiné par Crucible UI, et le serveur ne le remplace pas. Prend effet tout de suite. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_notices__position_name"] = "Position",
                ["cfg_notices__position_help"] =
                    "Coin de l'écran pour la pile d'avis CyriBex : TopLeft, TopRight, BottomLeft ou BottomRight. La pile reste à l'écart de la boussole et de la rangée des Effets actifs. Local à ce joueur. Prend effet tout de suite. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_notices__duration_name"] = "Durée",
                ["cfg_notices__duration_help"] =
                    "Combien de temps chaque avis CyriBex reste, en secondes. Le même avis relance ce temps et augmente son compte. Local à ce joueur. S'applique à l'avis suivant. Ce réglage local du joueur est géré par Crucible.UI.",
                ["cfg_notices__maximum_visible_name"] = "Maximum visible",
                ["cfg_notices__maximum_visible_help"] =
                    "Combien d'avis CyriBex s'affichent à la fois. Le plus récent est en haut. Les suivants attendent qu'une place se libère. Local à ce joueur. Prend effet tout de suite. Ce réglage local du joueur est géré par Crucible.UI."
            },
            ["German"] = new(StringComparer.Ordinal)
            {
                ["cfg_look_heading"] = "Aussehen",
                ["cfg_look__styled_panels_name"] = "Gestaltete Fenster",
                ["cfg_look__styled_panels_help"] =
                    "Der braune, gerahmte Look der CyriBex-Fenster, ihrer Felder und Schaltflächen. Aus: das Holz des Spiels. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_look__panel_theme_name"] = "Fensterdesign",
                ["cfg_look__panel_theme_help"] =
                    "Timber: gemeinsamer warmer Hintergrund mit leicht behauenen, abgeschrägten Holzkanten. Brown: die ursprüngliche braune Grafik. Wenn „Gestaltete Fenster“ ausgeschaltet ist, werden die Fenster des Spiels wiederhergestellt. Rein optisch und nur für diesen Spieler. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_look__timber_border_width_name"] = "Timber-Randbreite",
                ["cfg_look__timber_border_width_help"] =
                    "Wie dick der Holzrand der CyriBex-Fenster ist. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_look__timber_border_jaggedness_name"] = "Timber-Randzacken",
                ["cfg_look__timber_border_jaggedness_help"] =
                    "Wie grob der Holzrand der CyriBex-Fenster geschnitten ist. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_look__night_shade_name"] = "Nachtschatten",
                ["cfg_look__night_shade_help"] =
                    "Wie dunkel CyriBex-Fenster nachts werden, so wie die Holzfenster des Spiels mit dem Licht um dich herum dunkler werden (dunkles Wetter dunkelt sie ebenfalls ab). 1 hält sie so hell wie am Tag; 0.65 um Mitternacht bei klarem Wetter. Nur Grau, nie die Farbe des Wetters. Felder ändern sich nie. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_look__theme_game_panels_name"] = "Spielfenster gestalten",
                ["cfg_look__theme_game_panels_help"] =
                    "Kleidet die eigenen Holzfenster des Spiels (Herstellung, Charakterdialoge, Einstellungen) im Timber-Look ein. Auto: wenn ein CyriBex-Produkt, das das Inventar anordnet, es anfordert. Always oder Never erzwingen es. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_look__cyribex_map_frames_name"] = "CyriBex-Kartenrahmen",
                ["cfg_look__cyribex_map_frames_help"] =
                    "Zeichnet CyriBex-Rahmen aus Holz und Bronze über die Minikarte und die große Karte des Spiels. Die Karte selbst (Gelände, Markierungen, Nebel) gehört zum Spiel und bleibt unberührt. Aus: die Karten des Spiels genau wie zuvor. Rein optisch, nur für diesen Spieler. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_look__cyribex_screen_layout_name"] = "CyriBex-Bildschirmaufteilung",
                ["cfg_look__cyribex_screen_layout_help"] =
                    "Teilt den Inventarbildschirm in benannte Bereiche auf: das Raster oben links, das Ausrüstungsfenster daneben, die Charakterkopfzeile und das Herstellungsfenster in einer Spalte rechts sowie ein Dock für Produktfenster unter dem Ausrüstungsfenster. Aus: die eigene Anordnung des Spiels. Nur für diesen Spieler. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_general_heading"] = "Allgemein",
                ["cfg_general__cyribex_menu_key_name"] = "CyriBex-Menütaste",
                ["cfg_general__cyribex_menu_key_help"] =
                    "Öffnet das CyriBex-Menü (die Fensterliste unter Esc > CyriBex) überall im Spiel, außer während Chat, Konsole oder ein Textfeld die Tasten belegt. Leer: keine Taste; Esc > CyriBex funktioniert weiterhin. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_notices_heading"] = "Hinweise",
                ["cfg_notices__stacked_notices_name"] = "Gestapelte Hinweise",
                ["cfg_notices__stacked_notices_help"] =
                    "Zeigt CyriBex-Hinweise als Stapel. Aus: die eigene Meldung des Spiels. Nur für diesen Spieler, gezeichnet von Crucible UI, und der Server setzt es nicht außer Kraft. Wirkt sofort. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_notices__position_name"] = "Position",
                ["cfg_notices__position_help"] =
                    "Ecke des Bildschirms für den CyriBex-Hinweisstapel: TopLeft, TopRight, BottomLeft oder BottomRight. Der Stapel bleibt frei von Kompass und Statuseffekt-Reihe. Nur für diesen Spieler. Wirkt sofort. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_notices__duration_name"] = "Dauer",
                ["cfg_notices__duration_help"] =
                    "Wie lange jeder CyriBex-Hinweis bleibt, in Sekunden. Derselbe Hinweis startet diese Zeit neu und erhöht seine Zahl. Nur für diesen Spieler. Gilt für den nächsten Hinweis. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet.",
                ["cfg_notices__maximum_visible_name"] = "Maximal sichtbar",
                ["cfg_notices__maximum_visible_help"] =
                    "Wie viele CyriBex-Hinweise zugleich zu sehen sind. Der neueste steht oben. Weitere warten, bis Platz frei wird. Nur für diesen Spieler. Wirkt sofort. Diese lokale Spielereinstellung wird von Crucible.UI verwaltet."
            },
            ["Russian"] = new(StringComparer.Ordinal)
            {
                ["cfg_look_heading"] = "Внешний вид",
                ["cfg_look__styled_panels_name"] = "Оформленные панели",
                ["cfg_look__styled_panels_help"] =
                    "Коричневый вид с рамками для панелей CyriBex, их ячеек и кнопок. Выкл.: дерево игры. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_look__panel_theme_name"] = "Тема панелей",
                ["cfg_look__panel_theme_help"] =
                    "Timber: общий тёплый фон с мягко отёсанными скошенными деревянными краями. Brown: исходное коричневое оформление. Если «Оформленные панели» выключены, возвращаются панели игры. Только внешний вид, локально для этого игрока. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_look__timber_border_width_name"] = "Ширина рамки Timber",
                ["cfg_look__timber_border_width_help"] =
                    "Толщина деревянного края панелей CyriBex. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_look__timber_border_jaggedness_name"] = "Неровность рамки Timber",
                ["cfg_look__timber_border_jaggedness_help"] =
                    "Насколько грубо обтёсан деревянный край панелей CyriBex. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_look__night_shade_name"] = "Ночное затемнение",
                ["cfg_look__night_shade_help"] =
                    "Насколько темнеют панели CyriBex ночью, как деревянные панели самой игры темнеют вместе со светом вокруг вас (тёмная погода тоже их затемняет). 1 оставляет их яркими, как днём; 0.65 в полночь при ясной погоде. Только серый, никогда цвет погоды. Ячейки не меняются. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_look__theme_game_panels_name"] = "Оформлять панели игры",
                ["cfg_look__theme_game_panels_help"] =
                    "Оформляет собственные деревянные панели игры (ремесло, окна персонажа, настройки) в стиле Timber. Auto: когда этого просит продукт CyriBex, который раскладывает инвентарь. Always или Never задают принудительно. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_look__cyribex_map_frames_name"] = "Рамки карты CyriBex",
                ["cfg_look__cyribex_map_frames_help"] =
                    "Рисует рамки CyriBex из дерева и бронзы поверх мини-карты и большой карты игры. Сама карта (местность, метки, туман) принадлежит игре и не меняется. Выкл.: карты игры в точности как были. Только внешний вид, локально для этого игрока. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_look__cyribex_screen_layout_name"] = "Раскладка экрана CyriBex",
                ["cfg_look__cyribex_screen_layout_help"] =
                    "Делит экран инвентаря на именованные области: сетка вверху слева, панель снаряжения рядом с ней, заголовок персонажа и панель ремесла в колонке справа, а док для панелей продуктов находится под панелью снаряжения. Выкл.: собственное расположение игры. Локально для этого игрока. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_general_heading"] = "Общие",
                ["cfg_general__cyribex_menu_key_name"] = "Клавиша меню CyriBex",
                ["cfg_general__cyribex_menu_key_help"] =
                    "Открывает меню CyriBex (список окон из Esc > CyriBex) в любом месте игры, кроме моментов, когда клавиши заняты чатом, консолью или текстовым полем. Пусто: без клавиши; Esc > CyriBex продолжает работать. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_notices_heading"] = "Уведомления",
                ["cfg_notices__stacked_notices_name"] = "Стопка уведомлений",
                ["cfg_notices__stacked_notices_help"] =
                    "Показывает уведомления CyriBex стопкой. Выкл.: сообщение самой игры. Только для этого игрока, рисует Crucible UI, сервер это не переопределяет. Действует сразу. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_notices__position_name"] = "Положение",
                ["cfg_notices__position_help"] =
                    "Угол экрана для стопки уведомлений CyriBex: TopLeft, TopRight, BottomLeft или BottomRight. Стопка не закрывает компас и ряд эффектов состояния. Только для этого игрока. Действует сразу. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_notices__duration_name"] = "Длительность",
                ["cfg_notices__duration_help"] =
                    "Сколько секунд держится каждое уведомление CyriBex. То же уведомление снова запускает это время и увеличивает счёт. Только для этого игрока. Применяется к следующему уведомлению. Crucible.UI управляет этой локальной настройкой игрока.",
                ["cfg_notices__maximum_visible_name"] = "Максимум на экране",
                ["cfg_notices__maximum_visible_help"] =
                    "Сколько уведомлений CyriBex видно сразу. Новое сверху. Остальные ждут свободного места. Только для этого игрока. Действует сразу. Crucible.UI управляет этой локальной настройкой игрока."
            },
            ["Chinese"] = new(StringComparer.Ordinal)
            {
                ["cfg_look_heading"] = "外观",
                ["cfg_look__styled_panels_name"] = "风格化面板",
                ["cfg_look__styled_panels_help"] =
                    "CyriBex 面板及其格子和按钮的棕色边框外观。关闭：使用游戏的木质外观。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_look__panel_theme_name"] = "面板主题",
                ["cfg_look__panel_theme_help"] =
                    "Timber：共享的温暖底纹，带有轻微劈砍感的斜面木质边缘。Brown：原始的棕色美术。关闭“风格化面板”会恢复游戏的面板。仅影响外观，仅对此玩家生效。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_look__timber_border_width_name"] = "Timber 边框宽度",
                ["cfg_look__timber_border_width_help"] =
                    "CyriBex 面板木质边缘的厚度。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_look__timber_border_jaggedness_name"] = "Timber 边框粗糙度",
                ["cfg_look__timber_border_jaggedness_help"] =
                    "CyriBex 面板木质边缘的切割粗糙程度。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_look__night_shade_name"] = "夜间暗化",
                ["cfg_look__night_shade_help"] =
                    "CyriBex 面板在夜间变暗的程度，就像游戏自身的木质面板会随周围光线变暗一样（阴暗天气也会使其变暗）。1 表示保持白天的亮度；晴朗天气午夜时为 0.65。仅为灰色，绝不使用天气的颜色。格子永不改变。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_look__theme_game_panels_name"] = "主题化游戏面板",
                ["cfg_look__theme_game_panels_help"] =
                    "用 Timber 外观装饰游戏自身的木质面板（制作、角色对话框、设置）。Auto：当排布物品栏的 CyriBex 产品请求时启用。Always 或 Never 强制指定。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_look__cyribex_map_frames_name"] = "CyriBex 地图边框",
                ["cfg_look__cyribex_map_frames_help"] =
                    "在游戏的小地图和大地图上绘制 CyriBex 木质和青铜边框。地图本身（地形、标记、迷雾）属于游戏且保持不变。关闭：游戏地图保持原样。仅影响外观，仅对此玩家生效。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_look__cyribex_screen_layout_name"] = "CyriBex 屏幕布局",
                ["cfg_look__cyribex_screen_layout_help"] =
                    "将物品栏界面划分为命名区域：网格位于左上，装备面板在其旁边，角色标题和制作面板在右侧一列，装备面板下方为产品面板的停靠区。关闭：使用游戏自身的布局。仅对此玩家生效。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_general_heading"] = "常规",
                ["cfg_general__cyribex_menu_key_name"] = "CyriBex 菜单键",
                ["cfg_general__cyribex_menu_key_help"] =
                    "在游戏中任何位置打开 CyriBex 菜单（Esc > CyriBex 中的窗口列表），聊天、控制台或文本框占用按键时除外。留空：不设按键；Esc > CyriBex 仍然可用。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_notices_heading"] = "提示",
                ["cfg_notices__stacked_notices_name"] = "堆叠提示",
                ["cfg_notices__stacked_notices_help"] =
                    "以堆叠方式显示 CyriBex 提示。关闭：使用游戏自身的消息。仅对此玩家生效，由 Crucible UI 绘制，服务器不会覆盖。立即生效。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_notices__position_name"] = "位置",
                ["cfg_notices__position_help"] =
                    "CyriBex 提示堆叠所在的屏幕角落：TopLeft、TopRight、BottomLeft 或 BottomRight。堆叠避开指南针和状态效果栏。仅对此玩家生效。立即生效。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_notices__duration_name"] = "持续时间",
                ["cfg_notices__duration_help"] =
                    "每条 CyriBex 提示停留的秒数。相同提示再次出现会重新计时并增加计数。仅对此玩家生效。对下一条提示生效。这是由 Crucible.UI 管理的本地玩家设置。",
                ["cfg_notices__maximum_visible_name"] = "最多同时显示",
                ["cfg_notices__maximum_visible_help"] =
                    "同时显示多少条 CyriBex 提示。最新的在最上方。多出的提示等待空位。仅对此玩家生效。立即生效。这是由 Crucible.UI 管理的本地玩家设置。"
            },
            ["Korean"] = new(StringComparer.Ordinal)
            {
                ["cfg_look_heading"] = "외형",
                ["cfg_look__styled_panels_name"] = "스타일 패널",
                ["cfg_look__styled_panels_help"] =
                    "CyriBex 패널과 그 칸, 버튼의 갈색 테두리 외형입니다. 끄면 게임의 나무 외형을 씁니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_look__panel_theme_name"] = "패널 테마",
                ["cfg_look__panel_theme_help"] =
                    "Timber: 부드럽게 깎인 경사진 나무 가장자리가 있는 따뜻한 공용 배경. Brown: 원래의 갈색 아트. 스타일 패널을 끄면 게임 패널로 돌아갑니다. 외형 전용이며 이 플레이어에게만 적용됩니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_look__timber_border_width_name"] = "Timber 테두리 두께",
                ["cfg_look__timber_border_width_help"] =
                    "CyriBex 패널 나무 가장자리의 두께입니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_look__timber_border_jaggedness_name"] = "Timber 테두리 거칠기",
                ["cfg_look__timber_border_jaggedness_help"] =
                    "CyriBex 패널 나무 가장자리가 얼마나 거칠게 깎였는지 정합니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_look__night_shade_name"] = "야간 어둡게",
                ["cfg_look__night_shade_help"] =
                    "게임 자체 나무 패널이 주변 빛에 따라 어두워지듯 CyriBex 패널이 밤에 어두워지는 정도입니다(어두운 날씨에도 어두워집니다). 1이면 낮처럼 밝게 유지하고, 맑은 날 자정에는 0.65입니다. 회색으로만 어두워지며 날씨 색은 쓰지 않습니다. 칸은 바뀌지 않습니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_look__theme_game_panels_name"] = "게임 패널 테마 적용",
                ["cfg_look__theme_game_panels_help"] =
                    "게임 자체 나무 패널(제작, 캐릭터 대화 상자, 설정)에 Timber 외형을 입힙니다. Auto: 인벤토리를 배치하는 CyriBex 제품이 요청할 때. Always 또는 Never로 강제합니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_look__cyribex_map_frames_name"] = "CyriBex 지도 테두리",
                ["cfg_look__cyribex_map_frames_help"] =
                    "게임의 미니맵과 큰 지도 위에 CyriBex 나무와 청동 테두리를 그립니다. 지도 자체(지형, 핀, 안개)는 게임의 것이며 건드리지 않습니다. 끄면 게임 지도가 원래 그대로입니다. 외형 전용이며 이 플레이어에게만 적용됩니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_look__cyribex_screen_layout_name"] = "CyriBex 화면 배치",
                ["cfg_look__cyribex_screen_layout_help"] =
                    "인벤토리 화면을 이름 붙은 영역으로 배치합니다: 왼쪽 위에 격자, 그 옆에 장비 패널, 오른쪽 열에 캐릭터 헤더와 제작 패널, 장비 패널 아래에 제품 패널용 도크. 끄면 게임 자체 배치를 씁니다. 이 플레이어에게만 적용됩니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_general_heading"] = "일반",
                ["cfg_general__cyribex_menu_key_name"] = "CyriBex 메뉴 키",
                ["cfg_general__cyribex_menu_key_help"] =
                    "채팅, 콘솔 또는 텍스트 필드가 키 입력을 사용하는 동안을 제외하고 게임 어디서나 CyriBex 메뉴(Esc > CyriBex의 창 목록)를 엽니다. 비우면 키가 없으며, Esc > CyriBex는 계속 작동합니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_notices_heading"] = "알림",
                ["cfg_notices__stacked_notices_name"] = "쌓인 알림",
                ["cfg_notices__stacked_notices_help"] =
                    "CyriBex 알림을 쌓아서 보여 줍니다. 끄면 게임 자체의 메시지를 씁니다. 이 플레이어에게만 적용되며 Crucible UI가 그리고, 서버가 덮어쓰지 않습니다. 바로 적용됩니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_notices__position_name"] = "위치",
                ["cfg_notices__position_help"] =
                    "CyriBex 알림 더미의 화면 모서리: TopLeft, TopRight, BottomLeft 또는 BottomRight. 더미는 나침반과 상태 효과 줄을 가리지 않습니다. 이 플레이어에게만 적용됩니다. 바로 적용됩니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_notices__duration_name"] = "지속 시간",
                ["cfg_notices__duration_help"] =
                    "각 CyriBex 알림이 남는 시간(초)입니다. 같은 알림이 다시 오면 이 시간을 다시 시작하고 횟수가 늘어납니다. 이 플레이어에게만 적용됩니다. 다음 알림부터 적용됩니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다.",
                ["cfg_notices__maximum_visible_name"] = "최대 표시 수",
                ["cfg_notices__maximum_visible_help"] =
                    "한 번에 보이는 CyriBex 알림 수입니다. 가장 최근 것이 위에 있습니다. 나머지는 자리가 날 때까지 기다립니다. 이 플레이어에게만 적용됩니다. 바로 적용됩니다. Crucible.UI가 관리하는 로컬 플레이어 설정입니다."
            }
        };

    /// <summary>
    /// Built once during static initialization and shared by every Text or Format call that passes
    /// no set. This declaration must stay below KeyOrder, MenuRows, Rows and SettingRows. Static
    /// field initializers run in textual order, so if it moved above them, Create would run while
    /// those fields were still null.
    /// </summary>
    public static ProductTranslations Default { get; } = Create();

    /// <summary>
    /// Builds new dictionaries on every call, so each call returns a separate set rather than
    /// Default. Each language table ends up with the 18 KeyOrder keys, the two menu keys, whatever
    /// the two helpers add and, when present, that language's settings texts.
    /// </summary>
    public static ProductTranslations Create()
    {
        // The ordinal comparer makes language names match exactly, case included, so "english"
        // would not find the "English" table.
        var tables = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);
        // Languages come only from Rows. A language listed only in MenuRows, SettingRows or the
        // helpers gets no table at all. Rows has seven entries, so seven tables are built.
        foreach (var row in Rows)
        {
            // Text keys are also compared ordinally, so keys built from the constants must match
            // their spelling and case exactly.
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            // The loop bound is KeyOrder.Length (18), not the row's length. A row with 19 strings
            // silently drops its last one, while a row with 17 throws IndexOutOfRangeException
            // when i reaches 17.
            for (var i = 0; i < KeyOrder.Length; i++)
            {
                // Dictionary.Add throws ArgumentException when the key is already present. A
                // constant listed twice in KeyOrder therefore stops the whole build instead of
                // letting the later text overwrite the earlier one.
                table.Add(KeyOrder[i], row.Value[i]);
            }
            // The MenuRows indexer throws KeyNotFoundException for a Rows language that has no
            // menu entry. The menu pair is added after the 18 positional keys, so any duplicate of
            // a KeyOrder key fails here.
            table.Add(MenuSettings, MenuRows[row.Key][0]);
            // Element 1 is the Back text; a MenuRows array with fewer than two strings throws
            // IndexOutOfRangeException here.
            table.Add(MenuBack, MenuRows[row.Key][1]);
            // The helper writes into the same table after the kit's own 20 entries and receives
            // the language name exactly as it appears in Rows. Keys lists CyribexMenuTips.Keys
            // right after the two menu keys, matching this sequence.
            CyribexMenuTips.AddTo(row.Key, table);
            // HudLayoutText runs after CyribexMenuTips, and Keys places HudLayoutText.Keys last,
            // so both follow the same order.
            HudLayoutText.AddTo(row.Key, table);
            // TryGetValue lets a language have no settings texts; that table then simply lacks
            // every cfg_ key. All seven Rows languages currently have a SettingRows entry.
            // SettingRows lists them in a different sequence, which does not matter because they
            // are looked up by name.
            if (SettingRows.TryGetValue(row.Key, out var settings))
            {
                // The settings texts go in last, so a settings key equal to any key already added
                // by the earlier steps makes the Add below throw.
                foreach (var pair in settings)
                {
                    // The settings keys follow one pattern: a section heading such as
                    // "cfg_look_heading", and for each setting a pair
                    // "cfg_<section>__<setting>_name" and "cfg_<section>__<setting>_help". These
                    // keys are not part of Keys, so code that walks Keys never visits them.
                    table.Add(pair.Key, pair.Value);
                }
            }
            // Rows is itself an ordinal dictionary, so its language names are already unique and
            // this Add cannot meet a duplicate.
            tables.Add(row.Key, table);
        }
        // Passes the product identifier and the finished per-language tables to
        // ProductTranslations.FromTables; what that set does with an unknown key or language is
        // decided there.
        return ProductTranslations.FromTables(Product, tables);
    }

    /// <summary>
    /// Uses Default when translations is null; otherwise any set the caller supplies, such as one
    /// returned by Create, is used instead. For example, Text(KitText.Close, "German") asks Default
    /// for the German table's Close entry, where Create stored "Schließen".
    /// </summary>
    public static string Text(string key, string language, ProductTranslations? translations = null)
        => (translations ?? Default).Text(key, language);

    /// <summary>
    /// Same forwarding as Text, with the arguments array passed through unchanged. translations has
    /// no default value here, so callers write null explicitly to use Default. For example,
    /// Format(KitText.RefusalUpdate, "French", null, name, version) targets "Mettez à jour {0} vers
    /// {1}." with name for {0} and version for {1}.
    /// </summary>
    public static string Format(string key, string language, ProductTranslations? translations, params object?[] arguments)
        => (translations ?? Default).Format(key, language, arguments);
}
