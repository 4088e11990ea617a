/*
 * Decides whether a configuration scope may be edited and migrates configuration from one schema
 * number to a newer one. A local scope is always editable, while a server-authoritative scope
 * needs both a ready authority and an admin session. Migration first picks exactly one single-step
 * migration for each version between current and target, and only then backs up, applies the steps
 * in order and persists the target number.
 */
using System.Collections.Generic;
using System;
using System.Linq;
namespace ZalraRia.Cyribex.Crucible;
public static class ConfigAuthority
{
    public static bool CanEdit(ConfigScope scope, SessionSnapshot session) => session != null && CanEdit(scope, session.AuthorityReady, session.IsAdmin);
    /// <summary>
    /// Any scope other than these two values yields false, whatever the flags.
    /// </summary>
    public static bool CanEdit(ConfigScope scope, bool authorityAvailable, bool isAdmin) =>
        scope == ConfigScope.Local || (scope == ConfigScope.ServerAuthoritative && authorityAvailable && isAdmin);
}
public sealed class MigrationStep
{
    public int From { get; }
    public int To { get; }
    public Action Apply { get; }
    public MigrationStep(int from, int to, Action apply)
    {
        // A step must go up by exactly one, so 3 to 4 is accepted while 3 to 5 or 4 to 3 throws.
        if (from < 0 || to != from + 1)
        {
            throw new ArgumentException("Migration must advance one schema.");
        }
        From = from;
        To = to;
        Apply = apply ?? throw new ArgumentNullException(nameof(apply));
    }
}
public static class ConfigMigration
{
    public static void Run(int current, int target, IReadOnlyList<MigrationStep> steps, Action backup, Action<int> persist)
    {
        if (current < 0 || target < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(current));
        }
        if (current > target)
        {
            throw new NotSupportedException("Future configuration schema; file left unchanged.");
        }
        List<MigrationStep> selected = [];
        for (int version = current; version < target; version++)
        {
            var matches = steps.Where(s => s.From == version && s.To == version + 1).ToArray();
            // Zero matches or two matches for one version both throw, before backup or any step
            // has run.
            if (matches.Length != 1)
            {
                throw new InvalidOperationException("Missing or ambiguous migration step.");
            }
            selected.Add(matches[0]);
        }
        // When current equals target there is nothing to do, so backup and persist are skipped.
        if (selected.Count == 0)
        {
            return;
        }
        // If a step throws, the remaining steps and persist are not run, and the backup has
        // already been taken.
        backup();
        foreach (MigrationStep step in selected)
        {
            step.Apply();
        }
        persist(target);
    }
}
