using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Writes a <see cref="KitSheet"/> into a scroll content as stacked rows: a heading across the
    /// width, or a label on the left with its value right-aligned in the last 40%. Labels wrap, so a
    /// row is as tall as its longest side. A row with a tip carries the game's tooltip. The content
    /// is resized to the rows it holds.
    /// </summary>
    public static class StatRows
    {
        private const float HeadingSize = 16f;
        private const float TextSize = 15f;
        /// <summary>Every row is at least this tall, even when empty.</summary>
        private const float LineHeight = 20f;
        private const float Spacing = 2f;
        /// <summary>Extra room above a heading that follows other rows.</summary>
        private const float HeadingGap = 6f;
        private const float ValueShare = 0.4f;
        private const float ColumnGap = 6f;

        public static void Write(RectTransform content, KitSheet sheet, float width, TMP_FontAsset font)
        {
            if (content == null || sheet == null) return;
            // The old rows are retired rather than reused: a sheet is rewritten only when its key
            // changed, so there is little to gain from pooling.
            for (int i = content.childCount - 1; i >= 0; i--)
                KitUnity.Retire(content.GetChild(i).gameObject);

            width = Mathf.Max(1f, width);
            float y = 0f;
            int index = 0;
            foreach (KitSheet.Line line in sheet.Lines)
            {
                if (line.Heading)
                {
                    if (index > 0) y += HeadingGap;
                    TMP_Text heading = Text(content, "Heading" + index, line.Label, HeadingSize,
                        KitPalette.SheetHeading, TextAlignmentOptions.TopLeft, font);
                    float height = Measure(heading, width);
                    Place(heading.rectTransform, 0f, y, width, height);
                    y += height + Spacing;
                }
                else
                {
                    GameObject rowObject = new GameObject("Row" + index, typeof(RectTransform));
                    rowObject.layer = content.gameObject.layer;
                    RectTransform row = (RectTransform)rowObject.transform;
                    row.SetParent(content, false);

                    float valueWidth = line.Value.Length > 0 ? width * ValueShare : 0f;
                    float labelWidth = valueWidth > 0f ? width - valueWidth - ColumnGap : width;
                    TMP_Text label = Text(row, "Label", line.Label, TextSize, KitPalette.SheetLabel,
                        TextAlignmentOptions.TopLeft, font);
                    float height = Measure(label, labelWidth);
                    Place(label.rectTransform, 0f, 0f, labelWidth, height);
                    if (valueWidth > 0f)
                    {
                        TMP_Text value = Text(row, "Value", line.Value, TextSize, KitPalette.SheetValue,
                            TextAlignmentOptions.TopRight, font);
                        float valueHeight = Measure(value, valueWidth);
                        Place(value.rectTransform, width - valueWidth, 0f, valueWidth, valueHeight);
                        height = Mathf.Max(height, valueHeight);
                    }
                    Place(row, 0f, y, width, height);
                    if (line.Tip.Length > 0)
                    {
                        // A clear fill gives the pointer something to hover, so the tip can show.
                        Image hover = rowObject.AddComponent<Image>();
                        hover.color = new Color(0f, 0f, 0f, 0f);
                        hover.raycastTarget = true;
                        KitTooltip.Set(rowObject, line.Label, line.Tip);
                    }
                    y += height + Spacing;
                }
                index++;
            }
            // The spacing after the last row is not part of the content.
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, index > 0 ? y - Spacing : 0f);
        }

        private static TMP_Text Text(Transform parent, string name, string words, float size, KitColor colour,
            TextAlignmentOptions alignment, TMP_FontAsset font)
        {
            TMP_Text text = KitCanvas.Text(parent, name, KitLocalize.Text(words), size, KitUnity.Colour(colour), alignment, true);
            if (font != null) text.font = font;
            return text;
        }

        private static float Measure(TMP_Text text, float width)
        {
            float height = text.GetPreferredValues(width, 0f).y;
            // A text that cannot be measured keeps one line rather than a broken height.
            if (float.IsNaN(height) || float.IsInfinity(height)) return LineHeight;
            return Mathf.Max(LineHeight, height);
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
