using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// The game's own text tooltip, drawn from a tooltip prefab beside a control: right of it when
    /// it fits the canvas, else left, centred on the control and kept inside the canvas height.
    /// </summary>
    public static class TipBox
    {
        private const float Gap = 8f;
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Returns the shown box, which the caller destroys; null when there is no prefab, no
        /// canvas over the anchor or nothing to say.
        /// </summary>
        public static GameObject Show(GameObject tooltipPrefab, RectTransform anchor, string topic, string text)
        {
            Canvas canvas = anchor != null ? anchor.GetComponentInParent<Canvas>() : null;
            RectTransform parent = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (tooltipPrefab == null || parent == null || (string.IsNullOrEmpty(topic) && string.IsNullOrEmpty(text))) return null;
            GameObject box = Object.Instantiate(tooltipPrefab, parent, false);
            box.name = "Crucible_tip_box";
            box.SetActive(true);
            // The box never takes the pointer, so it cannot end the hover that keeps it open.
            CanvasGroup group = box.GetComponent<CanvasGroup>();
            if (group == null) group = box.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            foreach (TMP_Text slot in box.GetComponentsInChildren<TMP_Text>(true))
            {
                // The slot names are the game's, the same ones KitTooltip requires of a framed
                // template. An empty topic hides its slot.
                if (slot.name == "Topic")
                {
                    slot.text = KitLocalize.Text(topic);
                    slot.gameObject.SetActive(!string.IsNullOrEmpty(topic));
                }
                else if (slot.name == "Text") slot.text = KitLocalize.Text(text);
            }
            RectTransform root = (RectTransform)box.transform;
            RectTransform frame = root.childCount > 0 ? root.GetChild(0) as RectTransform : null;
            if (frame == null) frame = root;
            LayoutRebuilder.ForceRebuildLayoutImmediate(frame);
            root.SetAsLastSibling();

            // The drawn frame's extent relative to the box's own point, in canvas space.
            Rect drawn = InParent(parent, frame);
            Vector2 origin = root.localPosition;
            Rect control = InParent(parent, anchor);
            // KitPlacement works Y-down from the canvas's top-left corner.
            KitRect place = new KitRect(control.xMin - parent.rect.xMin, parent.rect.yMax - control.yMax,
                control.width, control.height);
            KitTipPlace tip = KitPlacement.Tip(place, new KitVector(drawn.width, drawn.height), Gap,
                parent.rect.width, parent.rect.height);
            float left = tip.RightSide ? tip.Position.X : tip.Position.X - drawn.width;
            float top = tip.Position.Y + tip.Shift - drawn.height / 2f;
            Vector2 target = new Vector2(parent.rect.xMin + left, parent.rect.yMax - top);
            // Moves the box by the distance between where its frame is and where it belongs.
            root.localPosition = new Vector3(origin.x + target.x - drawn.xMin, origin.y + target.y - drawn.yMax,
                root.localPosition.z);
            return box;
        }

        private static Rect InParent(RectTransform parent, RectTransform rect)
        {
            rect.GetWorldCorners(corners);
            Vector3 bottomLeft = parent.InverseTransformPoint(corners[0]);
            Vector3 topRight = parent.InverseTransformPoint(corners[2]);
            return Rect.MinMaxRect(Mathf.Min(bottomLeft.x, topRight.x), Mathf.Min(bottomLeft.y, topRight.y), Mathf.Max(bottomLeft.x, topRight.x), Mathf.Max(bottomLeft.y, topRight.y));
        }
    }
}
