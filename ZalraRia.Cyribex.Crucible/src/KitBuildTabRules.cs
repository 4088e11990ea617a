namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>How one global tab is shown for one hotbar family.</summary>
public readonly struct KitBuildTabView
{
    /// <summary>Shown, Hidden or Blocked.</summary>
    public KitBuildTabState State { get; }

    /// <summary>The administrator’s refusal, when Blocked.</summary>
    public BlockedOption Blocked { get; }

    /// <summary>
    /// Private so every view comes from Hidden, Shown or Block, and only a Blocked view carries an
    /// option.
    /// </summary>
    private KitBuildTabView(KitBuildTabState state, BlockedOption blocked) { State = state; Blocked = blocked; }

    /// <summary>The tab stands hidden for this family.</summary>
    public static KitBuildTabView Hidden { get; } = new(KitBuildTabState.Hidden, null);

    /// <summary>The tab shows for this family.</summary>
    public static KitBuildTabView Shown { get; } = new(KitBuildTabState.Shown, null);

    /// <summary>A refusal: <paramref name="option"/> when it refuses, otherwise a shown tab.</summary>
    public static KitBuildTabView Block(BlockedOption option)
        => option is { Allowed: false } ? new KitBuildTabView(KitBuildTabState.Blocked, option) : Shown;
}

/// <summary>What the tab strip plan asks of the button, the record and the leaving.</summary>
public readonly struct KitBuildTabPlan
{
    /// <summary>Show the tab as the current choice and refuse it while blocked.</summary>
    public bool ButtonActive { get; }

    /// <summary>Let the record answer its keys: switch lists, page the grid, leave at the edge.</summary>
    public bool KeysReach { get; }

    /// <summary>The button answers its clicks: a shown tab, or a blocked one the player may want.</summary>
    public bool Interactable { get; }

    /// <summary>How the player kit should leave when this list is the chosen one.</summary>
    public KitBuildTabLeave Leave { get; }

    /// <summary>Builds a plan; pass Stay unless the tab is the one currently chosen.</summary>
    public KitBuildTabPlan(bool active, bool keys, bool interactable, KitBuildTabLeave leave)
    { ButtonActive = active; KeysReach = keys; Interactable = interactable; Leave = leave; }
}

/// <summary>Pure rules for the inventory-strip tab: the per-tab contract, the single placement rule, the restore for a game list at an open builder, teardown and prefab naming.</summary>
public static class KitBuildTabRules
{
    /// <summary>The longest id; the publication route's ceiling.</summary>
    public const int MaxIdLength = 128;

    /// <summary>The name prefix shared by every tab this library mints, so the original is findable and ours tellable off.</summary>
    public const string PrefabPrefix = "Cyribex_Tab_";

    /// <summary>The game's own miscellaneous tab, index 0.</summary>
    public const int Misc = 0;

    /// <summary>How many trailing characters of a prefab name's owner and tab-id parts are kept.</summary>
    private const int NamePart = 24;

    /// <summary>The height left over when a list's grid of <paramref name="pieces"/> in <paramref name="columns"/>
    /// columns is laid into <paramref name="viewHeight"/> top to bottom with its padding; 0 when it does not fit or cannot be told.</summary>
    public static float FitShrink(int pieces, int columns, float cellHeight, float spacing, float padding, float viewHeight)
    {
        // No columns or no height means the grid cannot be laid out, so zero leftover is reported
        // instead of a division by zero.
        if (columns < 1 || viewHeight <= 0f) { return 0f; }
        // Ceiling division, at least one row even with no pieces: 10 pieces in 4 columns give 3
        // rows, 0 pieces give 1.
        var rows = Math.Max(1, (pieces + columns - 1) / columns);
        // Gaps only fall between rows: 3 rows of 50 with spacing 5 and padding 10 want 10 + 150 +
        // 10 = 170.
        var wanted = padding + (rows * cellHeight) + ((rows - 1) * spacing);
        // Clamped at zero, so an overfull grid reads the same as one that fits exactly.
        return Math.Max(0f, viewHeight - wanted);
    }

    /// <summary>How many <paramref name="cellWidth"/> cells with <paramref name="spacing"/> gaps fit across <paramref name="width"/>, at least one; how the game computes columns.</summary>
    public static int FitColumns(float width, float cellWidth, float spacing)
        => cellWidth <= 0f ? 1 : Math.Max(1, (int)Math.Floor(((width + spacing) / (cellWidth + spacing)) + 0.001f));

    /// <summary>Why a menu refuses to set tabs up — <c>no_piece_lists</c>, <c>tab_buttons_mismatch</c>,
    /// <c>no_tab_handler</c>, <c>tab_handler_mismatch</c> or <c>no_tab_row</c> — or null when they all match it.</summary>
    public static string MenuRefusal(int pieceLists, int tabButtons, bool hasHandler, int handlerTabs, int containerChildren)
    {
        // Checks run in this order and only the first mismatch is reported, so a menu missing both
        // its buttons and its handler says tab_buttons_mismatch.
        if (pieceLists < 1) { return "no_piece_lists"; }
        if (tabButtons != pieceLists) { return "tab_buttons_mismatch"; }
        if (!hasHandler) { return "no_tab_handler"; }
        if (handlerTabs != pieceLists) { return "tab_handler_mismatch"; }
        if (containerChildren < 1) { return "no_tab_row"; }
        return null;
    }

    /// <summary>The list to copy a new tab from: the last one the game really built; -1 when there is none.</summary>
    public static int TemplateIndex(IReadOnlyList<bool> gameOwned)
    {
        // Scans from the end so the newest game-built list is the template; lists this library
        // added are skipped.
        if (gameOwned is null) { return -1; }
        for (var index = gameOwned.Count - 1; index >= 0; index--)
        {
            if (gameOwned[index]) { return index; }
        }
        return -1;
    }

    /// <summary>What the tab strip should do for one tab at one moment: the button's state, the record’s circle,
    /// and what the player kit must do only when its own list is the one chosen.</summary>
    public static KitBuildTabPlan Plan(KitBuildTabView view, int currentList, int tabIndex, bool menuOpen, bool hasTool)
    {
        // A negative index is a tab with no list yet: everything off and nothing to leave.
        if (tabIndex < 0) { return new KitBuildTabPlan(false, false, false, KitBuildTabLeave.Stay); }
        var selected = currentList == tabIndex;
        if (view.State == KitBuildTabState.Shown)
        {
            // A shown tab is clickable only while not selected, so clicking the current tab again
            // does nothing.
            return new KitBuildTabPlan(true, true, !selected, KitBuildTabLeave.Stay);
        }
        // Hidden or blocked while chosen: with the menu open and a tool held the player is
        // restored, otherwise the choice reverts; unchosen tabs stay.
        var leave = !selected ? KitBuildTabLeave.Stay : menuOpen && hasTool ? KitBuildTabLeave.SelectFirst : KitBuildTabLeave.ResetIndex;
        // Keys never reach a tab that is not shown; the button stays active only for Blocked, so a
        // refusal can still be presented.
        return new KitBuildTabPlan(view.State == KitBuildTabState.Blocked, false, false, leave);
    }

    /// <summary>What a click on the tab resolves to, by whom it names: the game's own buttons are left untouched, a tab we
    /// declared is for us, and anything else sits where a listed entry was but is no longer declared (the administrator opted
    /// that tab out) and stands alone.</summary>
    public static KitBuildTabClick Click(string id, ICollection<string> actions)
    {
        // A null id marks one of the game's own buttons.
        if (id is null) { return KitBuildTabClick.Game; }
        // A null action set counts as declaring nothing, so every named tab then resolves to
        // Select.
        return actions is not null && actions.Contains(id) ? KitBuildTabClick.Act : KitBuildTabClick.Select;
    }

    /// <summary>What a tab's removal must do with its list, whose place the remaining ones keep:
    /// the last one is removed, every other leaves behind one that is empty, inert and recorded for the teardown
    /// to clear — never one holding pieces, whatever they are.</summary>
    public static KitBuildTabTeardown Teardown(int index, int count)
        => index < 0 || index != count - 1 ? KitBuildTabTeardown.Neutralize : KitBuildTabTeardown.Remove;

    /// <summary>Why an entry id is refused — <c>empty</c>, <c>too_long</c>, <c>control</c> or <c>padded</c> — or null when it is accepted.</summary>
    public static string IdRefusal(string id)
    {
        // Order matters for the reported reason: an id both too long and padded reports too_long.
        if (string.IsNullOrEmpty(id)) { return "empty"; }
        if (id.Length > MaxIdLength) { return "too_long"; }
        foreach (var character in id)
        {
            // Control characters are checked before padding, so a trailing newline reports
            // control, not padded.
            if (char.IsControl(character)) { return "control"; }
        }
        // Trim uses Unicode white space, so a leading or trailing non-breaking space is also
        // padded.
        if (id.Trim().Length != id.Length) { return "padded"; }
        return null;
    }

    /// <summary>Requires a list of accepted ids, each listed once; throws before anything is changed.</summary>
    public static void CheckEntries(IReadOnlyList<string> ids)
    {
        // Every id is checked before any caller changes state, so a bad list leaves the old one
        // intact.
        if (ids is null) { throw new ArgumentNullException(nameof(ids)); }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            var refusal = IdRefusal(id);
            if (refusal is not null) { throw new ArgumentException("Tab entry id refused (" + refusal + ").", nameof(ids)); }
            // Duplicates compare ordinally: "a" and "A" are distinct entries.
            if (!seen.Add(id)) { throw new ArgumentException("Tab entry id listed twice: " + id, nameof(ids)); }
        }
    }

    /// <summary>The ids a table lists: the shown ones in their order, then the kept ones not already shown, each once.</summary>
    public static IReadOnlyList<string> TableIds(IReadOnlyList<string> shown, IReadOnlyList<string> keep)
    {
        // shown must not be null; only keep may be. Order of first appearance wins for duplicates.
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in shown)
        {
            if (seen.Add(id)) { ids.Add(id); }
        }
        if (keep is not null)
        {
            foreach (var id in keep)
            {
                if (seen.Add(id)) { ids.Add(id); }
            }
        }
        return ids;
    }

    /// <summary>A deterministic prefab name for one owner's tab: the prefix, the plain tails of both parts and a hash of both.</summary>
    public static string PrefabName(string owner, string id)
    {
        // Null parts become empty so the name and hash are still defined.
        owner ??= "";
        id ??= "";
        // The newline separator keeps ("ab","c") and ("a","bc") from hashing alike, though their
        // plain parts can still collide.
        return PrefabPrefix + Plain(owner) + "_" + Plain(id) + "_" + Hash(owner + "\n" + id).ToString("x8");
    }

    /// <summary>The last characters of <paramref name="text"/>, with everything but ASCII letters and digits turned into underscores.</summary>
    private static string Plain(string text)
    {
        var builder = new StringBuilder();
        // Keeps only the last 24 characters, so long ids sharing a tail are told apart by the hash
        // alone.
        for (var index = Math.Max(0, text.Length - NamePart); index < text.Length; index++)
        {
            var character = text[index];
            // The < 128 test keeps non-ASCII letters out, since IsLetterOrDigit alone would let
            // them through.
            builder.Append(character < 128 && char.IsLetterOrDigit(character) ? character : '_');
        }
        return builder.ToString();
    }

    /// <summary>A 32-bit FNV-1a hash of the text, one byte per narrow character and low byte first for wide ones.</summary>
    public static uint Hash(string text)
    {
        // FNV-1a 32-bit offset basis; the multiplier below is the matching FNV prime, and uint
        // arithmetic wraps on overflow as intended.
        var hash = 2166136261u;
        var value = text ?? "";
        foreach (var character in value)
        {
            // Characters below 256 feed one byte, so Latin-1 text hashes as its single-byte
            // encoding.
            if (character < 256)
            {
                hash ^= character;
                hash *= 16777619u;
            }
            else
            {
                // Wider characters feed two bytes, low byte first.
                hash ^= character & 255u;
                hash *= 16777619u;
                hash ^= (uint)(character >> 8);
                hash *= 16777619u;
            }
        }
        return hash;
    }

    /// <summary>The first spare build category not in <paramref name="used"/>; -1 when all are taken.</summary>
    public static int SpareCategory(ICollection<int> used)
    {
        // Returns the first in preference order; a null set means none are taken, giving 5.
        foreach (var category in SpareCategories)
        {
            if (used is null || !used.Contains(category)) { return category; }
        }
        return -1;
    }

    /// <summary>The build category numbers free for new tabs, in order of preference.</summary>
    public static readonly int[] SpareCategories = { 5, 6, 7, 8 };
}
