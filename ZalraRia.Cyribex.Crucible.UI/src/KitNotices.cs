/*
 * Shows a KitNotice on behalf of an active product registration. Show marks the notice consumed.
 * When UI is unavailable it only logs; when the HUD is hidden and the notice may not show, it
 * drops it and still returns true. Otherwise it tries a registered notice capability provider, or,
 * when none is registered, the kit's own panel. If neither path is taken or succeeds, it falls
 * back to the native MessageHud call for the kind. Notices accepted by a custom path are written
 * to the message log through AddLog.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Contracts;
namespace ZalraRia.Cyribex.Crucible.UI {
    public static class KitNotices {
        public const string CapabilityId = "cyribex.ui.notices";
        public static readonly Version ContractVersion = new Version(1, 0);
        static readonly CapabilityLink<IKitNoticeProvider> provider = new CapabilityLink<IKitNoticeProvider>(CapabilityId, ContractVersion);
        static bool dispatching;
        public static bool Show(ProductRegistration source, KitNotice notice) {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (notice == null) throw new ArgumentNullException(nameof(notice));
            // Consumed is set before any dispatch, so reusing an instance returns false even when
            // the first attempt showed nothing.
            if (!source.IsActive || notice.Consumed) return false;
            notice.Consumed = true;
            if (!CyribexHeadless.AllowsUi || !CrucibleUiPlugin.Active || MessageHud.instance == null) {
                CrucibleUiPlugin.Log?.Info($"{source.Metadata.Name}: {notice.Text}");
                return false;
            }
            if (Hud.IsUserHidden() && !notice.ShowWhenHidden)
                return true;
            // While a provider runs, nested Show calls skip both custom paths and go to the native
            // messages, which stops recursion.
            if (!dispatching) {
                bool external = Plugin.IsReady && Plugin.Services.Capabilities.Any(CapabilityId);
                // If the capability is listed but no provider is obtained, neither custom path
                // runs and the native messages are used.
                if (external && provider.TryGet(Plugin.Services.Capabilities, out var host)) {
                    bool handled = false;
                    dispatching = true;
                    // A throwing provider counts as declining; the finally clears dispatching
                    // either way.
                    try { handled = host.TryShow(source, notice); } catch (Exception ex) { CrucibleUiPlugin.Log?.Warning($"Notice provider declined after {ex.GetType().Name}"); } finally { dispatching = false; }
                    // Only the custom paths are journaled here; the native calls below receive the
                    // Log flag themselves.
                    if (handled) { Journal(notice); return true; }
                } else if (!external) {
                    bool handled = false;
                    try { handled = KitNoticePanel.TryShow(notice); } catch (Exception ex) { CrucibleUiPlugin.Log?.Warning($"Notice stack declined after {ex.GetType().Name}"); }
                    if (handled) { Journal(notice); return true; }
                }
            }
            try {
                switch (notice.Kind) {
                    case KitNoticeKind.TopLeft:
                    case KitNoticeKind.Center:
                        MessageHud.instance.ShowMessage(notice.Kind == KitNoticeKind.Center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, notice.RawText, notice.Amount, notice.Icon, notice.ShowWhenHidden, notice.Log);
                        break;
                    case KitNoticeKind.Unlock:
                        MessageHud.instance.QueueUnlockMsg(notice.Icon, notice.Title, notice.RawText);
                        break;
                    case KitNoticeKind.Biome:
                        MessageHud.instance.ShowBiomeFoundMsg(notice.RawText, notice.Stinger);
                        break;
                }
                // True for every defined kind, which the KitNotice constructor guarantees.
                return true;
            } catch (Exception ex) {
                CrucibleUiPlugin.Log?.Warning($"Native notice unavailable: {ex.GetType().Name}");
                return false;
            }
        }
        internal static string Localize(string value) => Localization.instance == null ? value : Localization.instance.Localize(value);
        static void Journal(KitNotice notice) {
            if (!notice.Log || notice.Kind == KitNoticeKind.Biome)
                return;
            // Unlocks are journaled as title and raw text; other kinds use the localized Text.
            string text = notice.Kind == KitNoticeKind.Unlock ? notice.Title + ": " + notice.RawText : notice.Text;
            try {
                if (MessageHud.instance != null) Native.Journal(MessageHud.instance, text);
            } catch (Exception ex) {
                CrucibleUiPlugin.Log?.Warning($"Accepted notice journal failed: {ex.GetType().Name}");
            }
        }
        static class Native {
            /// <summary>
            /// Bound once by reflection to MessageHud's AddLog(string) when Native is first used.
            /// </summary>
            internal static readonly Action<MessageHud, string> Journal = AccessTools.MethodDelegate<Action<MessageHud, string>>(AccessTools.Method(typeof(MessageHud), "AddLog", new[]{typeof(string)}));
        }
    }
}
