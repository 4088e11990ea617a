using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
  // A key that opens the shared menu from anywhere and closes it when it is open. Pure
  // policy: the watcher supplies the key state and how many entries are listed.
  public static class CyribexMenuKey {
    public const string Section = "General";
    public const string Name = "Cyribex Menu Key";
    public const string DefaultChord = "F8";
    public const InputContext Context = InputContext.Global;

    public static CyribexMenuKeyAction Decide(bool pressed, bool chooserOpen, int listed) {
      if (!pressed) return CyribexMenuKeyAction.None;
      // A press while the menu is open closes it.
      if (chooserOpen) return CyribexMenuKeyAction.Close;
      // Nothing listed: nothing to open.
      return listed > 0 ? CyribexMenuKeyAction.Open : CyribexMenuKeyAction.None;
    }
  }
}
