namespace ZalraRia.Cyribex.Crucible;

using System;

/// <summary>One visible row in a folder-style view; ids and text are supplied by the owner without interpretation.</summary>
public sealed class KitFolderLine
{
    /// <summary>The deepest visual nesting level.</summary>
    private const int MaxDepth = 8;

    /// <summary>The caller's stable, case-sensitive identity.</summary>
    public string Id { get; }

    /// <summary>The row label.</summary>
    public string Text { get; }

    /// <summary>Visual nesting depth after clamping to eight levels.</summary>
    public int Depth { get; }

    /// <summary>Whether this is the owner's selected current location.</summary>
    public bool Current { get; }

    /// <summary>Whether the owner treats this as the parent/up row.</summary>
    public bool Up { get; }

    /// <summary>Whether this row may be renamed.</summary>
    public bool Renames { get; }

    /// <summary>Builds a clamped folder line; rename is always false for empty ids.</summary>
    public KitFolderLine(string id, string text, int depth = 0, bool current = false, bool up = false, bool renames = true)
    {
        // Only the id is required; a null text falls back to the id.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Text = text ?? id;
        // Depth is clamped to 0 through 8, so -3 gives 0 and 12 gives 8.
        Depth = Math.Max(0, Math.Min(MaxDepth, depth));
        Current = current;
        Up = up;
        // An empty id never renames, whatever the caller asked.
        Renames = renames && id.Length > 0;
    }
}
