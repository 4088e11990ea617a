using System;
using System.Linq;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>A number box with its step pair and, when the range is known, a slider beside it. Dragging the slider writes a preview into the box on every move, and the box commits once at release.</summary>
    public sealed class KitAlmanacNumber : IDisposable
    {
        private readonly Action<string> commit;
        private readonly Func<int, string> step;
        private readonly Func<double, string> serialize;
        private readonly double min, max, increment;
        private readonly bool percent;
        private readonly TMP_Text label;
        private bool setting, previewing;
        public KitTextField Field { get; }
        public Button Less { get; }
        public Button More { get; }
        public Slider Slider { get; }

        private KitAlmanacNumber(KitTextField field, Button less, Button more, Slider slider, TMP_Text label, Action<string> commit, Func<int, string> step, double min, double max, double increment, bool percent, Func<double, string> serialize)
        {
            Field = field;
            Less = less;
            More = more;
            Slider = slider;
            this.label = label;
            this.commit = commit;
            this.step = step;
            this.min = min;
            this.max = max;
            this.increment = increment;
            this.percent = percent;
            this.serialize = serialize;
        }

        private readonly KitNumberEditBaseline editBaseline = new KitNumberEditBaseline();

        /// <summary><paramref name="step"/> answers a press of one of the two step buttons: it is given the direction and returns the value that results, and it is asked on every press. The slider appears only when both <paramref name="min"/> and <paramref name="max"/> are given and the range is not empty.</summary>
        public static KitAlmanacNumber Create(RectTransform parent, string name, Vector2 at, Vector2 size, string value, Func<string, bool> valid, Action<string> commit, Func<int, string> step, double? min = null, double? max = null, double increment = 1, bool percent = false, Func<double, string> serialize = null)
        {
            KitAlmanacNumber made = null;
            var less = KitButton.Create(parent, name + "Less", "−", () => made?.Step(-1), at, new Vector2(28f, 30f));
            var field = KitTextField.Create(parent, name + "Field", KitFieldMode.Text, at + new Vector2(32f, 0f), new Vector2(size.x - 64f, 30f));
            var more = KitButton.Create(parent, name + "More", "+", () => made?.Step(1), at + new Vector2(size.x - 28f, 0f), new Vector2(28f, 30f));
            Slider slider = null;
            TMP_Text percentLabel = null;
            // A null bound or an empty or reversed range, such as min 5 and max 5, gives no slider
            // and no percent label.
            if (min != null && max != null && max > min)
            {
                // A clone of a slider the game already has, so the slider keeps its artwork; failing that, one drawn with our own.
                var source = Resources.FindObjectsOfTypeAll<Slider>().FirstOrDefault(candidate => candidate != null && !candidate.name.StartsWith("Crucible_", StringComparison.Ordinal));
                if (source != null)
                {
                    var copy = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
                    copy.name = "Crucible_" + name + "Slider";
                    slider = copy.GetComponent<Slider>();
                    // A fresh event drops the listeners the game's slider carried, so dragging the
                    // copy cannot change game settings.
                    slider.onValueChanged = new Slider.SliderEvent();
                    // The slider always runs from 0 to 1 and the real range is mapped onto it in
                    // Preview and Set.
                    slider.minValue = 0f;
                    slider.maxValue = 1f;
                    slider.wholeNumbers = false;
                    KitAlmanacDialog.Place((RectTransform)copy.transform, at + new Vector2(0f, -40f), new Vector2(size.x - 60f, 22f));
                    copy.SetActive(true);
                }
                else slider = DrawnSlider(parent, name, at + new Vector2(0f, -40f), new Vector2(size.x - 60f, 22f));
                percentLabel = KitAlmanacDialog.Label(parent, name + "Percent", "", at + new Vector2(size.x - 56f, -40f), new Vector2(56f, 24f), 14f);
            }
            // Without a slider, min and max fall back to 0 and 1; they are only read on paths that
            // need the slider.
            made = new KitAlmanacNumber(field, less, more, slider, percentLabel, commit, step, min ?? 0d, max ?? 1d, increment, percent, serialize);
            field.Validator = valid;
            field.Text = value;
            field.Ended += edit =>
            {
                // Commits only when the baseline says the edited text is a real change from what
                // was last shown.
                if (made.editBaseline.ShouldCommit(edit.Commit, edit.Text)) commit(edit.Text);
            };
            if (slider != null)
            {
                slider.onValueChanged.AddListener(v => made.Preview(v));
                var release = slider.gameObject.AddComponent<KitAlmanacSliderRelease>();
                release.Released = made.CommitSlider;
                release.Step = made.Step;
            }
            made.Set(value);
            return made;
        }

        public void Step(int direction)
        {
            // A locked box blocks the buttons, the pad triggers and key steps alike.
            if (!Field.Input.IsInteractable()) return;
            // A refused step is routine UI state, not a handler panic.
            try { commit(step(direction)); }
            catch (Exception ex) { CrucibleUiPlugin.Log?.Debug("Numeric step refused: " + ex.GetBaseException().Message); }
        }

        /// <summary>A plain slider drawn with our own artwork, for when there is none in the game to copy.</summary>
        private static Slider DrawnSlider(RectTransform parent, string name, Vector2 at, Vector2 size)
        {
            var groove = new GameObject("Crucible_" + name + "Slider", typeof(RectTransform), typeof(Image), typeof(Slider)) { layer = parent.gameObject.layer };
            groove.transform.SetParent(parent, false);
            var track = (RectTransform)groove.transform;
            KitAlmanacDialog.Place(track, at, size);
            groove.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.12f, 0.9f);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image)) { layer = parent.gameObject.layer };
            handle.transform.SetParent(track, false);
            var handleRect = (RectTransform)handle.transform;
            handleRect.sizeDelta = new Vector2(16f, size.y);
            handle.GetComponent<Image>().color = new Color(0.78f, 0.67f, 0.45f, 1f);
            Paint(groove.GetComponent<Image>(), KitArt.Cell);
            Paint(handle.GetComponent<Image>(), KitArt.Button);
            groove.AddComponent<KitAlmanacSliderArt>().Handle = handle.GetComponent<Image>();
            var slider = groove.GetComponent<Slider>();
            slider.handleRect = handleRect;
            slider.targetGraphic = handle.GetComponent<Image>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
            return slider;
        }

        /// <summary>Applies a sprite to an image, sliced where the sprite has a border, so it keeps its shape at any width.</summary>
        internal static void Paint(Image image, Sprite sprite)
        {
            if (sprite == null) return;
            image.sprite = sprite;
            // A sprite with no border is drawn plain, because slicing it would not keep its shape
            // any better.
            image.type = sprite.border == Vector4.zero ? Image.Type.Simple : Image.Type.Sliced;
            image.color = Color.white;
        }

        public void Place(Vector2 at, float width)
        {
            // Below 100 the middle box would shrink to nothing or go negative; at 100 it is 36
            // wide.
            width = Math.Max(100f, width);
            KitAlmanacDialog.Place((RectTransform)Less.transform, at, new Vector2(28f, 30f));
            KitAlmanacDialog.Place(Field.Rect, at + new Vector2(32f, 0f), new Vector2(width - 64f, 30f));
            KitAlmanacDialog.Place((RectTransform)More.transform, at + new Vector2(width - 28f, 0f), new Vector2(28f, 30f));
            if (Slider != null) KitAlmanacDialog.Place((RectTransform)Slider.transform, at + new Vector2(0f, -40f), new Vector2(width - 60f, 22f));
            if (label != null) KitAlmanacDialog.Place(label.rectTransform, at + new Vector2(width - 56f, -40f), new Vector2(56f, 24f));
        }

        private void Preview(float fraction)
        {
            // Set moves the slider while this flag is on, which keeps a programmatic move from
            // counting as a drag.
            if (setting) return;
            previewing = true;
            var value = min + (max - min) * fraction;
            // Snapped to the nearest increment from min: with min 0, max 10, increment 0.5 and
            // fraction 0.33, 3.3 becomes 3.5.
            if (increment > 0) value = min + Math.Round((value - min) / increment) * increment;
            // Clamped after snapping, because rounding near either end can step outside the range.
            value = Math.Max(min, Math.Min(max, value));
            // With no serializer the value is written in invariant round-trip form, so Set's
            // invariant parse reads it back the same.
            Field.Text = serialize != null ? serialize(value) : value.ToString("R", CultureInfo.InvariantCulture);
            // The percent is of the slider's travel, not of the snapped value.
            if (label != null) label.text = percent ? (fraction * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";
        }

        private void CommitSlider()
        {
            if (Slider == null || !Slider.IsInteractable()) return;
            // The flag is cleared before the commit so the Set that follows it can refresh the box
            // again.
            previewing = false;
            commit(Field.Text);
        }

        /// <summary>Shows one value and moves the slider without raising its event. While a slider preview is in hand the value is left alone.</summary>
        public void Set(string value, double? current = null)
        {
            if (previewing) return;
            // The box is only overwritten when the baseline accepts it, which keeps text being
            // typed in a focused box.
            if (editBaseline.Observe(value, Field.Focused)) Field.Text = value;
            double number;
            if (current != null) number = current.Value;
            else if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return;
            if (Slider == null) return;
            setting = true;
            // Clamped to 0–1, so a value outside the range parks the slider at an end; with min 0
            // and max 10, 4 sets 0.4.
            Slider.SetValueWithoutNotify((float)Math.Max(0d, Math.Min(1d, (number - min) / (max - min))));
            setting = false;
            if (label != null) label.text = percent ? (Slider.value * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";
        }

        /// <summary>Locks or unlocks the box, both step buttons and the slider together.</summary>
        public void SetUsable(bool value)
        {
            Field.SetUsable(value);
            Less.interactable = More.interactable = value;
            if (Slider != null) Slider.interactable = value;
        }

        /// <summary>Destroys the widget's pieces, so a closed dialog leaves nothing of it behind.</summary>
        public void Dispose()
        {
            Field.Destroy();
            if (Less != null) UnityEngine.Object.Destroy(Less.gameObject);
            if (More != null) UnityEngine.Object.Destroy(More.gameObject);
            if (Slider != null) UnityEngine.Object.Destroy(Slider.gameObject);
            if (label != null) UnityEngine.Object.Destroy(label.gameObject);
        }
    }

    /// <summary>Repaints the drawn slider's handle whenever the appearance changes.</summary>
    internal sealed class KitAlmanacSliderArt : MonoBehaviour
    {
        internal Image Handle;

        private void Awake() => KitAppearance.Changed += Repaint;

        private void OnDestroy() => KitAppearance.Changed -= Repaint;

        private void Repaint()
        {
            if (Handle != null) KitAlmanacNumber.Paint(Handle, KitArt.Button);
        }
    }

    /// <summary>The commit for a moved slider, reported when the pointer is released, the drag ends or a key or pad moves it; it also carries the step the pad's triggers call.</summary>
    public sealed class KitAlmanacSliderRelease : MonoBehaviour, IPointerUpHandler, IEndDragHandler, IMoveHandler
    {
        internal System.Action Released;
        internal System.Action<int> Step;

        private int frame = -1;

        /// <summary>Pointer-up and drag-end can both arrive in one frame; only the first of them commits.</summary>
        private void Release()
        {
            // Keyed on the frame number, so a later release in another frame commits again.
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            Released?.Invoke();
        }

        public void OnPointerUp(PointerEventData data) => Release();

        public void OnEndDrag(PointerEventData data) => Release();

        public void OnMove(AxisEventData data) => Release();
    }
}
