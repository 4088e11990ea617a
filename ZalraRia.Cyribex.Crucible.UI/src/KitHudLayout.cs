/*
 * Keeps a registry of HUD panels keyed by "owner/id" and stores each panel's placement and
 * appearance as an encoded string in a hidden local config entry. Every Tick moves panels that
 * have a placement or explicit scale to the position resolved for them on their root canvas. Plans
 * are cached per canvas and recomputed only when the canvas size or a panel's node changes. An
 * editor window changes the selected panel through buttons, Alt+arrow nudges and pointer drag or
 * resize, saving through Commit with a bounded undo stack. All state is static: Initialize
 * supplies the config (panels registered earlier are bound then), and Shutdown clears everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class KitHudLayout
    {
        /// <summary>
        /// Set by Initialize and cleared by Shutdown; while null, records stay unbound, Commit
        /// refuses to save and OpenEditor does nothing.
        /// </summary>
        static ConfigFile config;
        static IDisposable menu;
        static KitWindow editor;
        /// <summary>
        /// Key of the record shown in the editor; an empty or stale key is replaced by the
        /// ordinally first key when the editor opens or ticks.
        /// </summary>
        static string selected = "";
        static TMP_Text detail;
        static TMP_Text feedback;
        static KitToggle visibleSwitch;
        /// <summary>
        /// Drag state for the one drag in progress: the record, its state before the drag, the
        /// pointer and panel start points in top-left canvas coordinates, and the scale the drag
        /// began from.
        /// </summary>
        static Record dragRecord;
        static HudLayoutState dragBefore;
        static Vector2 dragStart;
        static Vector2 panelStart;
        static float startScale;
        /// <summary>
        /// True when the drag began in the panel's bottom-right 20-unit corner, so pointer movement
        /// changes scale instead of position.
        /// </summary>
        static bool resizing;
        /// <summary>
        /// Counts plan resolutions done in Tick; it rises only when a canvas plan was dirty.
        /// </summary>
        internal static long ResolutionPasses { get; private set; }
        /// <summary>
        /// Records by key, records by panel, and live, which fixes the iteration order for Tick and
        /// screen-rect queries; all three are updated together on register, unregister and
        /// shutdown.
        /// </summary>
        static readonly Dictionary<string, Record> records = new Dictionary<string, Record>(StringComparer.Ordinal);
        static readonly Dictionary<KitHudPanel, Record> byPanel = new Dictionary<KitHudPanel, Record>();
        static readonly List<Record> live = new List<Record>();
        /// <summary>
        /// Cached layout plans per root canvas; cleared whenever a registration or a panel's canvas
        /// changes, and rebuilt lazily in Tick.
        /// </summary>
        static readonly Dictionary<RectTransform, CanvasPlan> plans = new Dictionary<RectTransform, CanvasPlan>();
        /// <summary>
        /// Snapshot of what the editor text last showed, so TickEditor rebuilds the labels only
        /// when the record, state object, product visibility or message changes.
        /// </summary>
        static Record shownRecord;
        static HudLayoutState shownState;
        static bool shownProductVisible;
        static string shownMessage;
        static string message = "";
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, reused by every method that reads corners.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// State presented for panels that have no record.
        /// </summary>
        static readonly HudLayoutState automatic = new HudLayoutState();
        /// <summary>
        /// Previous states for undo, newest last; Remember drops the oldest once there are more
        /// than 40.
        /// </summary>
        static readonly List<Undo> undo = new List<Undo>();
        /// <summary>
        /// Per-panel bookkeeping: its config entry and change handler, the cached parent and root
        /// canvas, the last layout node built for it, and its current state.
        /// </summary>
        sealed class Record
        {
            internal string Key;
            internal KitHudPanel Panel;
            internal ConfigEntry<string> Entry;
            internal EventHandler Changed;
            internal Transform Parent;
            internal RectTransform Canvas;
            internal HudLayoutNode Node;
            internal HudLayoutState State = new HudLayoutState();
            /// <summary>
            /// False when the stored string could not be decoded; editing is then refused until the
            /// panel is reset to automatic.
            /// </summary>
            internal bool Readable = true;
        }
        /// <summary>
        /// Layout plan for one root canvas: the size it was built for, one node per panel on it,
        /// and the resolved positions. Dirty forces Tick to resolve again.
        /// </summary>
        sealed class CanvasPlan
        {
            internal float Width;
            internal float Height;
            internal readonly Dictionary<string, HudLayoutNode> Nodes = new Dictionary<string, HudLayoutNode>(StringComparer.Ordinal);
            internal readonly Dictionary<string, HudLayoutPosition> Positions = new Dictionary<string, HudLayoutPosition>(StringComparer.Ordinal);
            internal bool Dirty = true;
        }
        /// <summary>
        /// One undo step: the key of the panel and a copy of the state to restore.
        /// </summary>
        sealed class Undo
        {
            internal string Key;
            internal HudLayoutState State;
        }
        /// <summary>
        /// Builds the storage key, throwing unless both parts are 1 to 128 letters, digits, dots,
        /// underscores or hyphens. For example "my.mod" and "hp-bar" give "my.mod/hp-bar"; since
        /// neither part may contain '/', the first slash always splits owner from id.
        /// </summary>
        static string Key(string owner, string id)
        {
            Func<string, bool> Valid = value => !string.IsNullOrEmpty(value)
                && value.Length <= 128
                && value.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-');
            if (!Valid(owner) || !Valid(id))
                throw new ArgumentException("HUD owner/id requires letters, numbers, dots, underscores or hyphens.");
            return owner + "/" + id;
        }

        /// <summary>
        /// Runs only Key's validation, so callers can check an owner/id pair before registering;
        /// the built key is discarded.
        /// </summary>
        internal static void ValidateIdentity(string owner, string id) => Key(owner, id);

        /// <summary>
        /// Accepts only one ConfigFile until Shutdown; passing the same file again just rebinds.
        /// Records registered before Initialize are bound here, and the menu entry is registered
        /// once and shown only while some panel root still exists.
        /// </summary>
        public static void Initialize(ConfigFile configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (config != null && config != configuration)
                throw new InvalidOperationException("HUD layout configuration already belongs to another host.");
            config = configuration;
            foreach (Record record in records.Values)
                TryBind(record);
            if (menu == null)
                menu = CyribexMenu.Register("crucible.hud-layout", "HUD layout", OpenEditor,
                    () => records.Values.Any(r => r.Panel.Root != null), 25);
        }

        /// <summary>
        /// Registering a key that already exists replaces the old record: any drag is cancelled,
        /// its change handler removed, it leaves both indexes and the live list, and its panel is
        /// reset to a default, non-editing presentation. Plans are cleared because the set of
        /// panels changed, and a drag component is added to the root so pointer events reach this
        /// class.
        /// </summary>
        internal static void Register(KitHudPanel panel, string owner, string id)
        {
            string key = Key(owner, id);
            if (records.TryGetValue(key, out Record old))
            {
                CancelDrag();
                Unbind(old);
                byPanel.Remove(old.Panel);
                live.Remove(old);
                old.Panel.Present(new HudLayoutState(), false);
            }
            Record record = new Record { Key = key, Panel = panel };
            records[key] = record;
            byPanel[panel] = record;
            live.Add(record);
            plans.Clear();
            if (config != null) TryBind(record);
            panel.Root.gameObject.AddComponent<KitHudLayoutDrag>().Panel = panel;
            Apply(panel);
        }

        /// <summary>
        /// Unbinds first so a rebind never leaves two handlers attached. The handler re-reads the
        /// entry on any change to it, and the final Read loads the stored value at once.
        /// </summary>
        static void Bind(Record record)
        {
            Unbind(record);
            record.Entry = CyribexConfig.BindHidden(
                config, "HUD Layout", record.Key, "",
                "Local HUD placement and appearance; use the HUD layout editor to change or return to automatic.",
                ConfigScope.Local);
            record.Changed = (sender, args) => Read(record);
            record.Entry.SettingChanged += record.Changed;
            Read(record);
        }

        /// <summary>
        /// On failure the entry is dropped, so Commit reports storage as unavailable for this
        /// record, and the error text becomes the editor message.
        /// </summary>
        static void TryBind(Record record)
        {
            try { Bind(record); }
            catch (Exception ex)
            {
                Unbind(record);
                record.Entry = null;
                message = F("hud_storage_failed", ex.Message);
            }
        }

        /// <summary>
        /// Cancels a drag of this record first, since the drag preview would otherwise overwrite
        /// the newly read value. Whatever state TryDecode produces is kept even when decoding
        /// fails; Readable records the failure.
        /// </summary>
        static void Read(Record record)
        {
            if (dragRecord == record) CancelDrag();
            record.Readable = HudLayoutRules.TryDecode(record.Entry.Value, out HudLayoutState state);
            record.State = state;
            if (!record.Readable) message = T("hud_unsupported");
            Apply(record.Panel);
        }

        /// <summary>
        /// Detaches the change handler but keeps the entry itself.
        /// </summary>
        static void Unbind(Record record)
        {
            if (record.Entry != null && record.Changed != null)
                record.Entry.SettingChanged -= record.Changed;
            record.Changed = null;
        }

        /// <summary>
        /// Unknown panels are ignored. The panel's presentation is left as it is, and undo entries
        /// for its key stay until UndoLast reaches and drops them.
        /// </summary>
        internal static void Unregister(KitHudPanel panel)
        {
            if (!byPanel.TryGetValue(panel, out Record record)) return;
            if (dragRecord == record) CancelDrag();
            Unbind(record);
            records.Remove(record.Key);
            byPanel.Remove(panel);
            live.Remove(record);
            plans.Clear();
        }

        /// <summary>
        /// Presents the record's state, or the automatic default when the panel is not registered;
        /// the editing flag is true only for the selected panel while the editor is open and no
        /// almanac dialog is active.
        /// </summary>
        internal static void Apply(KitHudPanel panel)
        {
            byPanel.TryGetValue(panel, out Record record);
            panel.Present(record?.State ?? automatic, record != null && IsEditing(record));
        }

        /// <summary>
        /// Returns the cached root canvas of a registered panel, looking it up again when the
        /// panel's parent changed or the cached canvas is gone; a lookup clears every plan because
        /// nodes may now belong to another canvas. Unregistered panels and destroyed roots give
        /// null.
        /// </summary>
        static RectTransform CanvasOf(KitHudPanel panel)
        {
            if (panel.Root == null) return null;
            if (byPanel.TryGetValue(panel, out Record record))
            {
                if (record.Parent != panel.Root.parent || record.Canvas == null)
                {
                    Canvas canvas = panel.Root.GetComponentInParent<Canvas>();
                    record.Parent = panel.Root.parent;
                    record.Canvas = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
                    plans.Clear();
                }
                return record.Canvas;
            }
            return null;
        }

        /// <summary>
        /// Converts a world point into canvas units measured from the canvas's top-left corner with
        /// y growing downward. For a canvas rect from (-960,-540) to (960,540), the local point
        /// (0,0) becomes (960,540).
        /// </summary>
        static Vector2 Point(RectTransform canvas, Vector3 world)
        {
            Vector3 local = canvas.InverseTransformPoint(world);
            return new Vector2(local.x - canvas.rect.xMin, canvas.rect.yMax - local.y);
        }

        /// <summary>
        /// Gets or creates the plan for this canvas and marks it dirty when the canvas size
        /// changed. Each live record on the canvas gets a node holding its automatic position
        /// (AutomaticPosition read as a top-left offset inside the parent, converted to canvas
        /// units), its current size from corners 1 and 3, and whether it can be used; a node is
        /// replaced and the plan marked dirty only when one of these or the state object differs.
        /// </summary>
        static Dictionary<string, HudLayoutNode> Nodes(RectTransform canvas)
        {
            if (!plans.TryGetValue(canvas, out CanvasPlan plan))
            {
                plan = new CanvasPlan();
                plans.Add(canvas, plan);
            }
            if (plan.Width != canvas.rect.width || plan.Height != canvas.rect.height)
            {
                plan.Width = canvas.rect.width; plan.Height = canvas.rect.height; plan.Dirty = true;
            }
            foreach (Record record in live)
            {
                KitHudPanel panel = record.Panel;
                if (panel.Root == null || record.Canvas != canvas) continue;
                RectTransform parent = panel.Root.parent as RectTransform;
                if (parent == null) continue;
                Vector2 natural = panel.AutomaticPosition;
                Vector2 point = Point(canvas,
                    parent.TransformPoint(new Vector3(parent.rect.xMin + natural.x, parent.rect.yMax - natural.y, 0)));
                panel.Root.GetWorldCorners(corners);
                Vector2 topLeft = Point(canvas, corners[1]), bottomRight = Point(canvas, corners[3]);
                float width = Mathf.Abs(bottomRight.x - topLeft.x), height = Mathf.Abs(bottomRight.y - topLeft.y);
                bool available = panel.ProductVisible && panel.Root.parent.gameObject.activeInHierarchy;
                HudLayoutNode node = record.Node;
                // State is compared by reference: Commit, Read and drag moves assign a new state
                // object, so any of them forces a new node.
                if (!plan.Nodes.ContainsKey(record.Key) || node == null || node.State != record.State
                    || !Mathf.Approximately(node.AutomaticX, point.x) || !Mathf.Approximately(node.AutomaticY, point.y)
                    || !Mathf.Approximately(node.Width, width) || !Mathf.Approximately(node.Height, height)
                    || node.Available != available)
                {
                    record.Node = new HudLayoutNode(record.Key, record.State, point.x, point.y, width, height, available);
                    plan.Nodes[record.Key] = record.Node;
                    plan.Dirty = true;
                }
            }
            return plan.Nodes;
        }

        /// <summary>
        /// Runs once per frame. The first pass walks live backward because Unregister removes
        /// entries while iterating; it refreshes each panel's presentation and cached canvas.
        /// </summary>
        public static void Tick()
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Record record = live[i];
                if (record.Panel.Root == null) { Unregister(record.Panel); continue; }
                Apply(record.Panel);
                CanvasOf(record.Panel);
            }
            // Ensures a plan exists for every canvas in use, since CanvasOf may just have cleared
            // them all.
            for (int i = 0; i < live.Count; i++)
            {
                RectTransform canvas = live[i].Canvas;
                if (canvas != null && !plans.ContainsKey(canvas)) plans.Add(canvas, new CanvasPlan());
            }
            foreach (KeyValuePair<RectTransform, CanvasPlan> item in plans)
            {
                RectTransform canvas = item.Key;
                CanvasPlan plan = item.Value;
                Dictionary<string, HudLayoutNode> nodes = Nodes(canvas);
                // Only nodes with a placement or an explicit scale receive a resolved position;
                // the others keep the position their own code gives them.
                if (plan.Dirty)
                {
                    plan.Positions.Clear();
                    foreach (HudLayoutNode node in nodes.Values)
                        if (node.State.Placed || node.State.Scale > 0f)
                            plan.Positions[node.Key] = HudLayoutRules.Resolve(
                                node.Key, nodes, plan.Width, plan.Height);
                    plan.Dirty = false;
                    ResolutionPasses++;
                }
            }
            // Moves each resolved panel by converting its top-left canvas position back to world
            // space, the inverse of Point. Moves under 0.01 units are skipped so the transform is
            // not rewritten every frame.
            for (int i = 0; i < live.Count; i++)
            {
                Record record = live[i];
                RectTransform canvas = record.Canvas;
                if (canvas == null || !plans.TryGetValue(canvas, out CanvasPlan plan)
                    || !plan.Positions.TryGetValue(record.Key, out HudLayoutPosition position)) continue;
                Vector3 desired = canvas.TransformPoint(
                    new Vector3(canvas.rect.xMin + position.X, canvas.rect.yMax - position.Y, 0));
                if ((record.Panel.Root.position - desired).sqrMagnitude > 0.0001f)
                    record.Panel.Root.position = desired;
            }
            TickEditor();
        }

        /// <summary>
        /// Saves a state through the config amend call. Without an entry or with a state the rules
        /// reject, it only sets a message and skips the final Apply. A refused amend or an
        /// exception restores the previous state; success stores a copy, so later changes to the
        /// caller's object have no effect, and pushes the old state for undo unless remember is
        /// false. The panel is re-presented whichever way the try ends.
        /// </summary>
        static bool Commit(Record record, HudLayoutState state, bool remember = true)
        {
            if (record.Entry == null || !HudLayoutRules.Valid(state))
            {
                message = T("hud_storage_unavailable");
                return false;
            }
            HudLayoutState old = record.State.Copy();
            try
            {
                ConfigAmendResult result = CyribexConfig.Amend(
                    record.Entry, "com.cyribex.crucible.ui", ConfigScope.Local,
                    HudLayoutRules.Encode(state), null, true);
                if (!result.Applied)
                {
                    message = F("hud_not_saved", result.Decision.ToString());
                    record.State = old;
                    return false;
                }
                record.State = state.Copy();
                if (remember) Remember(record, old);
                message = T("hud_saved");
                return true;
            }
            catch (Exception ex)
            {
                record.State = old;
                message = F("hud_save_failed", ex.Message);
                return false;
            }
            finally
            {
                Apply(record.Panel);
            }
        }

        /// <summary>
        /// Cancels any drag, destroys the editor and menu entry, returns surviving panels to the
        /// default presentation and empties every collection; clearing config lets a later
        /// Initialize accept a different file.
        /// </summary>
        public static void Shutdown()
        {
            CancelDrag();
            DestroyEditor();
            menu?.Dispose();
            menu = null;
            foreach (Record record in records.Values)
            {
                Unbind(record);
                if (record.Panel.Root != null) record.Panel.Present(new HudLayoutState(), false);
            }
            records.Clear();
            byPanel.Clear();
            live.Clear();
            plans.Clear();
            undo.Clear();
            config = null;
        }

        static string T(string key) => KitText.Text(key, CrucibleUiPlugin.Language);
        static string F(string key, params object[] arguments) => KitText.Format(key, CrucibleUiPlugin.Language, null, arguments);

        /// <summary>
        /// The selected record, or null when the key is empty or no longer registered.
        /// </summary>
        static Record Selected => records.TryGetValue(selected, out Record value) ? value : null;

        /// <summary>
        /// Shows the root object's name with underscores as spaces, prefixed with the owner's
        /// product name when metadata can be found for the part of the key before the slash.
        /// </summary>
        static string PanelName(Record record)
        {
            string name = record.Panel.Root.name.Replace('_', ' ');
            string owner = record.Key.Substring(0, record.Key.IndexOf('/'));
            if (Plugin.IsReady && Plugin.Services.TryGetMetadata(owner, out ProductMetadata meta))
                return meta.Name + " · " + name;
            return name;
        }

        static bool IsEditing(Record record) => editor != null && editor.IsOpen
            && record.Key == selected && KitAlmanacDialog.Active == null;

        /// <summary>
        /// Needs a config and at least one panel. An editor whose panel object has been destroyed
        /// is thrown away and rebuilt, and a missing selection falls back to the ordinally first
        /// key.
        /// </summary>
        public static void OpenEditor()
        {
            if (config == null || records.Count == 0) return;
            if (editor != null && editor.Panel == null) DestroyEditor();
            if (editor == null) BuildEditor();
            if (editor == null) return;
            if (!records.ContainsKey(selected))
                selected = records.Keys.OrderBy(k => k, StringComparer.Ordinal).First();
            editor.Open();
        }

        /// <summary>
        /// Lays out a fixed 640 by 570 window; the last two numbers of each Button call are its
        /// column and row for focus navigation. Closing cancels any drag and re-presents every
        /// panel so editing presentation ends.
        /// </summary>
        static void BuildEditor()
        {
            editor = KitWindow.Create("hud-layout", new Vector2(640, 570), null, false, false);
            if (editor == null) return;
            editor.HideHud = false;
            editor.Closed += () => { CancelDrag(); foreach (Record record in records.Values) Apply(record.Panel); };
            TMP_Text title = KitAlmanacDialog.Label(editor.Panel, "Title", T("hud_title"),
                new Vector2(20, -14), new Vector2(600, 32), 23);
            if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
            detail = KitAlmanacDialog.Label(editor.Panel, "Details", "", new Vector2(20, -94), new Vector2(600, 142), 15);
            feedback = KitAlmanacDialog.Label(editor.Panel, "Feedback", "", new Vector2(20, -458), new Vector2(600, 80), 14);
            Button("Previous", T("hud_previous"), () => Select(-1), 20, 54, 190, 0, 0);
            Button("Next", T("hud_next"), () => Select(1), 220, 54, 190, 1, 0);
            Button("Close", T("close"), () => editor.Close(), 420, 54, 200, 2, 0);
            visibleSwitch = KitToggle.Create(editor.Panel, "Visible", true,
                on => Change(s => s.Hidden = !on), new Vector2(20, -242), new Vector2(190, 32), T("hud_show"), T("hud_hide"));
            editor.Focusable(visibleSwitch.Button, 0, 1);
            Button("ScaleLess", T("hud_smaller"), () => Scale(-0.1f), 220, 242, 190, 1, 1);
            Button("ScaleMore", T("hud_larger"), () => Scale(0.1f), 420, 242, 200, 2, 1);
            Button("OpacityLess", T("hud_less_background"), () => Opacity(-0.1f), 20, 284, 190, 0, 2);
            Button("OpacityMore", T("hud_more_background"), () => Opacity(0.1f), 220, 284, 190, 1, 2);
            Button("OpacityAuto", T("hud_product_background"), () => Change(s => s.Opacity = -1), 420, 284, 200, 2, 2);
            Button("Left", T("hud_move_left"), () => Nudge(-8, 0), 20, 326, 140, 0, 3);
            Button("Right", T("hud_move_right"), () => Nudge(8, 0), 170, 326, 140, 1, 3);
            Button("Up", T("hud_move_up"), () => Nudge(0, -8), 320, 326, 140, 2, 3);
            Button("Down", T("hud_move_down"), () => Nudge(0, 8), 470, 326, 150, 3, 3);
            Button("Target", T("hud_attach_next"), CycleTarget, 20, 368, 190, 0, 4);
            // Cycles the attach side through its four values, wrapping back to the first.
            Button("Side", T("hud_change_edge"), () => Change(s => s.Side = (HudAttachSide)(((int)s.Side + 1) % 4)), 220, 368, 190, 1, 4);
            // Place first records where the panel currently is, so detaching leaves it at the same
            // spot.
            Button("Detach", T("hud_independent"), () => Change(s => { Place(s); s.Target = ""; }), 420, 368, 200, 2, 4);
            // Gap moves in steps of 4 and stays between 0 and 200.
            Button("GapLess", T("hud_gap_less"), () => Change(s => s.Gap = Mathf.Max(0, s.Gap - 4)), 20, 410, 140, 0, 5);
            Button("GapMore", T("hud_gap_more"), () => Change(s => s.Gap = Mathf.Min(200, s.Gap + 4)), 170, 410, 140, 1, 5);
            Button("Undo", T("hud_undo"), UndoLast, 320, 410, 140, 2, 5);
            // Resets the selected panel to a fresh default state; this goes through Commit, so it
            // can be undone.
            Button("Automatic", T("hud_automatic_layout"), () =>
            {
                Record record = Selected;
                if (record != null) Commit(record, new HudLayoutState());
            }, 470, 410, 150, 3, 5);
        }

        /// <summary>
        /// Takes y as a distance downward and negates it for the anchored position.
        /// </summary>
        static void Button(string name, string text, Action click, float x, float y, float width, int column, int row)
        {
            Button button = KitButton.Create(editor.Panel, name, text, click, new Vector2(x, -y), new Vector2(width, 32));
            editor.Focusable(button, column, row);
        }

        /// <summary>
        /// Steps through the keys in ordinal order and wraps. With keys [a, b, c] and "b" selected,
        /// -1 gives (1 - 1 + 3) % 3 = 0, so "a"; a missing selection counts as index 0, so +1 from
        /// it gives "b".
        /// </summary>
        static void Select(int direction)
        {
            CancelDrag();
            string[] keys = records.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            if (keys.Length == 0) return;
            int index = Array.IndexOf(keys, selected);
            selected = keys[(Math.Max(0, index) + direction + keys.Length) % keys.Length];
        }

        /// <summary>
        /// Edits a copy of the selected record's state and commits it, so a refused save leaves the
        /// current state untouched; unreadable records are refused with a message to reset first.
        /// </summary>
        static void Change(Action<HudLayoutState> change)
        {
            CancelDrag();
            Record record = Selected;
            if (record == null || !record.Readable) { message = T("hud_reset_first"); return; }
            HudLayoutState state = record.State.Copy();
            change(state);
            Commit(record, state);
        }

        /// <summary>
        /// Writes the selected panel's current on-screen position into the state as fractions of
        /// the canvas size, clamped to 0..1. Without a canvas, or with a zero-sized one, the state
        /// is left as it was.
        /// </summary>
        static void Place(HudLayoutState state)
        {
            Record record = Selected;
            if (record == null) return;
            RectTransform canvas = CanvasOf(record.Panel);
            if (canvas == null || canvas.rect.width <= 0 || canvas.rect.height <= 0) return;
            Vector2 point = Point(canvas, record.Panel.Root.position);
            state.Placed = true;
            state.X = Mathf.Clamp01(point.x / canvas.rect.width);
            state.Y = Mathf.Clamp01(point.y / canvas.rect.height);
        }

        /// <summary>
        /// Detaches and places the panel, then shifts it by canvas units converted to fractions; on
        /// a 1920-wide canvas a nudge of 8 adds 8 / 1920 ≈ 0.0042 to X. The Max(1, …) avoids
        /// dividing by zero.
        /// </summary>
        static void Nudge(float x, float y)
        {
            Change(state =>
            {
                Place(state);
                state.Target = "";
                RectTransform canvas = CanvasOf(Selected.Panel);
                if (canvas == null) return;
                state.X = Mathf.Clamp01(state.X + x / Mathf.Max(1, canvas.rect.width));
                state.Y = Mathf.Clamp01(state.Y + y / Mathf.Max(1, canvas.rect.height));
            });
        }

        /// <summary>
        /// A scale of zero or below means the product's own scale, so the first step starts from
        /// ProductScale; a product scale of 1 plus 0.1 gives 1.1, and results stay within 0.5..3.
        /// </summary>
        static void Scale(float amount) => Change(state =>
            state.Scale = Mathf.Clamp((state.Scale > 0 ? state.Scale : Selected.Panel.ProductScale) + amount, .5f, 3f));

        /// <summary>
        /// A negative opacity means the product's background, so the first step starts from
        /// ProductOpacity; the result stays within 0..1.
        /// </summary>
        static void Opacity(float amount) => Change(state =>
            state.Opacity = Mathf.Clamp01((state.Opacity >= 0 ? state.Opacity : Selected.Panel.ProductOpacity) + amount));

        /// <summary>
        /// Choices are "" (no attachment) followed by the other panels the rules allow, in ordinal
        /// order, and the next one after the current target is taken. With ["", a, b] and target b,
        /// (2 + 1) % 3 = 0 detaches; an unknown target counts as index 0, so it moves to the first
        /// candidate.
        /// </summary>
        static void CycleTarget()
        {
            Record record = Selected;
            if (record == null) return;
            RectTransform canvas = CanvasOf(record.Panel);
            if (canvas == null) return;
            Dictionary<string, HudLayoutNode> nodes = Nodes(canvas);
            string[] choices = new[] { "" }.Concat(nodes.Keys.Where(k => k != record.Key
                && HudLayoutRules.CanAttach(record.Key, k, nodes)).OrderBy(k => k, StringComparer.Ordinal)).ToArray();
            string target = choices[(Math.Max(0, Array.IndexOf(choices, record.State.Target)) + 1) % choices.Length];
            Change(state =>
            {
                Place(state);
                state.Target = target;
            });
        }

        /// <summary>
        /// Keeps at most 40 steps by dropping the oldest.
        /// </summary>
        static void Remember(Record record, HudLayoutState state)
        {
            undo.Add(new Undo { Key = record.Key, State = state.Copy() });
            if (undo.Count > 40) undo.RemoveAt(0);
        }

        /// <summary>
        /// An entry whose panel is gone is dropped alone with a message, so each press handles one
        /// entry. A successful restore pops the entry and selects that panel; a failed one leaves
        /// it for another try. remember is false so restoring does not push a new undo step.
        /// </summary>
        static void UndoLast()
        {
            CancelDrag();
            if (undo.Count == 0) { message = T("hud_nothing_to_undo"); return; }
            Undo item = undo[undo.Count - 1];
            if (!records.TryGetValue(item.Key, out Record record))
            {
                undo.RemoveAt(undo.Count - 1);
                message = T("hud_panel_unavailable");
                return;
            }
            if (Commit(record, item.State, false))
            {
                undo.RemoveAt(undo.Count - 1);
                selected = item.Key;
            }
        }

        /// <summary>
        /// Fits the window inside its parent with a 24-unit margin, never scaling above 1, and
        /// shifts it toward the parent's left edge. For a 1920 by 1080 parent the scale is min(1,
        /// 1896/640, 1056/570) = 1 and x = -(960 - 330) = -630.
        /// </summary>
        static void TickEditor()
        {
            if (editor == null || !editor.IsOpen) return;
            if (!records.ContainsKey(selected))
                selected = records.Keys.OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault() ?? "";
            Record record = Selected;
            if (record == null) { editor.Close(); return; }
            if (editor.Panel.parent is RectTransform localBounds)
            {
                float scale = Mathf.Min(1, Mathf.Min(
                    Mathf.Max(1, localBounds.rect.width - 24) / 640f,
                    Mathf.Max(1, localBounds.rect.height - 24) / 570f));
                editor.Panel.localScale = Vector3.one * scale;
                editor.Panel.anchoredPosition = new Vector2(
                    -Mathf.Max(0, localBounds.rect.width * .5f - 330f * scale), 0);
            }
            HudLayoutState state = record.State;
            // Compares the state by reference, matching how every change assigns a new state
            // object.
            if (shownRecord != record || shownState != state || shownProductVisible != record.Panel.ProductVisible || shownMessage != message)
            {
                shownRecord = record; shownState = state; shownProductVisible = record.Panel.ProductVisible; shownMessage = message;
                visibleSwitch.SetValue(!state.Hidden);
                string product = T("hud_product_value");
                detail.text = PanelName(record) + "\n"
                    + T(record.Panel.ProductVisible ? "hud_visible" : "hud_hidden_by_mod") + "\n"
                    + T(state.Placed ? "hud_placed" : "hud_automatic_position")
                    + " · " + F("hud_size", state.Scale > 0 ? state.Scale.ToString("0.0") : product)
                    + " · " + F("hud_background", state.Opacity >= 0 ? state.Opacity.ToString("0.0") : product)
                    + "\n" + (state.Target.Length > 0
                        ? F("hud_attached", F(HudLayoutText.SideKey(state.Side),
                            records.TryGetValue(state.Target, out Record target) ? PanelName(target) : T("hud_unavailable_panel")),
                            state.Gap.ToString("0"))
                        : T("hud_no_attachment"));
                feedback.text = T("hud_help") + "\n" + message;
            }
            // Alt with an arrow nudges by one unit, but only when no drag, dialog or text entry is
            // in progress.
            if (dragRecord == null && KitAlmanacDialog.Active == null && !CyribexInput.Typing)
            {
                bool precise = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                if (precise)
                {
                    if (Input.GetKeyDown(KeyCode.LeftArrow)) Nudge(-1, 0);
                    if (Input.GetKeyDown(KeyCode.RightArrow)) Nudge(1, 0);
                    if (Input.GetKeyDown(KeyCode.UpArrow)) Nudge(0, -1);
                    if (Input.GetKeyDown(KeyCode.DownArrow)) Nudge(0, 1);
                }
            }
        }

        /// <summary>
        /// Clears every editor reference and the shown snapshot so the next OpenEditor builds and
        /// fills a fresh window.
        /// </summary>
        static void DestroyEditor()
        {
            if (editor == null) return;
            editor.Close();
            visibleSwitch?.Dispose(); visibleSwitch = null;
            editor.Destroy(); editor = null;
            feedback = null;
            detail = null;
            selected = "";
            shownRecord = null; shownState = null; shownMessage = null;
        }

        /// <summary>
        /// Starts only for a left press on the selected, editable, readable and product-visible
        /// panel while it is being edited. The press point is stored in top-left canvas coordinates
        /// like Point's, and the press counts as a resize when it lands within 20 units of the
        /// panel's bottom-right corner (local y grows upward, so yMin is the bottom).
        /// </summary>
        internal static void BeginDrag(KitHudPanel panel, PointerEventData data)
        {
            Record record = Selected;
            if (record == null || panel != record.Panel || !IsEditing(record) || !record.Readable || !panel.ProductVisible
                || data.button != PointerEventData.InputButton.Left) return;
            CancelDrag();
            RectTransform canvas = CanvasOf(panel);
            if (canvas == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas, data.position, data.pressEventCamera, out Vector2 local)) return;
            dragRecord = record;
            dragBefore = record.State.Copy();
            dragStart = new Vector2(local.x - canvas.rect.xMin, canvas.rect.yMax - local.y);
            panelStart = Point(canvas, panel.Root.position);
            startScale = record.State.Scale > 0 ? record.State.Scale : panel.ProductScale;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(panel.Root, data.position, data.pressEventCamera, out Vector2 inside);
            resizing = inside.x > panel.Root.rect.xMax - 20 && inside.y < panel.Root.rect.yMin + 20;
        }

        /// <summary>
        /// Each move rebuilds the state from the pre-drag copy, so the offset is measured from the
        /// start point, not accumulated. Moving detaches and places the panel at start plus delta;
        /// resizing keeps the start position and adds the mean of the x and y delta divided by the
        /// panel's unscaled size: start 1, size 200, delta (40,20) gives 1 + 30 / 200 = 1.15,
        /// clamped to 0.5..3. The result is only previewed, not saved.
        /// </summary>
        internal static void MoveDrag(KitHudPanel panel, PointerEventData data)
        {
            if (dragRecord == null || dragRecord.Panel != panel) return;
            RectTransform canvas = CanvasOf(panel);
            // The drag ends when the canvas is lost or editing stops, for example because the
            // editor closed or a dialog opened.
            if (canvas == null || !IsEditing(dragRecord))
            {
                CancelDrag(); return;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, data.position, data.pressEventCamera, out Vector2 local)) return;
            Vector2 current = new Vector2(local.x - canvas.rect.xMin, canvas.rect.yMax - local.y);
            Vector2 delta = current - dragStart;
            HudLayoutState state = dragBefore.Copy();
            state.Placed = true;
            state.Target = "";
            state.X = Mathf.Clamp01((panelStart.x + (resizing ? 0 : delta.x)) / Mathf.Max(1, canvas.rect.width));
            state.Y = Mathf.Clamp01((panelStart.y + (resizing ? 0 : delta.y)) / Mathf.Max(1, canvas.rect.height));
            if (resizing)
            {
                panel.Root.GetWorldCorners(corners);
                Vector2 size = Point(canvas, corners[3]) - Point(canvas, corners[1]);
                float naturalSize = Mathf.Max(1, Mathf.Max(Mathf.Abs(size.x),
                    Mathf.Abs(size.y)) / Mathf.Max(.5f, panel.Root.localScale.x));
                state.Scale = Mathf.Clamp(startScale + (delta.x + delta.y) * .5f / naturalSize, .5f, 3f);
            }
            dragRecord.State = state;
            Apply(panel);
        }

        /// <summary>
        /// The pre-drag state is put back before committing, so Commit saves the dragged state with
        /// the pre-drag state as the undo step. A cancelled drag, a panel no longer visible, or a
        /// destroyed root only re-presents the pre-drag state.
        /// </summary>
        internal static void EndDrag(KitHudPanel panel, bool cancel)
        {
            if (dragRecord == null || dragRecord.Panel != panel) return;
            Record record = dragRecord;
            HudLayoutState state = record.State.Copy();
            HudLayoutState before = dragBefore;
            dragRecord = null; dragBefore = null;
            record.State = before;
            if (!cancel && record.Panel.ProductVisible && record.Panel.Root != null) Commit(record, state);
            else Apply(record.Panel);
        }

        static void CancelDrag()
        {
            if (dragRecord != null) EndDrag(dragRecord.Panel, true);
        }

        /// <summary>
        /// Appends the screen rectangle of every live panel whose root is active in the hierarchy,
        /// leaving the list's existing entries in place.
        /// </summary>
        public static void ShownScreenRects(List<Rect> into)
        {
            if (into == null) return;
            for (int i = 0; i < live.Count; i++)
            {
                RectTransform root = live[i].Panel.Root;
                if (root != null && root.gameObject.activeInHierarchy
                    && ScreenRect(root, out Rect screen)) into.Add(screen);
            }
        }

        /// <summary>
        /// Matches by id alone, ignoring the owner, so the first live panel whose key ends in "/" +
        /// id wins.
        /// </summary>
        public static bool ShownScreenRect(string id, out Rect screen)
        {
            screen = default;
            if (string.IsNullOrEmpty(id)) return false;
            string suffix = "/" + id;
            for (int i = 0; i < live.Count; i++)
            {
                RectTransform root = live[i].Panel.Root;
                if (live[i].Key.EndsWith(suffix, StringComparison.Ordinal) && root != null
                    && root.gameObject.activeInHierarchy && ScreenRect(root, out screen)) return true;
            }
            return false;
        }

        /// <summary>
        /// Screen-space overlay canvases use a null camera, others their root canvas's camera. The
        /// result is the screen bounding box of the four corners; a box with no width or height
        /// returns false.
        /// </summary>
        public static bool ScreenRect(RectTransform rect, out Rect screen)
        {
            screen = default;
            if (rect == null) return false;
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            rect.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
                min = Vector2.Min(min, point); max = Vector2.Max(max, point);
            }
            if (!(max.x > min.x && max.y > min.y)) return false;
            screen = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return true;
        }
    }
}
