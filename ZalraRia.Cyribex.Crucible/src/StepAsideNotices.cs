using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>
/// Which step-aside notices were already shown, so each one is shown once. The list is kept as
/// one line of comma-separated entries for the hidden [StepAside] NoticesShown setting.
/// </summary>
internal sealed class StepAsideNotices
{
    private readonly object gate = new();
    private readonly HashSet<string> shown = new(StringComparer.Ordinal);

    /// <summary>Adds the entries of a saved list; blank entries are skipped and a null list adds nothing.</summary>
    internal void Load(string saved)
    {
        if (string.IsNullOrWhiteSpace(saved)) return;
        lock (gate)
            foreach (string entry in saved.Split(','))
                if (entry.Trim().Length > 0) shown.Add(entry.Trim());
    }

    /// <summary>
    /// True the first time this product yields to this set of loaded sources; a product that
    /// does not yield is never shown.
    /// </summary>
    internal bool ShouldShow(StepAsideDecision decision)
    {
        if (decision == null) throw new ArgumentNullException(nameof(decision));
        if (!decision.Yield) return false;
        string sources = string.Join("+", decision.Present.Select(source => Escape(source.Guid))
            .Distinct(StringComparer.Ordinal).OrderBy(guid => guid, StringComparer.Ordinal));
        return Add("p:" + Escape(decision.ProductId ?? "") + "|" + sources);
    }

    /// <summary>True the first time this module of this product steps aside for this source.</summary>
    internal bool ShouldShow(ModuleStepAside aside)
    {
        if (aside == null) throw new ArgumentNullException(nameof(aside));
        return Add("m:" + Escape(aside.ProductId) + "|" + Escape(aside.ModuleId) + "|" + Escape(aside.Source.Guid));
    }

    /// <summary>The shown list in ordinal order, ready to be saved and loaded again.</summary>
    internal string Format()
    {
        lock (gate) return string.Join(",", shown.OrderBy(entry => entry, StringComparer.Ordinal));
    }

    private bool Add(string key)
    {
        lock (gate) return shown.Add(key);
    }

    /// <summary>
    /// Percent-escapes the characters the saved list uses as separators, and white space, so any
    /// plugin GUID or id keeps one entry on one line.
    /// </summary>
    private static string Escape(string value)
    {
        var text = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (c == '%' || c == ',' || c == '|' || c == '+' || char.IsWhiteSpace(c) || char.IsControl(c))
                text.Append('%').Append(((int)c).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
            else text.Append(c);
        }
        return text.ToString();
    }
}
