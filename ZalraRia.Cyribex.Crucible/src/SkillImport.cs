namespace ZalraRia.Cyribex.Crucible;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One skill's migration, planned or applied, for the report.</summary>
public sealed class SkillImportAction
{
    internal SkillImportAction(SkillDefinition target, string sourceIdentity, SkillProgress imported, SkillProgress? previous, bool applied)
    {
        Target = target;
        SourceIdentity = sourceIdentity;
        Source = SkillId.FromIdentity(sourceIdentity);
        Imported = imported;
        Previous = previous;
        Applied = applied;
        Marker = SkillImport.MarkerFor(target.Identity);
    }

    public SkillDefinition Target { get; }

    public string SourceIdentity { get; }

    public SkillId Source { get; }

    public SkillProgress Imported { get; }

    /// <summary>The target's own progress, null when there is none.</summary>
    public SkillProgress? Previous { get; }

    /// <summary>False when the target is already at least as far along.</summary>
    public bool Applied { get; }

    public string Marker { get; }

    public override string ToString() =>
        (Applied ? "import " : "keep ") + SourceIdentity + " -> " + Target.Identity + " " + Imported;
}

/// <summary>
/// Migrations from other skill systems, run once per skill: a marker
/// records the migration, and a skill with its marker is never imported
/// again.
/// </summary>
public static class SkillImport
{
    public const string MarkerPrefix = "cyribex.skills.imported.";

    public static string MarkerFor(string identity) => MarkerPrefix + SkillIdentities.Require(identity, nameof(identity));

    /// <summary>
    /// The migrations for the saved skills: each skill without a marker
    /// imports from the first of its sources the player has a finite level
    /// in. The level is clamped to the 0 to 100 range, and a negative or
    /// infinite accumulator becomes 0.
    /// </summary>
    public static IReadOnlyList<SkillImportAction> Plan(
        IEnumerable<SkillRecord> saved,
        IEnumerable<SkillDefinition> skills,
        Func<string, bool> hasMarker)
    {
        if (saved == null)
        {
            throw new ArgumentNullException(nameof(saved));
        }
        if (skills == null)
        {
            throw new ArgumentNullException(nameof(skills));
        }
        if (hasMarker == null)
        {
            throw new ArgumentNullException(nameof(hasMarker));
        }
        Dictionary<int, SkillRecord> records = new();
        foreach (SkillRecord record in saved)
        {
            // When a type occurs more than once, the later record wins.
            records[record.Type] = record;
        }
        List<SkillImportAction> plan = new();
        foreach (SkillDefinition skill in skills)
        {
            // A skill with no import sources, or one whose marker is already set, gets no plan
            // entry at all.
            if (skill.ImportFrom.Count == 0 || hasMarker(MarkerFor(skill.Identity)))
            {
                continue;
            }
            foreach (string source in skill.ImportFrom)
            {
                // Sources are tried in order; one that is missing or has a NaN or infinite level
                // is skipped, and the first usable one ends the search.
                if (records.TryGetValue(SkillId.FromIdentity(source).Value, out SkillRecord raw) && !float.IsNaN(raw.Level) && !float.IsInfinity(raw.Level))
                {
                    SkillProgress imported = new(
                        SkillMath.Clamp(raw.Level, 0f, SkillMath.MaxLevel),
                        raw.Accumulator > 0f && !float.IsInfinity(raw.Accumulator) ? raw.Accumulator : 0f);
                    SkillProgress? previous = records.TryGetValue(skill.Id.Value, out SkillRecord own)
                        ? new SkillProgress(own.Level, own.Accumulator)
                        : null;
                    // Written as a negated comparison so that a NaN previous level still lets the
                    // import apply. For example, a previous level of 30 against an imported 25
                    // keeps the old value.
                    bool apply = previous == null || !(previous.Value.Level >= imported.Level);
                    // Actions that are not applied are still listed, so the report can show them.
                    plan.Add(new SkillImportAction(skill, source, imported, previous, apply));
                    break;
                }
            }
        }
        return plan;
    }

    /// <summary>The savedata with the applied migrations written into it; the rest passes through.</summary>
    public static IReadOnlyList<SkillRecord> Apply(IEnumerable<SkillRecord> saved, IEnumerable<SkillImportAction> plan)
    {
        List<SkillRecord> records = (saved ?? throw new ArgumentNullException(nameof(saved))).ToList();
        foreach (SkillImportAction action in plan ?? throw new ArgumentNullException(nameof(plan)))
        {
            if (!action.Applied)
            {
                continue;
            }
            // Drops every existing record of the target type, including duplicates, before adding
            // the imported one, so the target ends up with a single record at the end of the list.
            records.RemoveAll(r => r.Type == action.Target.Id.Value);
            records.Add(new SkillRecord(action.Target.Id.Value, action.Imported.Level, action.Imported.Accumulator));
        }
        return records;
    }
}
