using HarmonyLib;
using UnityEngine;
namespace ZalraRia.Cyribex.Crucible.UI {
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage), typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool), typeof(bool))]
    internal static class KitNoticePatches {
        /// <summary>
        /// Kit icons are supplied only when the vanilla caller did not bring its own.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(MessageHud.MessageType __0, string __1, ref Sprite __3, bool __4, bool __runOriginal) {
            // Nothing is added when another prefix skipped the original, for centre messages, when
            // the caller gave a sprite, or when the HUD is hidden and the message was not asked to
            // show anyway.
            if (!__runOriginal || !CyribexHeadless.AllowsUi || !CrucibleUiPlugin.Active || __0 != MessageHud.MessageType.TopLeft || __3 != null || (Hud.IsUserHidden() && !__4))
                return;
            // A null result leaves the message without an icon, as before.
            __3 = KitNoticeIcons.Find(__1);
        }
    }
}
