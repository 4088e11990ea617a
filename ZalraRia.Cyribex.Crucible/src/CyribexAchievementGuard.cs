using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Owns steam-achievement correctness for Cyribex: lets quality-of-life actions keep steam
/// achievements working on a marked character by keeping marked and unmarked items apart during guarded
/// actions, and copies the statistics a clean character genuinely earned while achievements were disabled.</summary>
public static class CyribexAchievementGuard
{
    /// <summary>
    /// Whether this plugin is loaded is passed into the resync facts.
    /// </summary>
    public const string AchievementSyncGuid = "liveriadevs.valheim.achievementsync";
    internal static CyribexLog Log;
    private static Harmony harmony;
    // Bound lazily by Install; the guard type can be touched before a configuration exists, so nothing may
    // assume these are non-null.
    private static ConfigEntry<bool> syncPastStats;
    private static ConfigEntry<KeyboardShortcut> resyncKey;

    /// <summary>A hook into a co-hosted product's private forgiveness, supplied by that product as a delegate.
    /// Crucible only reads it.</summary>
    public static Func<bool> CheatsForgiven { get; set; }

    public static GuardScopes Scopes { get; } = new GuardScopes();

    /// <summary>The one place product code enters a guarded region. Report every consumed instance before
    /// <see cref="GuardedOperation.Dispose"/>.</summary>
    public static GuardedOperation Begin(string productId, GuardAction action) => new(Scopes.Begin(productId, action));

    /// <summary>Run one guarded body without exposing the scope.</summary>
    public static void Run(string productId, GuardAction action, Action body)
    {
        if (body == null) throw new ArgumentNullException(nameof(body));
        // using disposes the scope even when body throws.
        using (Begin(productId, action)) body();
    }

    public static bool IsMarked(ItemDrop.ItemData item) => item != null && item.m_cheated;

    /// <summary>May these two physically identical instances combine without changing which are marked?</summary>
    public static bool CanStack(GuardAction action, ItemDrop.ItemData target, ItemDrop.ItemData incoming) =>
        CheatMarks.CanStack(action, IsMarked(target), IsMarked(incoming));

    public static void CopyMark(ItemDrop.ItemData from, ItemDrop.ItemData to)
    {
        if (from == null) throw new ArgumentNullException(nameof(from));
        if (to == null) throw new ArgumentNullException(nameof(to));
        to.m_cheated = CheatMarks.Split(from.m_cheated);
    }

    /// <summary>The item a three-input transfer creates. Call before it can enter any countable container.</summary>
    public static void MarkCheatOutput(ItemDrop.ItemData item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        item.m_cheated = CheatMarks.Result(GuardAction.Cheat, item.m_cheated);
    }

    /// <summary>
    /// Counts only the local player's inventory; it is 0 when no player or inventory exists.
    /// </summary>
    internal static int LocalMarkedCount() =>
        Player.m_localPlayer?.GetInventory()?.GetAllItems().Count(i => i != null && i.m_cheated) ?? 0;

    // ---- install / uninstall ----

    internal static void Install(ConfigFile config, BepInEx.Logging.ManualLogSource logger)
    {
        Log = CyribexLog.For(logger, "Crucible");
        syncPastStats = CyribexConfig.Bind(config, "Achievements", "SyncPastStats", true,
            "When a character that has not used cheats loads, copy the stats the game recorded while achievements were not " +
            "tracked into the achievement table. Characters that used cheats are never copied unless Hex allows it. " +
            "Disabled while AchievementSync is installed. Crucible owns this local installation setting.");
        resyncKey = CyribexConfig.Bind(config, "Achievements", "ResyncKey", KeyboardShortcut.Empty,
            "Key that rechecks your saved game statistics and grants any CyriBex achievements already earned. " +
            "Unassigned by default. Crucible owns this local installation setting.");
        harmony = new Harmony("com.cyribex.crucible.achievements");

        // A member that cannot be found only disables its own hook; see Patch.
        Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.FindFreeStackItem),
            new[] { typeof(string), typeof(int), typeof(float) }), postfix: nameof(FindFreeStackPostfix));
        // Both single-item AddItem overloads push the incoming mark. The finalizer pops it even
        // when AddItem throws, keeping the stack balanced.
        foreach (var signature in new[] { new[] { typeof(ItemDrop.ItemData) }, new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) } })
            Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), signature),
                prefix: nameof(AddPrefix), finalizer: nameof(AddFinalizer));
        // The slot-targeted AddItem overload is checked by PlacePrefix instead.
        Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }), prefix: nameof(PlacePrefix));
        Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.ItemCheated), new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) }),
            postfix: nameof(ItemCheatedPostfix));
        Patch(AccessTools.Method(typeof(Player), nameof(Player.OnSpawned)), postfix: nameof(SpawnedPostfix));
    }

    private static void Patch(System.Reflection.MethodBase target, string prefix = null, string postfix = null, string finalizer = null)
    {
        if (target == null) { Log?.Warning("Achievement guard: a game member was not found; that hook is off."); return; }
        harmony.Patch(target, prefix: Hook(prefix), postfix: Hook(postfix), finalizer: Hook(finalizer));
    }

    internal static HarmonyMethod Hook(string name) =>
        name != null ? new HarmonyMethod(typeof(CyribexAchievementGuard), name) : null;

    internal static void Update()
    {
        // resyncKey is null until Install has bound it.
        if (resyncKey != null && CyribexInput.Pressed(resyncKey))
        {
            var message = ResyncStats(out var note) ? "Achievement stats resynced: " + note : note;
            Log?.Info(message);
            // The on-screen message is shown only for the Hud notice channel; the log line
            // is always written.
            if (CyribexHeadless.Channel == NoticeChannel.Hud)
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, message);
        }
    }

    internal static void Uninstall()
    {
        harmony?.UnpatchAll(harmony.Id);
        harmony = null;
        // Clearing scopes and the mark stack lets a later Install start with no stale state.
        Scopes.Reset();
        adding.Clear();
    }

    // ---- mark-copying hook ----

    // AddItem pushes whether the incoming item is marked, so a FindFreeStackItem call made inside it can pick a
    // stack with the same mark. The AddItem finalizer pops the value again.
    private static readonly Stack<bool> adding = new();

    // ---- scope binding ----

    private static void AddPrefix(ItemDrop.ItemData item) =>
        adding.Push(item != null && item.m_cheated);
    /// <summary>
    /// Returning __exception lets the original exception propagate unchanged.
    /// </summary>
    private static Exception AddFinalizer(Exception __exception) { if (adding.Count > 0) adding.Pop(); return __exception; }

    private static void FindFreeStackPostfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
    {
        var scope = Scopes.Current;
        // Only QoL scopes inside an AddItem call are filtered, and the game's choice is kept when
        // the marks may stack.
        if (scope == null || !CheatMarks.IsQol(scope.Action) || adding.Count == 0 || __result == null) return;
        bool mark = adding.Peek();
        if (CheatMarks.CanStack(scope.Action, __result.m_cheated, mark)) return;
        // Otherwise any non-full stack with the same name, quality, world level and mark is used;
        // null means no free stack.
        __result = __instance.GetAllItems().FirstOrDefault(i =>
            i != null && i.m_shared.m_name == name && i.m_quality == quality && i.m_stack < i.m_shared.m_maxStackSize &&
            i.m_worldLevel == worldLevel && i.m_cheated == mark);
    }

    private static bool PlacePrefix(Inventory __instance, ItemDrop.ItemData item, int x, int y, ref bool __result)
    {
        var scope = Scopes.Current;
        if (scope == null || !CheatMarks.IsQol(scope.Action) || item == null) return true;
        var target = __instance.GetItemAt(x, y);
        // Placing onto an occupied slot is refused only for the same item type with an
        // incompatible mark.
        if (target == null || ReferenceEquals(target, item) || !target.IsSameType(item) ||
            CheatMarks.CanStack(scope.Action, target.m_cheated, item.m_cheated)) return true;
        // AddItem reports false and the original method is skipped.
        __result = false;
        return false;
    }

    /// <summary>While crafting inside a guarded scope, reports whether the consumed ingredients were marked.</summary>
    private static void ItemCheatedPostfix(ref bool __result)
    {
        var scope = Scopes.Current;
        // The game's answer is overridden only for crafting, and only once a consumed mark was
        // reported.
        if (scope != null && scope.Action == GuardAction.StorageCraft && scope.ConsumedMarked.HasValue) __result = scope.ConsumedMarked.Value;
    }

    // ---- statistics resync ----

    /// <summary>Resyncs the achievement statistics when the local player spawns.</summary>
    private static void SpawnedPostfix(Player __instance)
    {
        // Remote players' spawns must not touch the local profile.
        if (__instance != Player.m_localPlayer) return;
        try
        {
            if (ResyncStats(out var note)) Log?.Info("Achievement stats resynced: " + note);
            else Log?.Verbose("Achievement stat resync skipped: " + note);
        }
        catch (Exception ex) { Log?.Warning("Achievement stat resync failed: " + ex.GetType().Name); }
    }

    /// <summary>The live evidence one comparison is made from. Everything here is already public state.</summary>
    public static ResyncFacts Facts()
    {
        var profile = Game.instance?.GetPlayerProfile();
        if (profile == null) return null;
        bool forgiven = false;
        // A throwing delegate counts as not forgiven.
        try { forgiven = CheatsForgiven?.Invoke() ?? false; } catch (Exception) { forgiven = false; }
        return new ResyncFacts(
            syncPastStats?.Value ?? false, Chainloader.PluginInfos.ContainsKey(AchievementSyncGuid),
            profile.m_usedCheats, Achievements.IsWorldCheated(), LocalMarkedCount() > 0, forgiven);
    }

    /// <summary>Copies the saved statistics into the live table when the resync checks allow it, and reports
    /// each updated statistic to the achievement system.</summary>
    public static bool ResyncStats(out string message)
    {
        var profile = Game.instance?.GetPlayerProfile();
        var facts = Facts();
        if (profile == null || facts == null) { message = "No character is loaded."; return false; }

        var refusal = StatResync.Check(facts);
        if (refusal != ResyncRefusal.None) { message = StatResync.Describe(refusal); return false; }
        var stats = profile.m_playerStats;
        // Index 0 is read as the saved table and index 1 as the live table; both must exist.
        if (stats == null || stats.Length <= 1 || stats[0] == null || stats[1] == null)
        { message = "The profile has no stat tables."; return false; }

        var saved = stats[0].m_stats; var live = stats[1].m_stats;
        var changes = StatResync.Plan(
            saved.ToDictionary(p => (int)p.Key, p => p.Value),
            live.ToDictionary(p => (int)p.Key, p => p.Value));
        foreach (var change in changes)
        {
            var type = (PlayerStatType)change.Stat;
            // The live table is updated before each change is reported to the achievement system.
            live[type] = change.To;
            Achievements.AchievementStatSetEvent(type, StatResync.PlatformValue(change.To));
        }
        // Success can report 0 changes when the tables already agree.
        message = changes.Count + " stat(s) updated.";
        return true;
    }

}
