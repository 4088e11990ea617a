/*
 * Wraps one GuardScope and audits the local player's marked items around it: the count taken at
 * construction is compared with the count after the scope is disposed. CheatMarks.Audit judges the
 * change, given the action and the reported incoming marks, and a violation is only logged as a
 * warning.
 */
using System;
using HarmonyLib;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Top-level, fixed-body classification inside a save operation. It cannot be replaced or nested.</summary>
public sealed class GuardedOperation : IDisposable
{
    private readonly int before;
    private int incoming;
    public GuardScope Scope { get; }
    internal GuardedOperation(GuardScope scope) { Scope = scope; before = CyribexAchievementGuard.LocalMarkedCount(); }
    public void ReportConsumed(ItemDrop.ItemData item) { if (item != null) Scope.ReportConsumed(item.m_cheated); }
    public void ReportConsumed(bool marked) => Scope.ReportConsumed(marked);
    /// <summary>
    /// A count of zero or less is ignored, so the incoming total never decreases.
    /// </summary>
    public void ReportIncomingMarked(int count = 1) { if (count > 0) incoming += count; }
    public void Dispose()
    {
        // A second Dispose returns here, so the scope is disposed and audited only once.
        if (Scope.Disposed) return;
        Scope.Dispose(); int after = CyribexAchievementGuard.LocalMarkedCount();
        if (CheatMarks.Audit(Scope.Action, before, after, incoming) == GuardAudit.Violation)
            CyribexAchievementGuard.Log?.Warning("Achievement guard: " + Scope + " raised the marked item count from " +
                before + " to " + after + "; Cyribex QoL must not mark items as cheated.");
    }
}
