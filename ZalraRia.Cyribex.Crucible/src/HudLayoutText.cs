/*
 * Supplies the HUD layout editor's text as fixed string keys plus one translated row per language.
 * AddTo pairs each key in KeyOrder with the entry at the same position in the chosen language's
 * row and adds the pair to a table the caller is building. Unknown languages use the English row.
 * SideKey turns an attachment side into one of the four side keys, and Keys exposes the key order
 * to callers. Adding, removing or reordering a key therefore means changing KeyOrder and every row
 * in Rows together, at the same position.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;

/// <summary>Stable keys for the explicit HUD layout editor presentation.</summary>
public static class HudLayoutText
{
    /// <summary>Editor title.</summary>
    public const string Title = "hud_title";

    /// <summary>
    /// Previous and Next share the same row positions in every language, second and third, directly
    /// after the title.
    /// </summary>
    public const string Previous = "hud_previous";

    public const string Next = "hud_next";

    public const string Show = "hud_show";

    public const string Hide = "hud_hide";

    public const string Smaller = "hud_smaller";

    public const string Larger = "hud_larger";

    public const string LessBackground = "hud_less_background";

    public const string MoreBackground = "hud_more_background";

    /// <summary>
    /// ProductBackground is a button label, while ProductValue further down is a value word; in the
    /// English row they read "Product background" and "product".
    /// </summary>
    public const string ProductBackground = "hud_product_background";

    public const string MoveLeft = "hud_move_left";

    public const string MoveRight = "hud_move_right";

    public const string MoveUp = "hud_move_up";

    public const string MoveDown = "hud_move_down";

    public const string AttachNext = "hud_attach_next";

    public const string ChangeEdge = "hud_change_edge";

    public const string Independent = "hud_independent";

    public const string GapLess = "hud_gap_less";

    public const string GapMore = "hud_gap_more";

    public const string Undo = "hud_undo";

    public const string AutomaticLayout = "hud_automatic_layout";

    public const string Visible = "hud_visible";

    /// <summary>
    /// Visible and HiddenByMod are separate rows; the English HiddenByMod text says layout cannot
    /// enable the panel, unlike the plain Hide button key.
    /// </summary>
    public const string HiddenByMod = "hud_hidden_by_mod";

    public const string Placed = "hud_placed";

    public const string AutomaticPosition = "hud_automatic_position";

    /// <summary>
    /// Size and Background each carry one {0} slot in every row, so whoever formats them must
    /// supply exactly one argument.
    /// </summary>
    public const string Size = "hud_size";

    public const string Background = "hud_background";

    public const string ProductValue = "hud_product_value";

    /// <summary>
    /// Attached carries two slots, {0} then {1}, and the English row reads "Attached {0} · gap
    /// {1}". A translation may move the slots, as the Korean row does, but it must keep both.
    /// </summary>
    public const string Attached = "hud_attached";

    /// <summary>
    /// The four side keys are returned by SideKey: Right, Below and Left map to their own key. Each
    /// row's entry carries one {0} slot, which some languages place first, for example the Chinese
    /// "{0} 右侧".
    /// </summary>
    public const string SideRight = "hud_side_right";

    public const string SideBelow = "hud_side_below";

    public const string SideLeft = "hud_side_left";

    /// <summary>
    /// SideAbove is also SideKey's default arm, so any HudAttachSide value other than Right, Below
    /// or Left yields this key.
    /// </summary>
    public const string SideAbove = "hud_side_above";

    /// <summary>
    /// UnavailablePanel's rows are noun phrases; the English row is "an unavailable panel".
    /// NoAttachment is a complete phrase on its own.
    /// </summary>
    public const string UnavailablePanel = "hud_unavailable_panel";

    public const string NoAttachment = "hud_no_attachment";

    /// <summary>
    /// Help's English and most other rows are built from two string literals joined with +, yet
    /// each row counts as a single entry in the row's order.
    /// </summary>
    public const string Help = "hud_help";

    /// <summary>
    /// ResetFirst asks the player to reset before editing, whereas Unsupported reports that
    /// automatic layout is in use; they sit at different positions and must not be swapped.
    /// </summary>
    public const string ResetFirst = "hud_reset_first";

    public const string NothingToUndo = "hud_nothing_to_undo";

    public const string PanelUnavailable = "hud_panel_unavailable";

    /// <summary>
    /// StorageFailed, NotSaved and SaveFailed each carry one {0} slot. StorageUnavailable and Saved
    /// carry none.
    /// </summary>
    public const string StorageFailed = "hud_storage_failed";

    public const string Unsupported = "hud_unsupported";

    public const string StorageUnavailable = "hud_storage_unavailable";

    public const string NotSaved = "hud_not_saved";

    public const string Saved = "hud_saved";

    public const string SaveFailed = "hud_save_failed";

    /// <summary>Client-neutral keys to inject, in presentation order.</summary>
    public static IReadOnlyList<string> Keys => KeyOrder;

    /// <summary>The presentation key for one exact attachment side.</summary>
    public static string SideKey(HudAttachSide side) => side switch
    {
        HudAttachSide.Right => SideRight,
        HudAttachSide.Below => SideBelow,
        HudAttachSide.Left => SideLeft,
        _ => SideAbove,
    };

    /// <summary>Adds one column to a table being assembled; callers keep the fallback.</summary>
    internal static void AddTo(string language, Dictionary<string, string> table)
    {
        // Rows uses an ordinal comparer, so the language must match exactly; for example "english"
        // is not found and falls back to the English row. A null language makes
        // Dictionary.TryGetValue throw ArgumentNullException.
        var row = Rows.TryGetValue(language, out var known) ? known : Rows["English"];
        // The loop is driven by KeyOrder, so key i always receives row[i]. A row shorter than
        // KeyOrder's 45 entries throws IndexOutOfRangeException partway through, after some keys
        // have already been added. Extra trailing entries in a row are never read.
        for (var index = 0; index < KeyOrder.Length; index++)
        {
            // Dictionary.Add throws ArgumentException when the key is already present. The table
            // must therefore not already hold any of these keys, and calling AddTo twice on the
            // same table throws on the first key, Title.
            table.Add(KeyOrder[index], row[index]);
        }
    }

    /// <summary>
    /// This array defines the position of each key in every row of Rows and the order Keys reports.
    /// It currently lists 45 keys, matching each row's length. Static initializers run in text
    /// order, so this array is built before Rows; neither initializer reads the other.
    /// </summary>
    private static readonly string[] KeyOrder =
    {
        Title, Previous, Next, Show, Hide, Smaller, Larger, LessBackground, MoreBackground,
        ProductBackground, MoveLeft, MoveRight, MoveUp, MoveDown, AttachNext, ChangeEdge,
        Independent, GapLess, GapMore, Undo, AutomaticLayout, Visible, HiddenByMod, Placed,
        AutomaticPosition, Size, Background, ProductValue, Attached, SideRight, SideBelow,
        SideLeft, SideAbove, UnavailablePanel, NoAttachment, Help, ResetFirst, NothingToUndo,
        PanelUnavailable, StorageFailed, Unsupported, StorageUnavailable, NotSaved, Saved, SaveFailed,
    };

    /// <summary>
    /// Every key in the same order: title, navigation, remaining visibility, structured geometry/status text, and saving.
    /// Languages without a row fall back to the English row.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Rows = new(StringComparer.Ordinal)
    {
        ["English"] = new[]
        {
            "HUD layout", "Previous panel", "Next panel", "Show panel",
            "Hide panel", "Smaller", "Larger", "Less background", "More background",
            "Product background", "Move left", "Move right", "Move up", "Move down",
            "Attach to next", "Change edge", "Independent position", "Gap −", "Gap +",
            "Undo", "Automatic layout", "Panel is visible", "Hidden by its mod; layout cannot enable it",
            "Placed", "Automatic position", "size {0}", "background {0}", "product",
            "Attached {0} · gap {1}", "right of {0}", "below {0}", "left of {0}", "above {0}",
            "an unavailable panel", "No attachment",
            "Drag the selected panel background to move; drag its lower-right corner to resize. " +
            "Alt + arrows nudges. Escape closes this editor and cancels a drag.",
            "Reset unsupported saved layout explicitly before editing.", "Nothing to undo.",
            "That panel is not currently available.", "HUD layout storage unavailable: {0}",
            "Saved layout is unsupported; automatic layout is used. Reset explicitly to replace it.",
            "Layout storage is unavailable.", "Layout was not saved: {0}", "Saved locally.",
            "Layout save failed: {0}",
        },
        ["Spanish"] = new[]
        {
            "Diseño de la interfaz", "Panel anterior", "Panel siguiente", "Mostrar panel",
            "Ocultar panel", "Más pequeño", "Más grande", "Menos fondo", "Más fondo",
            "Fondo del mod", "Mover a la izquierda", "Mover a la derecha", "Mover arriba",
            "Mover abajo", "Unir al siguiente", "Cambiar borde", "Posición independiente",
            "Separación −", "Separación +", "Deshacer", "Diseño automático", "El panel está visible",
            "Oculto por su mod; el diseño no puede mostrarlo", "Colocado", "Posición automática",
            "tamaño {0}", "fondo {0}", "del mod", "Unido {0} · separación {1}",
            "a la derecha de {0}", "debajo de {0}", "a la izquierda de {0}", "encima de {0}", "un panel no disponible", "Sin unión",
            "Arrastra el fondo del panel seleccionado para moverlo; arrastra su esquina inferior derecha para cambiar su tamaño. " +
            "Alt + flechas lo desplaza poco a poco. Escape cierra este editor y cancela un arrastre.",
            "Restablece de forma explícita el diseño guardado no compatible antes de editar.", "No hay nada que deshacer.",
            "Ese panel no está disponible ahora.", "Almacenamiento del diseño de la interfaz no disponible: {0}",
            "El diseño guardado no es compatible; se usa el diseño automático. Restablécelo de forma explícita para sustituirlo.",
            "El almacenamiento del diseño no está disponible.", "El diseño no se guardó: {0}", "Guardado localmente.",
            "Error al guardar el diseño: {0}",
        },
        ["French"] = new[]
        {
            "Disposition de l'interface", "Panneau précédent", "Panneau suivant", "Afficher le panneau",
            "Masquer le panneau", "Plus petit", "Plus grand", "Moins de fond", "Plus de fond",
            "Fond du mod", "Déplacer à gauche", "Déplacer à droite", "Déplacer vers le haut",
            "Déplacer vers le bas", "Attacher au suivant", "Changer de bord", "Position indépendante",
            "Écart −", "Écart +", "Annuler", "Disposition automatique", "Le panneau est visible",
            "Masqué par son mod ; la disposition ne peut pas l'afficher", "Placé", "Position automatique",
            "taille {0}", "fond {0}", "du mod", "Attaché {0} · écart {1}", "à droite de {0}", "sous {0}", "à gauche de {0}", "au-dessus de {0}",
            "un panneau indisponible", "Aucune attache",
            "Faites glisser le fond du panneau sélectionné pour le déplacer ; faites glisser son coin inférieur droit pour le redimensionner. " +
            "Alt + flèches le décale. Échap ferme cet éditeur et annule un glissement.",
            "Réinitialisez explicitement la disposition enregistrée non prise en charge avant de la modifier.", "Rien à annuler.",
            "Ce panneau n'est pas disponible pour le moment.", "Stockage de la disposition de l'interface indisponible : {0}",
            "La disposition enregistrée n'est pas prise en charge ; la disposition automatique est utilisée. Réinitialisez explicitement pour la remplacer.",
            "Le stockage de la disposition est indisponible.", "La disposition n'a pas été enregistrée : {0}", "Enregistré localement.",
            "Échec de l'enregistrement de la disposition : {0}",
        },
        ["German"] = new[]
        {
            "HUD-Anordnung", "Vorheriges Feld", "Nächstes Feld", "Feld anzeigen",
            "Feld ausblenden", "Kleiner", "Größer", "Weniger Hintergrund", "Mehr Hintergrund",
            "Hintergrund der Mod", "Nach links", "Nach rechts", "Nach oben", "Nach unten",
            "An nächstes anheften", "Kante wechseln", "Freie Position", "Abstand −", "Abstand +",
            "Rückgängig", "Automatische Anordnung", "Feld ist sichtbar",
            "Von seiner Mod ausgeblendet; die Anordnung kann es nicht einblenden", "Platziert", "Automatische Position",
            "Größe {0}", "Hintergrund {0}", "Mod", "Angeheftet {0} · Abstand {1}",
            "rechts von {0}", "unter {0}", "links von {0}", "über {0}", "einem nicht verfügbaren Feld", "Nicht angeheftet",
            "Ziehe den Hintergrund des gewählten Felds, um es zu verschieben; ziehe seine untere rechte Ecke, um die Größe zu ändern. " +
            "Alt + Pfeiltasten verschiebt es schrittweise. Escape schließt diesen Editor und bricht ein Ziehen ab.",
            "Setze die nicht unterstützte gespeicherte Anordnung ausdrücklich zurück, bevor du sie bearbeitest.", "Nichts rückgängig zu machen.",
            "Dieses Feld ist gerade nicht verfügbar.", "Speicher der HUD-Anordnung nicht verfügbar: {0}",
            "Die gespeicherte Anordnung wird nicht unterstützt; die automatische Anordnung wird verwendet. Setze sie ausdrücklich zurück, um sie zu ersetzen.",
            "Der Speicher der Anordnung ist nicht verfügbar.", "Die Anordnung wurde nicht gespeichert: {0}", "Lokal gespeichert.",
            "Speichern der Anordnung fehlgeschlagen: {0}",
        },
        ["Russian"] = new[]
        {
            "Раскладка интерфейса", "Предыдущая панель", "Следующая панель", "Показать панель",
            "Скрыть панель", "Меньше", "Больше", "Меньше фона", "Больше фона", "Фон мода",
            "Сдвинуть влево", "Сдвинуть вправо", "Сдвинуть вверх", "Сдвинуть вниз",
            "Прикрепить к следующей", "Сменить край", "Свободное положение", "Отступ −", "Отступ +",
            "Отменить", "Автоматическая раскладка", "Панель видна",
            "Скрыта своим модом; раскладка не может её показать", "Размещена", "Автоматическое положение",
            "размер {0}", "фон {0}", "как в моде", "Прикреплена {0} · отступ {1}",
            "справа от {0}", "под {0}", "слева от {0}", "над {0}", "недоступной панели", "Не прикреплена",
            "Перетащите фон выбранной панели, чтобы переместить её; перетащите её правый нижний угол, чтобы изменить размер. " +
            "Alt + стрелки сдвигают её понемногу. Escape закрывает редактор и отменяет перетаскивание.",
            "Перед изменением явно сбросьте неподдерживаемую сохранённую раскладку.", "Нечего отменять.",
            "Эта панель сейчас недоступна.", "Хранилище раскладки интерфейса недоступно: {0}",
            "Сохранённая раскладка не поддерживается; используется автоматическая. Сбросьте её явно, чтобы заменить.",
            "Хранилище раскладки недоступно.", "Раскладка не сохранена: {0}", "Сохранено локально.",
            "Не удалось сохранить раскладку: {0}",
        },
        ["Chinese"] = new[]
        {
            "界面布局", "上一个面板", "下一个面板", "显示面板", "隐藏面板", "缩小",
            "放大", "减少背景", "增加背景", "模组背景", "左移", "右移", "上移", "下移",
            "附着到下一个", "更换边", "独立位置", "间距 −", "间距 +", "撤销",
            "自动布局", "面板可见", "已被其模组隐藏；布局无法显示它", "已放置", "自动位置", "大小 {0}", "背景 {0}", "模组默认",
            "附着于{0} · 间距 {1}", "{0} 右侧", "{0} 下方", "{0} 左侧", "{0} 上方",
            "不可用的面板", "未附着",
            "拖动所选面板的背景以移动；拖动其右下角以调整大小。Alt + 方向键微调。Esc 关闭此编辑器并取消拖动。",
            "编辑前请先明确重置不受支持的已保存布局。", "没有可撤销的操作。",
            "该面板当前不可用。", "界面布局存储不可用：{0}",
            "已保存的布局不受支持；正在使用自动布局。请明确重置以替换它。",
            "布局存储不可用。", "布局未保存：{0}", "已保存到本地。", "布局保存失败：{0}",
        },
        ["Korean"] = new[]
        {
            "HUD 배치", "이전 패널", "다음 패널", "패널 표시", "패널 숨기기", "작게",
            "크게", "배경 줄이기", "배경 늘리기", "모드 기본 배경", "왼쪽으로 이동", "오른쪽으로 이동",
            "위로 이동", "아래로 이동", "다음 패널에 붙이기", "가장자리 변경", "독립 위치",
            "간격 −", "간격 +", "실행 취소", "자동 배치", "패널이 보입니다",
            "해당 모드가 숨겼습니다. 배치에서 표시할 수 없습니다", "배치됨", "자동 위치", "크기 {0}",
            "배경 {0}", "모드 기본값", "{0}에 붙음 · 간격 {1}",
            "{0}의 오른쪽", "{0}의 아래", "{0}의 왼쪽", "{0}의 위", "사용할 수 없는 패널", "붙지 않음",
            "선택한 패널의 배경을 끌어 이동하고, 오른쪽 아래 모서리를 끌어 크기를 바꿉니다. " +
            "Alt + 방향키로 조금씩 옮깁니다. Esc는 이 편집기를 닫고 끌기를 취소합니다.",
            "편집하기 전에 지원되지 않는 저장된 배치를 직접 초기화하세요.", "실행 취소할 것이 없습니다.",
            "해당 패널은 지금 사용할 수 없습니다.", "HUD 배치 저장소를 사용할 수 없습니다: {0}",
            "저장된 배치가 지원되지 않아 자동 배치를 사용합니다. 바꾸려면 직접 초기화하세요.",
            "배치 저장소를 사용할 수 없습니다.", "배치가 저장되지 않았습니다: {0}", "로컬에 저장했습니다.",
            "배치 저장 실패: {0}",
        },
    };
}
