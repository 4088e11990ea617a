/*
 * Draws one square of the minimap HUD column, whose objects come from a capability provider
 * registered under the column-square contract. On each call, Draw finds the column under the small
 * minimap root. It drops its objects when the column changes or its square was destroyed, and
 * builds a square through Make, retrying at most once a second after a miss. Make checks every
 * returned part and the tooltip before adopting them. It then sorts the squares by name so that
 * rank sets their order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// One square in the minimap column: icon and caption, hover tooltip, ours to draw
    /// and to destroy. The column itself belongs to PlateColumn.
    /// </summary>
    public sealed class KitColumnSquare
    {
        /// <summary>
        /// Names are Prefix + rank padded to four digits + "_" + id, so ordinal name order follows
        /// rank for ranks 0 to 9999. For example, rank 7 with id "ore" gives
        /// PlateColumn_plate_0007_ore.
        /// </summary>
        private const string Prefix = "PlateColumn_plate_";

        /// <summary>Scratch list for sorting the column's squares.</summary>
        private static readonly List<Transform> members = new List<Transform>();

        /// <summary>The provider that builds a square's objects under the column.</summary>
        private static readonly CapabilityLink<Func<object, Tuple<object, object, object, object>>>
            dresser = new CapabilityLink<Func<object, Tuple<object, object, object, object>>>(
                "cyribex.hud.column_square", HudColumnSquareContract.ContractVersion);

        private readonly string name;
        private RectTransform rect, column;
        private Image icon;
        private TMP_Text text;
        private UITooltip tip;
        private float nextTry;

        public KitColumnSquare(int rank, string id) { name = Prefix + rank.ToString("D4") + "_" + id; }

        public RectTransform Rect => rect;
        public Image Icon => icon;

        /// <summary>Shows or hides one square, making it the first time the column exists.</summary>
        public void Draw(bool show, Sprite sprite, string value, string topic, string tooltip) {
            GameObject root = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
            RectTransform found = root != null
                ? root.transform.Find("PlateColumn_hudboxes") as RectTransform : null;
            // A column that is new or gone, or a square destroyed elsewhere while the column
            // stayed, drops all held references.
            if (column != found || column != null && rect == null) Dispose();

            if (!show || found == null) { Hide(); return; }
            // If Make fails, nothing shows on this call; later Draw calls retry once nextTry has
            // passed.
            if (rect == null && !Make(found)) return;
            if (!rect.gameObject.activeSelf) rect.gameObject.SetActive(true);
            // A null sprite keeps the current icon.
            if (sprite != null && icon.sprite != sprite) icon.sprite = sprite;
            if (text.text != value) text.text = value;
            tip.m_topic = topic;
            tip.m_text = tooltip;
        }

        public void Hide() {
            if (rect != null && rect.gameObject.activeSelf) rect.gameObject.SetActive(false);
        }

        public void Dispose() {
            if (rect != null) UnityEngine.Object.Destroy(rect.gameObject);
            rect = column = null;
            icon = null;
            text = null;
            tip = null;
        }

        private bool Make(RectTransform found) {
            // A miss is retried at most once a second.
            if (Time.unscaledTime < nextTry) return false;
            // The delay is set before any work, so a successful build also blocks another Make for
            // a second.
            nextTry = Time.unscaledTime + 1f;

            RectTransform existing = found.Find(name) as RectTransform;
            // A leftover object with this name is destroyed before a new one is built.
            if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

            // With no plugin services or no registered provider, Make fails and waits out the
            // one-second delay.
            CapabilityRegistry registry = Plugin.IsReady ? Plugin.Services.Capabilities : null;
            if (!dresser.TryGet(registry, out Func<object, Tuple<object, object, object, object>> make)
                || !HudColumnSquareContract.TryMake(make, found, out Tuple<object, object, object, object> built)) return false;

            GameObject go = (built.Item1 as RectTransform)?.gameObject;
            Image image = built.Item2 as Image;
            TMP_Text label = built.Item3 as TMP_Text;
            Image hit = built.Item4 as Image;
            InventoryGui gui = InventoryGui.instance;
            UITooltip newTip = go != null && gui != null ? KitTooltip.Attach(go) : null;

            // Any missing part, a square not parented under this column, or a tooltip the column
            // will not dress rejects the whole build and destroys what was made.
            if (go == null || go.transform.parent != found || label == null || hit == null || image == null
                || newTip == null || !PlateColumn.Column.DressTooltip(gui, newTip)) {
                if (go != null) UnityEngine.Object.Destroy(go);
                return false;
            }

            go.name = name;
            column = found;
            rect = (RectTransform)go.transform;
            icon = image;
            text = label;
            icon.rectTransform.localRotation = Quaternion.identity;
            // Fixes the text height at 34 and keeps its width. Rich text is turned off next, so
            // values show literally.
            text.rectTransform.sizeDelta = new Vector2(text.rectTransform.sizeDelta.x, 34f);
            text.richText = false;
            text.text = "";
            hit.raycastTarget = true;
            tip = newTip;
            Sort(found);
            return true;
        }

        /// <summary>Sorts the column's squares by name.</summary>
        private static void Sort(RectTransform found) {
            // Squares are moved into the first sibling slots in name order, ahead of any other
            // children of the column.
            members.Clear();
            foreach (Transform child in found)
                if (child.name.StartsWith(Prefix, StringComparison.Ordinal)) members.Add(child);

            members.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < members.Count; i++)
                if (members[i].GetSiblingIndex() != i) members[i].SetSiblingIndex(i);
            members.Clear();
            // Rebuilds at once so the column's layout reflects the new order without waiting for
            // the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(found);
        }
    }
}
