/*
 * Tracks which pieces are picked for moving several at once, using Ctrl or Shift clicks and a
 * rubber-band box over the piece grid. The selection lives in a KitBuildTabPicks, which is given
 * the tab's pick order again before each use. It is drawn by KitBuildPickMark components that
 * register through TrackMark and are repainted from it. Each clear increments PickGeneration, so a
 * drag that stored the generation at its start stops validating once the selection is cleared, the
 * view hides, a prompt opens, or the player or session changes. The pick area is a clear
 * full-viewport image behind the piece buttons that holds the KitBuildSelectionBox.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Ctrl and shift picking plus rubber-band selection over the piece grid.
    /// </summary>
    public sealed partial class KitBuildFolders
    {
        private readonly KitBuildTabPicks picks = new KitBuildTabPicks();
        private readonly List<KitBuildPickMark> marks = new List<KitBuildPickMark>();
        private Player pickActor;
        /// <summary>
        /// Player and session the picks belong to; TickPicks clears the picks when either changes.
        /// </summary>
        private long pickSession = -1;

        /// <summary>The picked entries in the order the caller supplied, folders first.</summary>
        public IReadOnlyList<string> PickedIds => picks.Snapshot();

        /// <summary>The pick session number; moves only when the selection is cleared.</summary>
        internal int PickGeneration { get; private set; }

        internal static bool Ctrl => CyribexInput.CtrlHeld;
        private static bool Shift => CyribexInput.ShiftHeld;

        /// <summary>Record a Ctrl or shift click; returns true when the click was a pick.</summary>
        internal bool BeforeClick(string id)
        {
            if (!Showing || TextInput.IsVisible())
            {
                return false;
            }
            // Clearing also ends any in-flight drag.
            if (!tab.Draggable(id))
            {
                // A click on a piece the tab will not drag drops the whole selection.
                ClearPicks();
                return false;
            }
            picks.SetOrder(tab.PickOrder());
            // With a modifier held, the click changes the selection, and true reports that the
            // click was taken as a pick.
            if (Ctrl || Shift)
            {
                picks.Click(id, Ctrl, Shift);
                PaintPicks();
                Player.m_localPlayer?.PlayButtonSound();
                return true;
            }
            // A plain click ends picking.
            ClearPicks();
            return false;
        }

        /// <summary>Pick set for a drag that began on id: the selection when id is in it.</summary>
        internal IReadOnlyList<string> DragSnapshot(string id)
        {
            picks.SetOrder(tab.PickOrder());
            // Dragging a piece that is not picked drags that piece alone and leaves the selection
            // as it is.
            if (!picks.Contains(id))
            {
                return new List<string> { id }.AsReadOnly();
            }
            return picks.Snapshot();
        }

        /// <summary>True while the drag that took generation is still the active one.</summary>
        internal bool DragValid(int generation) =>
            generation == PickGeneration && Showing && !TextInput.IsVisible() &&
            pickActor == Player.m_localPlayer && pickSession == Plugin.Session.Generation;

        /// <summary>Rubber band: apply the kept and swept ids to the selection.</summary>
        internal void SetBox(IReadOnlyList<string> kept, IReadOnlyList<string> touched)
        {
            if (!Showing || TextInput.IsVisible())
            {
                return;
            }
            picks.SetOrder(tab.PickOrder());
            // The order is refreshed before the box is applied, as on every pick path.
            picks.Box(kept, touched);
            PaintPicks();
        }

        /// <summary>Drop the selection; drags taken before this no longer validate.</summary>
        internal void ClearPicks()
        {
            picks.Clear();
            // Increments even when nothing was picked, so any drag already in progress stops
            // validating.
            PickGeneration++;
            PaintPicks();
        }

        private KitBuildSelectionBox selectionBox;

        private void TickPicks()
        {
            Player player = Player.m_localPlayer;
            long generation = Plugin.Session.Generation;
            // Picks do not survive a hide, an open prompt, or a change of player or session.
            if (!Showing || TextInput.IsVisible() || pickActor != player || pickSession != generation)
            {
                ClearPicks();
            }
            pickActor = player;
            pickSession = generation;
            // The order and the marks are refreshed on each Tick, even when nothing changed.
            picks.SetOrder(tab.PickOrder());
            PaintPicks();
            if (selectionBox != null)
            {
                // The rubber-band area is active only while the view shows and no prompt is open.
                selectionBox.gameObject.SetActive(Showing && !TextInput.IsVisible());
            }
        }

        /// <summary>True when id is currently picked.</summary>
        internal bool IsPicked(string id) => picks.Contains(id);

        internal void TrackMark(KitBuildPickMark mark)
        {
            if (!marks.Contains(mark))
            {
                marks.Add(mark);
            }
        }

        private void PaintPicks()
        {
            // Walks backwards so marks can be removed in place; destroyed marks and marks now tied
            // to another panel are pruned.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                KitBuildPickMark mark = marks[i];
                if (mark == null || mark.Panel != this)
                {
                    marks.RemoveAt(i);
                    continue;
                }
                // A mark shows only while the view is showing, no prompt is open, and its piece's
                // id is picked.
                mark.Show(Showing && !TextInput.IsVisible() && picks.Contains(tab.IdOf(mark.Button != null ? mark.Button.Piece : null)));
            }
        }

        private void InstallBox(ScrollRect list)
        {
            if (list == null || list.viewport == null || list.content == null)
            {
                return;
            }
            // A clear image that is not culled gives the empty viewport area a raycast target; as
            // the first child, it sits behind the piece buttons.
            GameObject plane = new GameObject("Crucible_" + tab.Owner + "_pickarea",
                typeof(RectTransform), typeof(Image));
            RectTransform area = plane.transform as RectTransform;
            area.SetParent(list.viewport, false);
            area.SetAsFirstSibling();
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.offsetMin = area.offsetMax = Vector2.zero;
            Image drag = plane.GetComponent<Image>();
            drag.color = Color.clear;
            drag.canvasRenderer.cullTransparentMesh = false;
            selectionBox = plane.AddComponent<KitBuildSelectionBox>();
            selectionBox.Initialize(this, list.viewport, list.content);
            // Starts inactive; TickPicks turns it on while showing.
            plane.SetActive(false);
        }

        private void ClearBox()
        {
            // The box and all of this view's marks are cleared together, since they belong to the
            // menu being left.
            if (selectionBox != null)
            {
                selectionBox.Retire();
                KitUnity.Retire(selectionBox.gameObject);
            }
            selectionBox = null;
            foreach (KitBuildPickMark mark in marks)
            {
                if (mark != null && mark.Panel == this)
                {
                    mark.Show(false);
                }
            }
            marks.Clear();
        }

        /// <summary>Pieces whose buttons overlap rect, given in viewport space.</summary>
        internal IReadOnlyList<string> Touched(RectTransform viewport, Rect rect)
        {
            List<string> ids = new List<string>();
            if (menu == null)
            {
                return ids;
            }
            // Only active piece buttons whose ids the tab can drag are tested.
            foreach (BuildUiPieceButton button in menu.GetComponentsInChildren<BuildUiPieceButton>(false))
            {
                string id = tab.IdOf(button.Piece);
                if (!tab.Draggable(id))
                {
                    continue;
                }
                RectTransform buttonRect = button.transform as RectTransform;
                // Both corners are mapped into viewport space and their min and max taken again,
                // so flipped transforms still give a valid rect; e.g. lo (60,0) and hi (10,-50)
                // give x 10 to 60 and y -50 to 0.
                Vector2 lo = viewport.InverseTransformPoint(
                    buttonRect.TransformPoint(buttonRect.rect.min));
                Vector2 hi = viewport.InverseTransformPoint(
                    buttonRect.TransformPoint(buttonRect.rect.max));
                if (Rect.MinMaxRect(Math.Min(lo.x, hi.x), Math.Min(lo.y, hi.y),
                        Math.Max(lo.x, hi.x), Math.Max(lo.y, hi.y)).Overlaps(rect))
                {
                    ids.Add(id);
                }
            }
            return ids;
        }
    }
}
