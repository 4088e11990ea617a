namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;

/// <summary>
/// Keeps the choice a player made in a tab list across rebuilds: when the list has been refilled and the remembered piece
/// is present again but not ticked, it is re-selected; otherwise the ticked one becomes the choice.
/// </summary>
public sealed class KitBuildTabSelection
{
    /// <summary>What the player chose, whether or not it is in the list; null when they have not chosen.</summary>
    public string Chosen { get; private set; }

    /// <summary>Whether the next pass should check the list for the remembered choice.</summary>
    private bool verify;

    /// <summary>Forgets the choice, as opening the menu does: every window starts from its first tab.</summary>
    public void Reset()
    {
        // Clearing verify too keeps a stale choice from being re-selected after the menu reopens.
        Chosen = null;
        verify = false;
    }

    /// <summary>Called once the list has been rebuilt: the next pass may find a withdrawn piece rejoin.</summary>
    public void Filled() => verify = true;

    /// <summary>Remembers the choice the player made; an id that is refused throws.</summary>
    public void Choose(string id)
    {
        // Same id rules as tab entries, so a refused id never becomes the remembered choice.
        var refusal = KitBuildTabRules.IdRefusal(id);
        if (refusal is not null) { throw new ArgumentException("Tab entry id refused (" + refusal + ").", nameof(id)); }
        Chosen = id;
        verify = true;
    }

    /// <summary>
    /// What a pass should re-select, given the one it found (null when none is ticked) and a presence check: the remembered
    /// choice when the list was to be checked, the choice differs from the found one and is present again; otherwise null,
    /// and the found one becomes the choice.
    /// </summary>
    public string Track(string selected, Func<string, bool> present)
    {
        // The remembered choice is only re-selected when verification was requested, differs from
        // the tick and is reported present again.
        string wanted = null;
        if (verify && Chosen is not null && !string.Equals(selected, Chosen, StringComparison.Ordinal)
            && present is not null && present(Chosen))
        {
            wanted = Chosen;
        }
        else
        {
            // Otherwise the found tick, even null, becomes the choice, so unticking everything
            // forgets it.
            Chosen = selected;
        }
        // Verification lasts one pass; a later rebuild must call Filled or Choose again.
        verify = false;
        return wanted;
    }
}

/// <summary>The pieces a tab has baptised as known, so withdrawing them again removes only our own and never one the game had.</summary>
public sealed class KitKnownNames
{
    /// <summary>How many of our names are on loan.</summary>
    public int Count => added.Count;

    /// <summary>Makes <paramref name="name"/> known; a name that was already known is left to the game, never withdrawn.</summary>
    public bool Learn(ISet<string> known, string name)
    {
        // A name already added is refused before touching the set, so Learn never claims the same
        // name twice.
        if (known is null || string.IsNullOrEmpty(name) || added.Contains(name)) { return false; }
        // A name the set already held belongs to the game and is not recorded, so Withdraw never
        // removes it.
        if (!known.Add(name)) { return false; }
        added.Add(name);
        return true;
    }

    /// <summary>
    /// The ones we added that are still there, withdrawn; one the game had forgotten already is skipped, not our business.
    /// The names already withdrawn are not returned a second time, so calling this twice never loses anything.
    /// </summary>
    public IReadOnlyList<string> Withdraw(ISet<string> known)
    {
        // Only names actually removed are returned; an absent one is skipped, so a second call
        // returns nothing new.
        var removed = new List<string>();
        if (known is null) { return removed; }
        foreach (var name in added)
        {
            // added is left intact so Restore can put the names back later.
            if (known.Remove(name)) { removed.Add(name); }
        }
        return removed;
    }

    /// <summary>Puts names a previous withdrawal took out back into the known set, if they are still ours.</summary>
    public void Restore(ISet<string> known, IReadOnlyList<string> withdrawn)
    {
        if (known is null || withdrawn is null) { return; }
        foreach (var name in withdrawn)
        {
            // Names forgotten since the withdrawal (after Unlearn or Reset) are not put back.
            if (added.Contains(name)) { known.Add(name); }
        }
    }

    /// <summary>Withdraws all our names and forgets them, as at the close of a world.</summary>
    public void Unlearn(ISet<string> known)
    {
        // Withdraw runs first, while added still lists what to remove; clearing first would leave
        // our names in the set.
        Withdraw(known);
        added.Clear();
    }

    /// <summary>Forgets our names without touching the set, as on an opening: they were never written to the game.</summary>
    public void Reset() => added.Clear();

    /// <summary>Names this learner put there; ordinal, never culture.</summary>
    private readonly HashSet<string> added = new(StringComparer.Ordinal);
}

/// <summary>
/// Which pieces are currently ticked in a tab and how the ticks may be extended by an inclusive range from an anchor.
/// </summary>
public sealed class KitBuildTabPicks
{
    /// <summary>The set itself.</summary>
    private readonly HashSet<string> picked = new(StringComparer.Ordinal);

    /// <summary>The listed ids in display order; the ranges depend on it and every live row shares it.</summary>
    private readonly List<string> order = new();

    /// <summary>What a shift click ranges from, kept across clicks that only toggle; null until there is one.</summary>
    private string anchor;

    /// <summary>Whether an id is currently picked; false for null.</summary>
    public bool Contains(string id) => id is not null && this.picked.Contains(id);

    /// <summary>Every picked id in display order — what a copy says and what a teardown keeps.</summary>
    public IReadOnlyList<string> Snapshot() => this.order.FindAll(this.picked.Contains).AsReadOnly();

    /// <summary>Installs the ids shown, in their display order; picks and anchor no longer listed are dropped.
    /// Refuses what KitBuildTabRules.CheckEntries refuses, before anything is changed.</summary>
    public void SetOrder(IReadOnlyList<string> shown)
    {
        // Validation runs before Clear so a refused list leaves order, picks and anchor as they
        // were.
        KitBuildTabRules.CheckEntries(shown);
        this.order.Clear();
        this.order.AddRange(shown);
        var present = new HashSet<string>(this.order, StringComparer.Ordinal);
        // Picks no longer shown are dropped so Snapshot and ranges only see listed ids.
        this.picked.RemoveWhere(id => !present.Contains(id));
        if (this.anchor is not null && !present.Contains(this.anchor)) { this.anchor = null; }
    }

    /// <summary>A plain click toggles one piece and anchors there; a shift click fills the inclusive range from the anchor instead, keeping the other picks only with ctrl.</summary>
    public void Click(string id, bool ctrl, bool shift)
    {
        // Clicks on unlisted ids, null included, are ignored entirely.
        if (!this.order.Contains(id)) { return; }
        var from = this.anchor is null ? -1 : this.order.IndexOf(this.anchor);
        var at = this.order.IndexOf(id);
        // Shift without an anchor falls through to a plain toggle that sets the anchor.
        if (shift && from >= 0)
        {
            // A range replaces the picks unless ctrl is held; the anchor stays so further shift
            // clicks range from the same point.
            if (!ctrl) { this.picked.Clear(); }
            // The range is inclusive both ways: anchor at 5 and a click at 2 pick 2 through 5.
            for (var index = Math.Min(from, at); index <= Math.Max(from, at); index++) { this.picked.Add(this.order[index]); }
            return;
        }
        // A toggle: removes when picked, adds otherwise, then anchors on this id.
        if (!this.picked.Remove(id)) { this.picked.Add(id); }
        this.anchor = id;
    }

    /// <summary>A dragged box: picks exactly the listed ids among those kept and those it covers.</summary>
    public void Box(IReadOnlyList<string> kept, IReadOnlyList<string> touched)
    {
        // The anchor is kept; only the picks are replaced. kept and touched must not be null.
        this.picked.Clear();
        foreach (var id in kept) { if (this.order.Contains(id)) { this.picked.Add(id); } }
        foreach (var id in touched) { if (this.order.Contains(id)) { this.picked.Add(id); } }
    }

    /// <summary>Picks nothing and anchors nothing, as when a view is copied in or down.</summary>
    public void Clear()
    {
        this.picked.Clear();
        this.anchor = null;
    }
}
