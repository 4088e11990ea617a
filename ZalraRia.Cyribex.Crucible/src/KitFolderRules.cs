namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;

/// <summary>Side-effect-free rules shared by the folder/profile editors and their renderers.</summary>
public static class KitFolderRules
{
    /// <summary>The gap between two breadcrumbs.</summary>
    private const int BreadcrumbGap = 4;

    /// <summary>Requires non-null ids that are unique ordinally, before any caller clears or overwrites a view list.</summary>
    public static void CheckRows(IReadOnlyList<KitFolderLine> rows)
    {
        // All rows are checked before the caller touches a view, so a duplicate id fails with the
        // list unchanged.
        if (rows is null) { throw new ArgumentNullException(nameof(rows)); }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (row is null || !ids.Add(row.Id)) { throw new ArgumentException("Folder rows require unique ids.", nameof(rows)); }
        }
    }

    /// <summary>The index of the first crumb to show so that the crumbs from it to the last fit in <paramref name="available"/>;
    /// the last is always kept; zero when there are no widths.</summary>
    public static int BreadcrumbStart(float available, IReadOnlyList<float> widths)
    {
        // The last crumb is kept even when available is zero or negative.
        if (widths is null || widths.Count == 0) { return 0; }
        var used = 0f;
        var start = widths.Count - 1;
        for (var index = widths.Count - 1; index >= 0; index--)
        {
            // Negative widths count as zero, and each earlier crumb pays one 4-unit gap: widths
            // 30,40,50 in 100 give 50, then 44 for 94, then 34 would pass 100, so start is 1.
            var width = Math.Max(0f, widths[index]) + (index < widths.Count - 1 ? BreadcrumbGap : 0);
            // The final crumb is always kept, even when it alone does not fit.
            if (index < widths.Count - 1 && used + width > available) { break; }
            used += width;
            start = index;
        }
        return start;
    }

    /// <summary>Trims a folder/profile name and rejects empty, controlling or over-limit input; <c>null</c> means no mutation.</summary>
    public static string Name(string value, int limit)
    {
        // Trimming comes first, so the limit and checks apply to the trimmed text; "  ab " with
        // limit 2 gives "ab".
        var text = value?.Trim();
        // A limit below one rejects everything.
        if (string.IsNullOrEmpty(text) || limit < 1 || text.Length > limit) { return null; }
        foreach (var character in text)
        {
            // A control character anywhere inside, after trimming, rejects the whole name rather
            // than stripping it.
            if (char.IsControl(character)) { return null; }
        }
        return text;
    }
}
