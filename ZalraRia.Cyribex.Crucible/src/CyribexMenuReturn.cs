using System;

namespace ZalraRia.Cyribex.Crucible {
  // After a feature is chosen from the menu, this tracks whether a game window opens and
  // closes again, so the menu can be reopened once it has. If no window opens within the
  // grace, the pending return is forgotten.
  // Pure state machine; the watcher turns the result into the rebuild.
  public sealed class CyribexMenuReturn {
    public const float Grace = 1f;

    private bool pending;
    private bool seen;
    private float deadline;
    private int generation;

    public bool Pending {
      get { return pending; }
    }

    /// <summary>
    /// Each call starts a new grace window and invalidates any outstanding Suspension.
    /// </summary>
    public void Chosen(float now) {
      generation++;
      pending = true;
      seen = false;
      deadline = now + Grace;
    }

    public void Clear() {
      generation++;
      pending = false;
      seen = false;
    }

    // Clears the pending return for the duration of some work; Resume restores it only if
    // nothing changed the state in between.
    public Suspension Suspend() {
      bool wasPending = pending;
      Clear();
      return new Suspension(this, generation, wasPending);
    }

    public sealed class Suspension : IDisposable {
      private readonly CyribexMenuReturn owner;
      private readonly int generation;
      private readonly bool pending;
      private bool finished;

      internal Suspension(CyribexMenuReturn owner, int generation, bool pending) {
        this.owner = owner;
        this.generation = generation;
        this.pending = pending;
      }

      /// <summary>
      /// Becomes false once anything calls Chosen or Clear after the suspension, or once it is
      /// resumed or disposed.
      /// </summary>
      public bool IsCurrent { get { return !finished && owner.generation == generation; } }

      public void Resume(float now) {
        if (finished) return;
        finished = true;
        // Restarts the grace from now rather than from the original choice.
        if (pending && owner.generation == generation) owner.Chosen(now);
      }

      public void Dispose() { finished = true; }
    }

    public CyribexMenuReturnAction Tick(float now, bool windowOpen) {
      if (!pending) return CyribexMenuReturnAction.None;
      if (windowOpen) {
        // The window has been seen; stay pending until it closes.
        if (seen) return CyribexMenuReturnAction.None;
        seen = true;
        // Reported only on the first tick that sees the window, so the game menu is closed once.
        return CyribexMenuReturnAction.CloseGameMenu;
      }
      if (seen) {
        Clear();
        return CyribexMenuReturnAction.Reopen;
      }
      // No window yet: wait out the grace, then give up.
      if (now < deadline) return CyribexMenuReturnAction.None;
      Clear();
      return CyribexMenuReturnAction.Forget;
    }
  }
}
