/*
 * Restyles the game's own menus, driven once per frame by Tick. Each panel-specific tick runs
 * every frame. At most every 0.2 seconds of unscaled time, a pass rediscovers the menu root
 * objects, disposes surfaces whose root vanished or changed, creates surfaces for newly active
 * roots, and refreshes each one with the theme switch and the dirty flag. Native decides whether a
 * transform belongs to a game-built menu, and Reserves builds on it to say whether an image lies
 * inside one of these panels. Initialize must run before Tick does anything. Shutdown unhooks the
 * look event, restores moved elements and disposes every surface.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static partial class KitNativeMenus
    {
        private static AchievementSurface achievements;
        /// <summary>
        /// Compared against the surface's Revision and DetailRevision; a mismatch makes
        /// TickAchievements call Rows or Details with these values.
        /// </summary>
        private static int achievementRevision, achievementDetailRevision;
        private static BookSurface skillsBook, textsBook;
        private static int skillsRevision, textsRevision, bookAppearanceGeneration;
        /// <summary>
        /// The character-select name label and arrow buttons currently displaced. A non-null
        /// movedName means the layout is applied.
        /// </summary>
        private static RectTransform movedName, movedLeft, movedRight;
        /// <summary>
        /// Anchored positions captured before the move; RestoreCharacterName writes them back.
        /// </summary>
        private static Vector2 nativeName, nativeLeft, nativeRight;
        /// <summary>
        /// Screen size the character-select layout was computed for. A different size forces a
        /// restore and a fresh layout.
        /// </summary>
        private static Vector2Int laidOutFor;
        /// <summary>
        /// initialized gates Tick, Reserves and DiscoverHosts. dirty asks the next throttled pass
        /// to refresh surfaces fully and is cleared at the end of that pass.
        /// </summary>
        private static bool initialized, dirty;
        /// <summary>
        /// Unscaled time before which Tick skips the host pass. Setting it to zero forces the pass
        /// on the next Tick.
        /// </summary>
        private static float next;
        /// <summary>
        /// Keeps MarkDropdownsChanged subscribed to KitLook.Changed at most once, however many
        /// settings roots register.
        /// </summary>
        private static bool dropdownHooked;
        private static int dropdownGeneration;
        private static FeedbackSurface feedbackSurface;
        private static InventoryGui inventoryHost;
        private static MapControls mapControls;
        private static int mapGeneration;
        private const float UnlockHoldX = 400f;
        private const float UnlockHoldY = -220f;
        private const float NoticeGap = 6f;
        private const float PlatePadX = 12f;
        private const float PlatePadY = 8f;
        private const string CompassPanel = "Cairn_Hud";
        private const string BadgePanel = "Tempest_Badge";
        private static AchievementUnlockPopup startingPopup;
        private static RectTransform rowText, rowIcon;
        private static Vector2 rowTextNative, rowIconNative;
        private static Vector2Int rowFor;
        private static float rowLeft, rowBottom, iconFromLeft, textFromLeft, cardWidth;
        private static Vector2 rowTextIcon, rowTextBare;
        private static string rowSeen;
        private static bool rowBare;
        private static UITooltip sharedTooltipOwner;
        private static GameObject sharedTooltipRoot, sharedTooltipPrefab;
        private static Image sharedTooltipPanel;
        private static ImageLook sharedTooltipLook;
        private static bool sharedTooltipRegistered, sharedTooltipStyled, sharedTooltipYielded;
        private static Color sharedTooltipColor;
        private static bool sharedTooltipRaycast;
        private static Sprite sharedTooltipOriginal;
        private static Material sharedTooltipMaterial;
        private static Image.Type sharedTooltipType;
        private static float sharedTooltipPpu, sharedTooltipNextComponents, sharedTooltipCaptureUntil;
        private static SplitSurface splitSurface;
        private static int splitGeneration;
        private static StoreSurface storeSurface;
        private static int storeRevision, storeGeneration;
        private static UITooltip tooltipOwner;
        private static GameObject tooltipRoot, tooltipPrefab;
        private static Image tooltipPanel;
        private static ImageLook tooltipLook;
        private static bool tooltipStyled, tooltipYielded, tooltipTinted;
        private static Color tooltipOriginalColor, tooltipAssignedColor;
        private static float tooltipCaptureUntil, tooltipPanelWidth, tooltipPanelHeight, tooltipCanvasWidth;
        private static TrophySurface trophies;
        private static int trophyRevision;
        private const float FadeInEnd = 0.6666667f;
        private const float FadeOutStart = 4f;
        private const float FadeOutEnd = 4.983f;
        private static VariantSurface variantSurface;
        internal static object AchievementsStatus => achievements?.Status;
        /// <summary>
        /// In headless mode gui is null, so any live surface is disposed and none is created.
        /// </summary>
        private static void TickAchievements()
        {
            InventoryGui gui = CyribexHeadless.AllowsUi ? InventoryGui.instance : null;
            AchievementsGui host = gui != null ? gui.m_achievementsPanel : null;
            // A panel that disappeared or was replaced by another instance invalidates the surface
            // bound to the old one.
            if (achievements != null && (host == null || achievements.Host != host))
            {
                achievements.Dispose(); achievements = null;
            }
            // A surface is built only for an active panel whose hierarchy passes Native.
            if (achievements == null && host != null && host.gameObject.activeInHierarchy &&
                Native(host.transform, host.gameObject)) achievements = new AchievementSurface(gui, host);
            if (achievements == null) return;
            if (achievements.Revision != achievementRevision) achievements.Rows(achievementRevision);
            if (achievements.DetailRevision != achievementDetailRevision) achievements.Details(achievementDetailRevision);
            // Styling is reapplied only while the panel is shown. An inactive panel keeps its
            // surface, so reopening it reuses the same surface.
            if (host != null && host.gameObject.activeInHierarchy) achievements.Apply(On);
        }
        private static void ShutdownAchievements() { achievements?.Dispose(); achievements = null; }
        private static bool ReservesAchievements(Image image)
        {
            InventoryGui gui = InventoryGui.instance;
            return gui != null && gui.m_achievementsPanel != null && image != null &&
                Native(image.transform, gui.m_achievementsPanel.gameObject);
        }
        private static bool NativeAchievementHost(AchievementsGui host)
        {
            return InventoryGui.instance != null && InventoryGui.instance.m_achievementsPanel == host;
        }
        /// <summary>
        /// Returns the Image on the child named backing under the child named panel. The result is
        /// null when root is null or when either name is missing or appears more than once among
        /// the direct children. For example, two children both named panel give null instead of a
        /// guess.
        /// </summary>
        private static Image AchievementBody(GameObject root, string panel, string backing)
        {
            if (root == null) return null;
            Transform panelChild = null, frame = null;
            foreach (Transform child in root.transform)
                if (child.name == panel)
                {
                    if (panelChild != null) return null;
                    panelChild = child;
                }
            if (panelChild == null) return null;
            foreach (Transform child in panelChild)
                if (child.name == backing)
                {
                    if (frame != null) return null;
                    frame = child;
                }
            return frame != null ? frame.GetComponent<Image>() : null;
        }
        /// <summary>
        /// A row matches the prefab when they have the same number of direct children and the same
        /// ordered component types, with Buttons and null entries dropped from both lists. Each
        /// child pair, taken by index, must also pass BookShape from depth zero. Dropping Buttons
        /// means a Button present on only one side does not break the match.
        /// </summary>
        private static bool AchievementRowShape(GameObject row, GameObject prefab)
        {
            if (prefab == null || row.transform.childCount != prefab.transform.childCount) return false;
            // Compare the component types (ignoring buttons) in order.
            Component[] liveComponents = row.GetComponents<Component>(),
                nativeComponents = prefab.GetComponents<Component>();
            var liveTypes = new List<Type>();
            var nativeTypes = new List<Type>();
            foreach (Component component in liveComponents)
                if (component != null && !(component is Button)) liveTypes.Add(component.GetType());
            foreach (Component component in nativeComponents)
                if (component != null && !(component is Button)) nativeTypes.Add(component.GetType());
            if (liveTypes.Count != nativeTypes.Count) return false;
            for (int index = 0; index < liveTypes.Count; index++)
                if (liveTypes[index] != nativeTypes[index]) return false;
            // The top-level children are paired by position without comparing names. BookShape
            // compares names only for deeper descendants.
            for (int child = 0; child < row.transform.childCount; child++)
                if (!BookShape(row.transform.GetChild(child), prefab.transform.GetChild(child), 0)) return false;
            return true;
        }
        /// <summary>
        /// Bumped on every look change so book surfaces can notice that their appearance is out of
        /// date.
        /// </summary>
        private static void MarkBooksChanged() { bookAppearanceGeneration++; }
        internal static object BooksStatus => new
        {
            skills = skillsBook?.Status,
            texts = textsBook?.Status
        };
        /// <summary>
        /// Each book surface is tied to a dialog GameObject. It is disposed when that dialog is
        /// gone or replaced, and created only while the dialog is active. Rows are re-read from
        /// reflected fields when the surface's revision differs from the stored one.
        /// </summary>
        private static void TickBooks()
        {
            // Outside UI mode, both books are torn down on every call.
            if (!CyribexHeadless.AllowsUi) { ShutdownBooks(); return; }
            InventoryGui gui = InventoryGui.instance;
            SkillsDialog skills = gui != null ? gui.m_skillsDialog : null;
            TextsDialog texts = gui != null ? gui.m_textsDialog : null;
            if (skillsBook != null && (skills == null || skillsBook.Root !=
                skills.gameObject)) { skillsBook.Dispose(); skillsBook = null; }
            if (textsBook != null && (texts == null || textsBook.Root !=
                texts.gameObject)) { textsBook.Dispose(); textsBook = null; }
            if (skillsBook == null && skills != null && skills.gameObject.activeInHierarchy)
                skillsBook = new BookSurface("inventory.skills", skills.gameObject, skills.m_listRoot,
                    skills.m_elementPrefab);
            if (textsBook == null && texts != null && texts.gameObject.activeInHierarchy)
                textsBook = new BookSurface("inventory.texts", texts.gameObject, texts.m_listRoot,
                    texts.m_elementPrefab);
            if (skillsBook != null)
            {
                if (skillsBook.Revision != skillsRevision)
                    skillsBook.Rows(skillRows?.GetValue(skills) as List<GameObject>, skillsRevision);
                skillsBook.Apply(On);
            }
            if (textsBook != null)
            {
                if (textsBook.Revision != textsRevision)
                {
                    var rows = new List<GameObject>();
                    var values = textRows?.GetValue(texts) as List<TextsDialog.TextInfo>;
                    if (values != null)
                        foreach (TextsDialog.TextInfo value in values) rows.Add(value.m_listElement);
                    // Null is passed when the text list could not be read, so an unreadable field
                    // is told apart from an empty list.
                    textsBook.Rows(values != null ? rows : null, textsRevision);
                }
                textsBook.Apply(On);
            }
        }
        private static void ShutdownBooks()
        {
            skillsBook?.Dispose(); textsBook?.Dispose();
            textsBook = null; skillsBook = null;
        }
        /// <summary>
        /// True for an image inside the skills or texts dialog whose path to that dialog passes
        /// BookNative.
        /// </summary>
        private static bool ReservesBooks(Image image)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || image == null) return false;
            return gui.m_skillsDialog != null && BookNative(image.transform, gui.m_skillsDialog.gameObject) ||
                gui.m_textsDialog != null && BookNative(image.transform, gui.m_textsDialog.gameObject);
        }
        /// <summary>
        /// Walks up from at, including at itself. A node named with the Saga_ prefix, met before
        /// the dialog root, excludes the transform. Reaching the root hands the decision to Native.
        /// A transform outside the root gives false.
        /// </summary>
        private static bool BookNative(Transform at, GameObject root)
        {
            for (Transform node = at; node != null; node = node.parent)
            {
                if (node.name.StartsWith("Saga_", StringComparison.Ordinal)) return false;
                if (node == root.transform) return Native(at, root);
            }
            return false;
        }
        /// <summary>
        /// Recursive structural match between a live object and its prefab. Both must have the same
        /// component count, the same component type at each index and no null component. Recursion
        /// deeper than 16 levels fails the match.
        /// </summary>
        private static bool BookShape(Transform live, Transform prefab, int depth)
        {
            if (depth > 16) return false;
            Component[] liveComponents = live.GetComponents<Component>(),
                prefabComponents = prefab.GetComponents<Component>();
            if (liveComponents.Length != prefabComponents.Length) return false;
            for (int i = 0; i < liveComponents.Length; i++)
            {
                if (liveComponents[i] == null || prefabComponents[i] == null ||
                    liveComponents[i].GetType() != prefabComponents[i].GetType())
                    return false;
            }
            // Live children that are this kit's text buttons are skipped. Every other live child
            // must match the next prefab child in order by name and shape, and every prefab child
            // must be used. For example, live [A, Crucible_native_text_button_x, B] against prefab
            // [A, B] matches, while live [A] fails the final count check.
            int child = 0;
            foreach (Transform at in live)
            {
                if (at.name.StartsWith("Crucible_native_text_button_", StringComparison.Ordinal) &&
                    at.GetComponent<KitNativeMenuTextButton>() != null) continue;
                if (child >= prefab.childCount) return false;
                Transform expected = prefab.GetChild(child++);
                if (at.name != expected.name || !BookShape(at, expected, depth + 1)) return false;
            }
            return child == prefab.childCount;
        }
        /// <summary>
        /// True for the three character-select rects moved by TickCharacterName, or for a rect the
        /// notice layout claims.
        /// </summary>
        public static bool OwnsLayout(RectTransform rect)
        {
            return rect != null &&
                (movedName != null && (rect == movedName || rect == movedLeft || rect == movedRight) ||
                 OwnsNoticeLayout(rect));
        }
        /// <summary>
        /// The layout is wanted only while the theme is on and the character-select screen is
        /// active with all four elements present. A change of screen size or of name label restores
        /// first. The layout is then rebuilt in the same call, because movedName is null again.
        /// </summary>
        private static void TickCharacterName()
        {
            FejdStartup start = FejdStartup.instance;
            bool wanted = On && start != null && start.m_csName != null &&
                start.m_csLeftButton != null && start.m_csRightButton != null && start.m_csStartButton != null &&
                start.m_characterSelectScreen != null && start.m_characterSelectScreen.activeInHierarchy;
            var current = new Vector2Int(Screen.width, Screen.height);
            if (movedName != null && (!wanted || movedName != start.m_csName.rectTransform || current != laidOutFor))
                RestoreCharacterName();
            if (!wanted || movedName != null) return;
            RectTransform name = start.m_csName.rectTransform;
            RectTransform left = (RectTransform)start.m_csLeftButton.transform;
            RectTransform right = (RectTransform)start.m_csRightButton.transform;
            // If an arrow is a child of the name label, moving the label would carry the arrow
            // with it, so the layout is skipped.
            if (left.IsChildOf(name) || right.IsChildOf(name)) return;
            movedName = name; movedLeft = left; movedRight = right; laidOutFor = current;
            nativeName = name.anchoredPosition;
            nativeLeft = left.anchoredPosition;
            nativeRight = right.anchoredPosition;
            // Lifts the name by its own height plus NoticeGap, in anchored units.
            name.anchoredPosition = nativeName + new Vector2(0f, name.rect.height + NoticeGap);
            RectTransform startButton = (RectTransform)start.m_csStartButton.transform;
            // Widths are converted to world units with lossyScale.x, because the arrows are placed
            // through world-space position.
            float startWidth = startButton.rect.width * startButton.lossyScale.x;
            float halfWidth = left.rect.width * left.lossyScale.x * 0.5f;
            Vector3 leftPos = left.position, rightPos = right.position;
            // Each arrow is centred half an arrow width outside the start button's edges, about
            // the arrows' old midpoint, and keeps its own y and z. For example, arrows at x 100
            // and 500 give a centre of 300. With a start width of 200 and an arrow width of 40,
            // left lands at 300 - 100 - 20 = 180 and right at 420. The left arrow's width is used
            // for both.
            float center = (leftPos.x + rightPos.x) * 0.5f;
            left.position = new Vector3(center - startWidth * 0.5f - halfWidth, leftPos.y, leftPos.z);
            right.position = new Vector3(center + startWidth * 0.5f + halfWidth, rightPos.y, rightPos.z);
        }
        /// <summary>
        /// Writes the captured anchored positions back and drops the references. With nothing
        /// moved, it only clears the fields.
        /// </summary>
        private static void RestoreCharacterName()
        {
            if (movedName != null) movedName.anchoredPosition = nativeName;
            if (movedLeft != null) movedLeft.anchoredPosition = nativeLeft;
            if (movedRight != null) movedRight.anchoredPosition = nativeRight;
            movedRight = null; movedLeft = null; movedName = null;
        }
        /// <summary>The theme switch for the game's own screens: the plugin is live and the look is on.</summary>
        public static bool On => KitAppearance.Active;
        /// <summary>
        /// Membership in the owned set. Shutdown clears that set.
        /// </summary>
        public static bool Owns(Image image) { return image != null && owned.Contains(image); }
        /// <summary>
        /// Always false before Initialize. DiscoverHosts runs first so the host set is current for
        /// this frame. The specific panels are checked before the generic test, which looks for any
        /// discovered host that contains the image along a native path.
        /// </summary>
        internal static bool Reserves(Image image)
        {
            if (!initialized || image == null) return false;
            DiscoverHosts();
            if (ReservesBooks(image) || ReservesDropdowns(image) || ReservesSplit(image) ||
                ReservesStore(image) || ReservesTrophies(image) || ReservesMap(image) ||
                ReservesAchievements(image) || ReservesVariant(image) || ReservesFeedback(image)) return true;
            foreach (GameObject root in hosts.Values)
                if (root != null && image.transform.IsChildOf(root.transform) && Native(image.transform, root))
                    return true;
            return false;
        }
        /// <summary>
        /// Maps each startup field name to an id made from startup. plus the name without its first
        /// two characters. For example, a key m_abc becomes startup.abc.
        /// </summary>
        private static Dictionary<string, string> HostIds()
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in startupFields.Keys)
                result.Add(name, "startup." + name.Substring(2));
            return result;
        }
        /// <summary>
        /// Builds an anonymous snapshot for diagnostics. A surface whose root is gone reports an
        /// empty root name and inactive.
        /// </summary>
        internal static object Status
        {
            get
            {
                var values = new List<object>();
                foreach (KeyValuePair<string, Surface> item in surfaces)
                    values.Add(new
                    {
                        id = item.Key,
                        root = item.Value.Root != null ? item.Value.Root.name : "",
                        active = item.Value.Root != null && item.Value.Root.activeInHierarchy,
                        images = item.Value.Images,
                        buttons = item.Value.Buttons,
                        labels = item.Value.Labels,
                        switches = item.Value.Switches
                    });
                return new
                {
                    initialized,
                    enabled = On,
                    hosts = values.ToArray(),
                    inventory = InventoryStatus,
                    books = BooksStatus,
                    dropdowns = DropdownStatus,
                    split = SplitStatus,
                    store = StoreStatus,
                    trophies = TrophiesStatus,
                    achievements = AchievementsStatus,
                    variant = VariantStatus,
                    feedback = FeedbackStatus,
                    map = MapStatus,
                    sharedTooltip = SharedTooltipStatus,
                    noticeLayout = NoticeLayoutStatus
                };
            }
        }
        /// <summary>
        /// Looks up each named instance field, public or not. A missing field is stored as null,
        /// which callers absorb with null-conditional access. A repeated name makes Dictionary.Add
        /// throw.
        /// </summary>
        private static Dictionary<string, FieldInfo> Fields(Type type, params string[] names)
        {
            var result = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
            foreach (string name in names)
                result.Add(name, type.GetField(name,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
            return result;
        }
        /// <summary>
        /// Does nothing when already initialized or when UI is not allowed. Setting dirty and a
        /// zero next makes the first Tick do a full pass.
        /// </summary>
        public static void Initialize()
        {
            if (initialized || !CyribexHeadless.AllowsUi) return;
            initialized = dirty = true;
            next = 0f;
            KitLook.Changed += Changed;
        }
        /// <summary>
        /// Any look change forces a full refresh on the next Tick and bumps each generation counter
        /// that surfaces compare against.
        /// </summary>
        private static void Changed()
        {
            dirty = true;
            next = 0f;
            MarkBooksChanged();
            MarkSplitChanged();
            MarkStoreChanged();
            MarkMapChanged();
        }
        public static void Tick()
        {
            // Does nothing before Initialize or while the plugin is inactive.
            if (!initialized || !CrucibleUiPlugin.Active) return;
            TickTooltip();
            TickSharedTooltip();
            TickBooks();
            TickDropdowns();
            TickSplit();
            TickStore();
            TickTrophies();
            TickAchievements();
            TickVariant();
            TickFeedback();
            TickCharacterName();
            TickNoticeLayout();
            // Everything below runs at most every 0.2 seconds of unscaled time, so it continues
            // while the game is paused.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.2f;
            DiscoverHosts();
            // Stale ids are gathered first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            var stale = new List<string>();
            foreach (KeyValuePair<string, Surface> item in surfaces)
                if (!hosts.TryGetValue(item.Key, out GameObject root) || root != item.Value.Root)
                    stale.Add(item.Key);
            foreach (string id in stale) { surfaces[id].Dispose(); surfaces.Remove(id); }
            foreach (KeyValuePair<string, GameObject> item in hosts)
            {
                if (!surfaces.TryGetValue(item.Key, out Surface surface))
                {
                    // New surfaces are created only for active roots, but an existing surface is
                    // refreshed even while its root is inactive.
                    if (!item.Value.activeInHierarchy) continue;
                    surface = new Surface(item.Value); surfaces.Add(item.Key, surface);
                }
                surface.Refresh(On, dirty);
            }
            TickInventory();
            TickMap();
            // Cleared only after a throttled pass, so a change arriving between passes still
            // reaches the surfaces.
            dirty = false;
        }
        /// <summary>
        /// Adds the root only when it neither contains nor lies inside an existing host. This keeps
        /// host trees disjoint. It depends on running after the startup fields have been
        /// registered.
        /// </summary>
        private static void AdmitStandalone(string id, GameObject root)
        {
            if (root == null) return;
            foreach (GameObject existing in hosts.Values)
                if (existing != null && (root.transform.IsChildOf(existing.transform) ||
                    existing.transform.IsChildOf(root.transform))) return;
            hosts[id] = root;
        }
        private static void DiscoverHosts()
        {
            // Runs at most once per frame. The frame number guards repeated calls from Reserves
            // and Native.
            if (!initialized || discovered == Time.frameCount) return;
            discovered = Time.frameCount;
            // The host set is rebuilt from scratch, so a destroyed or missing menu disappears on
            // the next discovery.
            hosts.Clear();
            FejdStartup start = FejdStartup.instance;
            if (start != null)
            {
                foreach (var item in startupFields)
                    if (item.Value?.GetValue(start) is GameObject root && root != null) hosts[startupHostIds[item.Key]] = root;
                if (start.m_serverOptions != null) hosts["startup.serverOptions"] = start.m_serverOptions.gameObject;
                AdmitStandalone("startup.manageSavesMenu",
                    start.m_manageSavesMenu != null ? start.m_manageSavesMenu.gameObject : null);
                AdmitStandalone("startup.eulaWindow",
                    start.m_eulaWindow != null ? start.m_eulaWindow.m_window : null);
            }
            Menu pause = Menu.instance;
            if (pause != null)
            {
                // The pause menu's root is taken as the parent of its settings button.
                Transform pauseRoot = pause.m_settingsButton != null ? pause.m_settingsButton.transform.parent : null;
                if (pauseRoot != null) hosts["pause.menu"] = pauseRoot.gameObject;
                if (pauseSettings?.GetValue(pause) is GameObject settings && settings != null) hosts["pause.settings"] = settings;
            }
        }
        /// <summary>
        /// Unsubscribes first so a look change cannot mark state during teardown. Resetting
        /// discovered to -1 makes the next discovery run after a later Initialize.
        /// </summary>
        public static void Shutdown()
        {
            KitLook.Changed -= Changed;
            RestoreCharacterName();
            ShutdownNoticeLayout(); ShutdownInventory(); ShutdownTooltip();
            ShutdownSharedTooltip(); ShutdownBooks(); ShutdownDropdowns(); ShutdownSplit();
            ShutdownStore(); ShutdownTrophies(); ShutdownAchievements(); ShutdownVariant();
            ShutdownFeedback(); ShutdownMap();
            foreach (Surface surface in surfaces.Values) surface.Dispose();
            surfaces.Clear(); hosts.Clear(); owned.Clear();
            initialized = dirty = false; discovered = -1;
        }
        /// <summary>
        /// The result is cached per assembly. An assembly counts as native when it is the one
        /// defining Menu, when its name starts with Unity, or when it has one of three exact names.
        /// </summary>
        private static bool NativeAssembly(Assembly assembly)
        {
            if (nativeAssemblies.TryGetValue(assembly, out bool result)) return result;
            string name = assembly.GetName().Name;
            result = assembly == typeof(Menu).Assembly || name.StartsWith("Unity", StringComparison.Ordinal) ||
                name == "gui_framework" || name == "assembly_utils" || name == "assembly_guiutils";
            nativeAssemblies[assembly] = result;
            return result;
        }
        /// <summary>
        /// Walks from the transform up to root. It fails on any node that is a different discovered
        /// host, because that node belongs to its own nested host. It also fails on any node named
        /// with the Crucible_ or Cyribex_ prefix, or carrying a component from a non-native
        /// assembly. It succeeds on reaching root, and gives false when root is never reached.
        /// </summary>
        private static bool Native(Transform transform, GameObject root)
        {
            if (transform == null || root == null) return false;
            DiscoverHosts();
            for (Transform node = transform; node != null; node = node.parent)
            {
                if (node != root.transform)
                    foreach (GameObject host in hosts.Values)
                        if (host != null && host != root && node == host.transform) return false;
                // Crucible is never part of a vanilla menu's layout.
                if (node.name.StartsWith("Crucible_", StringComparison.Ordinal) ||
                    node.name.StartsWith("Cyribex_", StringComparison.Ordinal)) return false;
                // The shared list is refilled for each node and cleared on every exit, so it holds
                // no component references between calls.
                node.GetComponents(nativeComponents);
                foreach (MonoBehaviour component in nativeComponents)
                {
                    if (component == null) continue;
                    if (!NativeAssembly(component.GetType().Assembly))
                    {
                        nativeComponents.Clear(); return false;
                    }
                }
                nativeComponents.Clear();
                if (node == root.transform) return true;
            }
            return false;
        }
        /// <summary>
        /// Only a root carrying a Settings component qualifies, and nothing happens until
        /// dropdownPopup exists. Inactive children are included.
        /// </summary>
        private static void RegisterSettingsDropdowns(GameObject root)
        {
            Settings settings = root != null ? root.GetComponent<Settings>() : null;
            if (settings == null || dropdownPopup == null) return;
            if (!dropdownHooked)
            {
                dropdownHooked = true;
                KitLook.Changed += MarkDropdownsChanged;
            }
            foreach (GuiDropdown component in root.GetComponentsInChildren<GuiDropdown>(true))
            {
                // A dropdown is skipped unless both it and its template are native to root and its
                // nearest Settings is this root's own. Already-registered dropdowns are skipped
                // too.
                if (!Native(component.transform, root) || component.template == null ||
                    !Native(component.template, root) || component.GetComponentInParent<Settings>(true) != settings ||
                    settingsDropdowns.ContainsKey(component)) continue;
                settingsDropdowns.Add(component, new SettingsDropdown(root, component));
            }
        }
        private static void MarkDropdownsChanged() { dropdownGeneration++; }
        /// <summary>
        /// Native, except for nodes inside a registered dropdown's template or popup under the same
        /// root. Those nodes are left to the SettingsDropdown that wraps them.
        /// </summary>
        private static bool SurfaceNative(Transform node, GameObject root)
        {
            if (!Native(node, root)) return false;
            foreach (SettingsDropdown dropdown in settingsDropdowns.Values)
                if (dropdown.Root == root && ((dropdown.Template != null &&
                    node.IsChildOf(dropdown.Template)) || (dropdown.Popup != null &&
                    node.IsChildOf(dropdown.Popup.transform)))) return false;
            return true;
        }
        /// <summary>
        /// Entries whose dropdown or root was destroyed, or whose dropdown no longer passes Native,
        /// are disposed. The rest are ticked. Removal waits until after enumeration.
        /// </summary>
        private static void TickDropdowns()
        {
            obsoleteDropdowns.Clear();
            foreach (KeyValuePair<TMP_Dropdown, SettingsDropdown> item in settingsDropdowns)
                if (item.Key == null || item.Value.Root == null ||
                    !Native(item.Key.transform, item.Value.Root))
                {
                    item.Value.Dispose(); obsoleteDropdowns.Add(item.Key);
                }
                else item.Value.Tick();
            foreach (TMP_Dropdown key in obsoleteDropdowns) settingsDropdowns.Remove(key);
            obsoleteDropdowns.Clear();
        }
        /// <summary>
        /// Disposes every wrapper and drops the look-change subscription only if it was made.
        /// </summary>
        private static void ShutdownDropdowns()
        {
            foreach (SettingsDropdown dropdown in settingsDropdowns.Values) dropdown.Dispose();
            settingsDropdowns.Clear(); obsoleteDropdowns.Clear();
            if (dropdownHooked) KitLook.Changed -= MarkDropdownsChanged;
            dropdownHooked = false;
        }
    }
}
