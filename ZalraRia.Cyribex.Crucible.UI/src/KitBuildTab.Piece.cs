/*
 * Connects a KitBuildTab to the game's build menu through Harmony patches. KitBuildPieceList is
 * the provider object through which the piece table gets the tab's pieces; it offers no tags of
 * its own. KitBuildTabPatches forwards menu lifecycle and refresh events to KitBuildTab,
 * KitBuildFit and KitBuildFolders. It also vetoes placing, removing, favouriting and
 * recent-tracking of tab entries; a check that throws is logged and lets the game proceed.
 * KitBuildTabListFilter strips installed entries from the game's usage, material, recent and
 * favourite lists. Around Player.Save, BeforeSave's result travels through Harmony's __state to
 * AfterSave.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // Provider membership for the piece table.

    internal sealed class KitBuildPieceList : IPieceList
    {
        private readonly KitBuildTab tab;
        /// <summary>Withdrawn from 'List', so the tab shows no pieces and no tags.</summary>
        public bool Dead;

        public KitBuildPieceList(KitBuildTab tab) { this.tab = tab; }

        public string DisplayName => tab.Caption;
        /// <summary>
        /// Tags show only while the list is live and the tab asks for a tag column. The list itself
        /// has none: count 0 and no separator.
        /// </summary>
        public bool ShowTags => !Dead && tab.TagColumn;
        public bool CanCustomizeTags => false;
        public int TagCount => 0;
        public int TagSeparatorIndex => -1;

        public string GetTagDisplayName(int index) => "";
        public int GetTagIdByIndex(int index) => -1;

        public void UpdateAvailableTags(PieceTable pieceTable) { }

        /// <summary>
        /// tagId is ignored, so the whole tab listing goes into resultOut; nothing is added once
        /// Dead is set.
        /// </summary>
        public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable,
            IList<Piece> resultOut)
        {
            if (!Dead) tab.List(pieceTable, resultOut);
        }
    }

    // Hooks that install the tab in the build menu and keep its entries from
    // being placed, removed, favoured or remembered as recent.

    [HarmonyPatch]
    internal static class KitBuildTabPatches
    {
        /// <summary>
        /// Runs a hook body and logs any exception instead of letting it reach the game's method.
        /// </summary>
        private static void Guard(string what, Action action) {
            try { action(); }
            catch (Exception exception) {
                CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab {what} failed: {exception}"); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), "Awake")]
        private static void MenuAwake(BuildUi __instance) {
            Guard("install", () => KitBuildTab.MenuAwake(__instance));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), "OnDestroy")]
        private static void MenuDestroyed(BuildUi __instance) {
            Guard("menu teardown", () => KitBuildTab.MenuDestroyed(__instance));
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
        private static void FolderDrags(BuildUi __instance) {
            Guard("folder drag handles", () => KitBuildTab.SyncFolderButtons(__instance));
        }

        /// <summary>
        /// A second postfix on the same method keeps row fitting guarded on its own, so a failure
        /// in drag-handle sync does not stop it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
        private static void FitRows(BuildUi __instance) {
            Guard("row fit", () => KitBuildFit.Fit(__instance));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
        private static void BeforeOpen() {
            Guard("view", KitBuildTab.TickViews);
        }

        /// <summary>
        /// TickViews runs both before and after OpenBuildMenu, and MenuOpened follows the second
        /// tick.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
        private static void AfterOpen() {
            Guard("view", KitBuildTab.TickViews);
            Guard("open", KitBuildTab.MenuOpened);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BuildUi), "ConfigureButtonNavigation")]
        private static void FolderNavigation(BuildUi __instance) {
            Guard("folder navigation", () => KitBuildFolders.NativeFolderNavigation(__instance));
        }

        /// <summary>
        /// PieceClicked's answer decides whether the game's own OnSelectPiece runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildUi), "OnSelectPiece")]
        private static bool EntryClick(Piece piece) {
            return Ask(() => KitBuildTab.PieceClicked(piece));
        }

        /// <summary>
        /// Favouriting is skipped for tab entries; a null button lets the game run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildUi), "PressedFavoriteButton")]
        private static bool NoFavourite(BuildUiPieceButton btn) {
            return Ask(() => btn == null || !KitBuildTab.IsAnyEntry(btn.Piece));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BuildUi), "AddRecentPiece")]
        private static bool NoRecent(Piece piece) {
            return Ask(() => !KitBuildTab.IsAnyEntry(piece));
        }

        /// <summary>
        /// LearnQuietly's answer decides whether the game's AddKnownPiece runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        private static bool LearnQuietly(Player __instance, Piece piece) {
            return Ask(() => KitBuildTab.LearnQuietly(__instance, piece));
        }

        /// <summary>
        /// Priority.Last runs this after other prefixes. If one of them already skipped the
        /// original, this returns false too and leaves __result as they set it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static bool NoPlace(Piece piece, ref bool __result, bool __runOriginal) {
            if (!__runOriginal) return false;
            // For a tab entry, placement is refused and reported as failed through __result.
            if (!Ask(() => !KitBuildTab.IsAnyEntry(piece))) {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static bool NoRemove(Player __instance, ref bool __result, bool __runOriginal) {
            if (!__runOriginal) return false;
            // Only the local player's removal is checked, against the piece that player has
            // selected.
            if (!Ask(() => __instance != Player.m_localPlayer
                || !KitBuildTab.IsAnyEntry(__instance.GetSelectedPiece()))) {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// BeforeSave's result reaches the finalizer through __state, which stays null if
        /// BeforeSave throws.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "Save")]
        private static void BeforeSave(Player __instance,
            out List<(KitBuildTab, IReadOnlyList<string>)> __state) {
            List<(KitBuildTab, IReadOnlyList<string>)> withdrawn = null;
            Guard("save", () => withdrawn = KitBuildTab.BeforeSave(__instance));
            __state = withdrawn;
        }

        /// <summary>
        /// As a finalizer this runs even when Save throws, so AfterSave always receives what
        /// BeforeSave returned.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "Save")]
        private static void AfterSave(Player __instance,
            List<(KitBuildTab, IReadOnlyList<string>)> __state) {
            Guard("save", () => KitBuildTab.AfterSave(__instance, __state));
        }

        /// <summary>
        /// While GroupControlActive is true, the local player's crouch input is cleared before the
        /// game sees it.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void GroupControl(Player __instance, ref bool crouch) {
            if (crouch && __instance == Player.m_localPlayer && KitBuildTab.GroupControlActive())
                crouch = false;
        }

        /// <summary>
        /// Fails open: an exception is logged and true is returned, so the game's original method
        /// runs.
        /// </summary>
        private static bool Ask(Func<bool> question) {
            try { return question(); }
            catch (Exception exception) {
                CrucibleUiPlugin.Log?.Error($"Crucible.UI: build tab guard failed: {exception}");
                return true;
            }
        }
    }

    /// <summary>
    /// Keeps installed entries out of the game's own piece lists: by usage,
    /// by material, recent and favourites. A filter that throws is logged and
    /// leaves the list as the game built it.
    /// </summary>
    [HarmonyPatch]
    internal static class KitBuildTabListFilter
    {
        /// <summary>
        /// The one postfix is applied to GetAvailablePiecesWithTag on each of the four game lists.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag));
            yield return AccessTools.Method(typeof(ByMaterialPieceList), nameof(ByMaterialPieceList.GetAvailablePiecesWithTag));
            yield return AccessTools.Method(typeof(RecentPieceList), nameof(RecentPieceList.GetAvailablePiecesWithTag));
            yield return AccessTools.Method(typeof(FavoritePieceList), nameof(FavoritePieceList.GetAvailablePiecesWithTag));
        }

        [HarmonyPostfix]
        private static void Postfix(IList<Piece> resultOut) {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            try { for (int i = resultOut.Count - 1; i >= 0; i--)
                    if (KitBuildTab.IsInstalledEntry(resultOut[i])) resultOut.RemoveAt(i); }
            catch (Exception exception) {
                CrucibleUiPlugin.Log?.Error("Crucible.UI: build tab list filter failed: " + exception); }
        }
    }
}
