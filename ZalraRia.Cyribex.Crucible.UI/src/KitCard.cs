using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// A top-level surface whose face is inset from its box by the panel
    /// overhang, so the frame's bleed stays inside the card.
    /// </summary>
    public static class KitCard
    {
        /// <summary>Whether InsetAll is hooked to KitLook.Changed.</summary>
        private static bool hooked;

        /// <summary>
        /// Live faces re-inset when the look changes; destroyed ones are pruned lazily in InsetAll.
        /// </summary>
        private static readonly List<RectTransform> faces = new List<RectTransform>();

        /// <summary>A bare rect holding one panel inset by the frame's shadow bleed.</summary>
        public static RectTransform Create(Transform parent, string name) {
            if (!CrucibleUiPlugin.Active || !CyribexHeadless.AllowsUi || parent == null) return null;

            GameObject host = new GameObject(name, typeof(RectTransform));
            host.layer = parent.gameObject.layer;
            RectTransform card = (RectTransform)host.transform;
            card.SetParent(parent, false);

            RectTransform face = KitPanel.Create(card, "Face", Vector2.zero, false);
            // The host is dropped if no panel can be made, so no empty card is left behind.
            if (face == null) {
                UnityEngine.Object.Destroy(host);
                return null;
            }
            // First sibling so the face draws behind the card's other children.
            face.SetAsFirstSibling();
            face.anchorMin = Vector2.zero;
            face.anchorMax = Vector2.one;
            face.pivot = new Vector2(0.5f, 0.5f);
            // Ignored by layout so the face never takes a slot among the card's children.
            face.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            KitPanel.Background(face).raycastTarget = false;
            Inset(face);

            // The handler is added once for all cards, not per card.
            if (!hooked) { hooked = true; KitLook.Changed += InsetAll; }
            faces.Add(face);
            return card;
        }

        /// <summary>The panel face inside a card, to fill with children.</summary>
        public static RectTransform Face(RectTransform card) {
            return card != null ? card.Find("Face") as RectTransform : null;
        }

        /// <summary>Repaints a card's face and sets its inset again.</summary>
        public static void Refresh(RectTransform card) {
            RectTransform face = Face(card);
            if (face == null) return;
            KitPanel.Refresh(face);
            Inset(face);
        }

        private static void Inset(RectTransform face) {
            (KitVector Min, KitVector Max) inset = KitCardLayout.FaceInset(KitSkin.PanelOverhang);
            face.offsetMin = KitUnity.Vector(inset.Min);
            face.offsetMax = KitUnity.Vector(inset.Max);
        }

        private static void InsetAll() {
            // Backwards, so removing a destroyed face keeps the remaining indices valid.
            for (int i = faces.Count - 1; i >= 0; i--) {
                if (faces[i] == null) { faces.RemoveAt(i); continue; }
                Inset(faces[i]);
            }
        }
    }
}
