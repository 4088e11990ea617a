/*
 * Builds a row of a minus button, a numeric field and a plus button around a KitAmount made from
 * min and max. Clicks, the mouse wheel and committed edits all change the amount, and each path
 * then calls Refresh to sync the field text and which buttons can be pressed. The amount's Changed
 * event is forwarded as the stepper's Changed. Every stepper is kept in a static list that Tick
 * walks to drive D-pad stepping with a hold delay and repeat, dropping steppers whose root is
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    // - / count / + around a count field. The stepper owns the amount and the gamepad hold repeat.
    public sealed class KitStepper
    {
        /// <summary>
        /// A held D-pad first repeats 0.4 seconds after the press and then every 0.1 seconds. Held
        /// for one second, that is roughly the press plus seven repeats, depending on frame timing.
        /// </summary>
        private const float HoldDelay = 0.4f;
        private const float HoldInterval = 0.1f;

        /// <summary>
        /// Holds each live stepper. Destroy removes its own entry, and Tick drops entries whose
        /// root is gone.
        /// </summary>
        private static readonly List<KitStepper> steppers = new List<KitStepper>();

        public RectTransform Root { get; }
        public Button Less { get; }
        public Button More { get; }
        public KitTextField Field { get; }
        public KitAmount Amount { get; }

        /// <summary>
        /// Off by default. Tick also clears it after a pad exception.
        /// </summary>
        public bool PadSteps { get; set; }
        public bool Shown => Root != null && Root.gameObject.activeInHierarchy;
        public int Value => Amount.Value;

        public event System.Action<int> Changed;

        /// <summary>
        /// Its Next result is passed to the amount as the fast flag for D-pad steps.
        /// </summary>
        private readonly KitStepRepeat repeat = new KitStepRepeat();
        /// <summary>
        /// Holds 0 when no D-pad direction is held, and +1 or -1 for right or left.
        /// </summary>
        private int heldDirection;
        private float nextRepeat;

        private KitStepper(RectTransform root, Button less, Button more, KitTextField field, KitAmount amount)
        {
            Root = root;
            Less = less;
            More = more;
            Field = field;
            Amount = amount;
        }

        public static KitStepper Create(RectTransform parent, string name, Vector2 at, float height, int min = 1, int max = 9999)
        {
            if (!CrucibleUiPlugin.Active || parent == null) return null;

            GameObject holder = new GameObject(name, typeof(RectTransform));
            holder.layer = parent.gameObject.layer;
            RectTransform root = (RectTransform)holder.transform;
            root.SetParent(parent, false);
            root.pivot = new Vector2(0f, 1f);
            root.anchorMax = root.anchorMin = new Vector2(0f, 1f);
            root.anchoredPosition = at;
            root.sizeDelta = new Vector2(KitStepperLayout.Width, height);

            KitAmount amount = new KitAmount(min, max);
            // Declared before the buttons so their lambdas can capture it. A click before
            // assignment does nothing because of the null-conditional call.
            KitStepper made = null;

            Button less = KitButton.Create(root, "Crucible_step_less", "-", () => made?.Click(-1),
                Vector2.zero, new Vector2(KitStepperLayout.ButtonWidth, height));
            Button more = KitButton.Create(root, "Crucible_step_more", "+", () => made?.Click(1),
                new Vector2(KitStepperLayout.PlusX, 0f), new Vector2(KitStepperLayout.ButtonWidth, height));
            KitTextField field = KitTextField.Create(root, "Crucible_step_amount", KitFieldMode.Numeric,
                new Vector2(KitStepperLayout.FieldX, 0f), new Vector2(KitStepperLayout.FieldWidth, height));
            // If any of the three controls fails, the whole holder is retired and no stepper is
            // returned.
            if (less == null || more == null || field == null)
            {
                KitUnity.Retire(holder);
                return null;
            }

            made = new KitStepper(root, less, more, field, amount);
            field.Text = amount.Text;
            // Only the field's Ended edits reach Typed; changes while typing are not applied.
            field.Ended += edit => made.Typed(edit);
            amount.Changed += value => made.Raise(value);
            // The wheel is hooked on all three controls, and a wheel turn counts as a click in
            // that direction.
            KitWheel.Add(less.gameObject, made.Wheel);
            KitWheel.Add(more.gameObject, made.Wheel);
            KitWheel.Add(field.Input.gameObject, made.Wheel);

            // Sets the initial button interactability from the starting amount.
            made.Refresh();
            steppers.Add(made);
            return made;
        }

        public void Follow(int cap)
        {
            Amount.Follow(cap);
            Refresh();
        }

        public void Set(int value)
        {
            Amount.Set(value);
            Refresh();
        }

        public void Show(bool show)
        {
            // SetActive is called only on an actual change.
            if (Root != null && Root.gameObject.activeSelf != show) Root.gameObject.SetActive(show);
        }

        public void Destroy()
        {
            steppers.Remove(this);
            Field?.Destroy();
            if (Root != null) KitUnity.Retire(Root.gameObject);
        }

        private void Click(int direction)
        {
            // Shift and Ctrl are read at click time to choose the click kind; mouse steps never
            // use the fast flag.
            Step(direction, KitClicks.Of(CyribexInput.ShiftHeld, CyribexInput.CtrlHeld), false);
        }

        private void Wheel(int direction)
        {
            Click(direction);
        }

        private void Step(int direction, KitClickKind kind, bool fast)
        {
            Amount.Step(direction, kind, fast);
            Refresh();
        }

        private void Typed(KitFieldEdit edit)
        {
            // Only a committed edit sets the amount. Refresh runs either way and restores the
            // amount's text once the field is not focused, replacing text that was not applied.
            if (edit.Commit) Amount.Set(edit.Text);
            Refresh();
        }

        private void Raise(int value)
        {
            // A subscriber's exception is logged rather than passed up into the amount's change
            // path.
            try { Changed?.Invoke(value); }
            catch (System.Exception e)
            { CrucibleUiPlugin.Log?.Error($"Crucible.UI: stepper {Root?.name} change failed: {e}"); }
        }

        // The display and the buttons both follow the value; the field text only while it is not focused.
        private void Refresh()
        {
            // Leaves the field text alone while it is focused, so a value being typed is not
            // overwritten.
            if (Field != null && !Field.Focused && Field.Text != Amount.Text) Field.Text = Amount.Text;
            if (Less != null) Less.interactable = Amount.CanLess;
            if (More != null) More.interactable = Amount.CanMore;
        }

        private void Pad(float now)
        {
            // Clearing heldDirection here means a hold does not resume when stepping becomes
            // possible again.
            if (!PadSteps || !Shown || !CyribexInput.GamepadActive || KitTextField.Typing)
            {
                heldDirection = 0;
                return;
            }
            // Right wins when both directions go down in the same frame.
            int direction = CyribexInput.PadDown(PadButton.DPadRight) ? 1 : (CyribexInput.PadDown(PadButton.DPadLeft) ? -1 : 0);
            if (direction != 0)
            {
                heldDirection = direction;
                // A new press restarts the delay before the first repeat.
                nextRepeat = now + HoldDelay;
                Step(direction, KitClickKind.Plain, repeat.Next(direction, now, true));
                return;
            }
            if (heldDirection == 0) return;
            // Repeats continue only while the same direction that started them stays held.
            bool held = CyribexInput.PadHeld(heldDirection > 0 ? PadButton.DPadRight : PadButton.DPadLeft);
            if (!held) { heldDirection = 0; return; }
            if (now < nextRepeat) return;
            nextRepeat = now + HoldInterval;
            Step(heldDirection, KitClickKind.Plain, repeat.Next(heldDirection, now, true));
        }

        internal static void Tick()
        {
            float now = Time.unscaledTime;
            // Iterates backwards so removals do not skip entries.
            for (int i = steppers.Count - 1; i >= 0; i--)
            {
                KitStepper stepper = steppers[i];
                // A destroyed root compares equal to null, so the stepper is dropped from the
                // list.
                if (stepper.Root == null) { steppers.RemoveAt(i); continue; }
                try { stepper.Pad(now); }
                catch (System.Exception e)
                {
                    CrucibleUiPlugin.Log?.Error($"Crucible.UI: stepper pad failed: {e}");
                    // Turning PadSteps off makes later Pad calls return early, so the same error
                    // is not raised every frame.
                    stepper.PadSteps = false;
                }
            }
        }
    }
}
