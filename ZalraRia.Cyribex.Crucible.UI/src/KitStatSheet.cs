using System;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // A rounded panel holding a scrolled stack of StatRows.
    //
    // Refresh may run every frame: it rewrites the rows only when its inputs changed or a short recheck ran out,
    // and Show writes only when the sheet's key moved.
    public sealed class KitStatSheet
    {
        /// <summary>
        /// The rounded fill; its width less 12 is the row width.
        /// </summary>
        private readonly RectTransform area;
        private readonly RectTransform content;

        private string shown;
        /// <summary>
        /// Earliest time Refresh looks again; checks are throttled to every 0.25 s.
        /// </summary>
        private float next;
        /// <summary>
        /// After this time the content is rewritten even if the inputs match, to catch providers
        /// that changed without a new inputs value.
        /// </summary>
        private float recheck;
        private readonly KitSheet sheet = new KitSheet();
        // The inputs the current content was written from.
        private long shownInputs = long.MinValue;

        private KitStatSheet(RectTransform area, RectTransform content)
        {
            this.area = area;
            this.content = content;
        }

        public RectTransform Area => area;

        public static KitStatSheet Create(RectTransform parent, string name, Vector2 at, Vector2 size)
        {
            if (!CrucibleUiPlugin.Active || parent == null) return null;

            GameObject sheetObject = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform sheet = (RectTransform)sheetObject.transform;
            sheet.SetParent(parent, false);
            sheet.pivot = new Vector2(0f, 1f);
            sheet.anchorMax = sheet.anchorMin = new Vector2(0f, 1f);
            sheet.anchoredPosition = at;
            sheet.sizeDelta = size;

            Image fill = sheetObject.GetComponent<Image>();
            fill.sprite = RoundedFill.Sprite;
            fill.type = Image.Type.Sliced;
            fill.color = KitUnity.Colour(KitPalette.SheetInset);
            fill.raycastTarget = false;
            if (KitForged.InWindow(parent)) KitForged.SheetFill(fill);

            RectTransform content = SheetScroll.Make(sheet, KitRowLayout.SheetPadding, KitRowLayout.SheetPadding);
            return new KitStatSheet(sheet, content);
        }

        private float Width => area.sizeDelta.x - 2f * KitRowLayout.SheetPadding;

        public void Show(Action<KitSheet> fill)
        {
            sheet.Clear();
            fill?.Invoke(sheet);
            string key = sheet.Key;
            // The rows are rewritten only when the filled sheet's key differs from the one shown.
            if (key == shown) return;
            shown = key;
            KitCanvas.HangulWordBreaks();
            StatRows.Write(content, sheet, Width, KitCanvas.Font);
        }

        // Call each frame while the provider may still be assembling.
        public void Refresh(long inputs, Action<KitSheet> fill)
        {
            float now = Time.unscaledTime;
            // Hidden sheets do no work and keep their stamps.
            if (content == null || now < next || !content.gameObject.activeInHierarchy) return;
            next = now + KitRowLayout.RefreshSeconds;
            if (inputs == shownInputs && now < recheck) return;
            shownInputs = inputs;
            recheck = now + KitRowLayout.RecheckSeconds;
            Show(fill);
        }

        // Forget every stamp so the next Show or Refresh rewrites unconditionally.
        public void Invalidate()
        {
            // shownInputs is left as is; the cleared recheck alone forces the next Refresh
            // through.
            shown = null;
            next = 0f;
            recheck = 0f;
        }
    }
}
