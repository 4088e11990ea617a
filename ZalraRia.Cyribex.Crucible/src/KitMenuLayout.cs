using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Cyribex.Crucible
{
    // Pure decisions behind the configuration panel's drawn widgets.  The scene owns the look; these own the arithmetic.

    public static class KitRowLayout
    {
        // Sizes inside a framed row.
        public const float TextSize = 12f;
        public const float HeadingSize = 10.5f;
        public const float SectionSpace = 5f;
        public const float ValueGap = 6f;
        public const float MinLabelWidth = 24f;

        public const float ScrollBarWidth = 4f;
        public const float FallbackScrollSensitivity = 30f;

        public const float DividerThickness = 2f;

        public const float SheetPadding = 6f;
        public const float RefreshSeconds = 0.25f;

        public const float RecheckSeconds = 2f;

        /// <summary>
        /// Width 200 with valueWidth 50 gives 144. With no value drawn the gap is dropped too, and
        /// the result never falls under MinLabelWidth.
        /// </summary>
        public static float LabelWidth(float width, float valueWidth) => KitMath.Max(MinLabelWidth, width - (valueWidth > 0f ? valueWidth + ValueGap : 0f));
    }

    public readonly struct KitTabPlace
    {
        public float X { get; }
        public float Width { get; }

        public KitTabPlace(float x, float width)
        {
            X = x;
            Width = width;
        }
    }

    public static class KitTabLayout
    {
        public const float Height = 26f;
        public const float Gap = 8f;
        public const float Between = 6f;

        /// <summary>Where each tab goes when <paramref name="count"/> of them share one strip: spread
        /// evenly from <paramref name="left"/> across <paramref name="width"/>, with
        /// <see cref="Between"/> between each pair.</summary>
        public static IReadOnlyList<KitTabPlace> Place(float width, int count, float left)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));

            var places = new List<KitTabPlace>(count);
            // Returning here keeps the division below from dividing by zero.
            if (count == 0) return places;

            // Width 300 with 3 tabs gives (300 - 12) / 3 = 96, with X at left, left + 102 and left
            // + 204.
            var tabWidth = (width - Between * (count - 1)) / count;
            for (var i = 0; i < count; i++)
                places.Add(new KitTabPlace(left + i * (tabWidth + Between), tabWidth));
            return places;
        }
    }

    // How far a button's words may shrink or grow.
    public static class KitButtonText
    {
        public const float MinSize = 9f;
        public const float MaxSize = 16f;
        public static readonly KitColor Margin = new KitColor(4f, 1f, 4f, 1f);
    }

    public readonly struct KitTipPlace
    {
        public bool RightSide { get; }
        public KitVector Position { get; }
        public float Shift { get; }

        /// <summary><paramref name="shift"/> is how far down (negative: up) the tip must move so it
        /// stays on screen.  Zero when it already fits.</summary>
        public KitTipPlace(bool rightSide, KitVector position, float shift)
        {
            RightSide = rightSide;
            Position = position;
            Shift = shift;
        }
    }

    // Where small floating panels go.

    public static class KitPlacement
    {
        /// <summary>A popup is centred on <paramref name="centre"/> but never starts left of its slot.
        /// While its container is open, it also clears the container's right edge by
        /// <paramref name="gap"/>.  Pure geometry.</summary>
        public static float PopupX(float slotLeft, float centre, float popupWidth,
            bool containerOpen, float containerRight, float gap)
        {
            var x = KitMath.Max(slotLeft, centre - popupWidth / 2f);
            if (containerOpen)
                x = KitMath.Max(x, containerRight + gap);
            return x;
        }

        /// <summary>Where a tip goes: right of the box when it fits within the screen's width, otherwise
        /// left of it, vertically centred on the box, together with how far it must shift to stay
        /// within the screen's height.</summary>
        public static KitTipPlace Tip(KitRect box, KitVector size, float gap, float screenWidth, float screenHeight)
        {
            var centre = box.Y + box.Height / 2f;
            var position = new KitVector(box.XMax + gap, centre);
            var right = position.X + size.X <= screenWidth;
            // On the left side Position sits gap to the left of the box, and RightSide tells the
            // scene which way the tip extends from it.
            if (!right) position = new KitVector(box.XMin - gap, centre);

            // Centred on its row; shift it back when it pokes over the top or bottom edge.
            var top = position.Y - size.Y / 2f;
            var bottom = position.Y + size.Y / 2f;
            // A top poking above zero gives a positive (downward) shift, and a bottom past the
            // screen gives a negative one. With Y 10 and height 40 the top is -10, so the shift is
            // 10. A tip taller than the screen gets both terms summed.
            var shift = KitMath.Max(0f, -top) - KitMath.Max(0f, bottom - screenHeight);

            return new KitTipPlace(right, position, shift);
        }
    }

    // The +/- on the Amount row.  Values arrive as text from the keyboard and as numbers from the buttons,
    // so both go through the same door - this file reads no widget state at all.

    public static class KitStepRules
    {
        /// <summary>The absolute most any field, keyboard or buttons, will ever offer.</summary>
        public const int Most = 9999;

        /// <summary>Seconds within which two same-way gamepad steps count as one held button.</summary>
        public const float RepeatWindow = 0.35f;

        /// <summary>Consecutive steps past which a held button stops stepping by one and goes by tens.</summary>
        public const int FastAfter = 8;

        /// <summary>The top a value may reach: the least of <paramref name="max"/>,
        /// <paramref name="cap"/> and <see cref="Most"/>, but never below <paramref name="min"/>.</summary>
        public static int Limit(int min, int max, int cap)
        {
            if (min < 0) throw new ArgumentOutOfRangeException(nameof(min));
            // Min is applied last, so it wins even when cap is below it. With min 1, max 50 and
            // cap 0 the limit is 1, not 0.
            return Math.Max(Math.Min(Math.Min(max, cap), Most), min);
        }

        /// <summary>Where one step lands.  Ctrl jumps to the end that way; Shift, or a fast held
        /// button, goes to the next ten that way; otherwise the value moves by one.</summary>
        public static int Step(int value, int direction, int min, int limit, KitClickKind kind, bool fast)
        {
            // With no direction the value is only brought back within range.
            if (direction == 0) return Clamp(value, min, limit);
            var way = direction > 0 ? 1 : -1;

            var next = kind == KitClickKind.Ctrl
                ? way > 0 ? limit : min
                : kind == KitClickKind.Shift || fast
                    ? way > 0 ? (value / 10 + 1) * 10 : (value - 1) / 10 * 10
                    : value + way;
            return Clamp(next, min, limit);
        }

        public static int Clamp(int value, int min, int limit)
            => value < min ? min : value > limit ? limit : value;
    }

    // How fast a held controller button steps: holding it long enough makes it go by tens.

    public sealed class KitStepRepeat
    {
        float lastTime = -10f;
        int streak, lastDirection;

        public bool Next(int direction, float now, bool gamepad)
        {
            // The starting lastTime of -10 keeps the first press from counting as held. A change of
            // direction, a gap of RepeatWindow or more, or a non-gamepad press drops the streak to
            // 0.
            var steady = gamepad && direction == lastDirection && now - lastTime < KitStepRules.RepeatWindow;
            streak = steady ? streak + 1 : 0;
            lastDirection = direction;
            lastTime = now;
            // The first press leaves the streak at 0, so fast begins on the ninth press of an
            // unbroken held run.
            return streak >= KitStepRules.FastAfter;
        }

        public void Reset()
        {
            streak = 0;
            lastDirection = 0;
            lastTime = -10f;
        }
    }

    // The number a +/- widget holds.  It clamps every way it is set, and keeps the clamping to itself.

    public sealed class KitAmount
    {
        public int Min { get; }
        public int Max { get; }

        // The cap last followed; starts at Max.
        public int Cap { get; private set; }

        public int Value { get; private set; }

        // The field offers what the buttons do, no more.
        public int Limit => KitStepRules.Limit(Min, Max, Cap);
        public bool CanLess => Value > Min;
        public bool CanMore => Value < Limit;

        // Culture-invariant: the typed form parses invariantly, and a value must not round-trip
        // through a locale with a decimal comma or non-ASCII digits.
        public string Text => Value.ToString(CultureInfo.InvariantCulture);

        public event Action<int> Changed;

        public KitAmount(int min = 1, int max = KitStepRules.Most)
        {
            if (min < 0) throw new ArgumentOutOfRangeException(nameof(min));
            if (max < min) throw new ArgumentOutOfRangeException(nameof(max));

            Min = min;
            Max = max;
            Cap = max;
            // Starting at Min raises no Changed.
            Value = min;
        }

        // Takes a new cap and clamps the value to the resulting limit.
        public void Follow(int cap)
        {
            Cap = cap;
            // The cap may fall below Min. The limit still stays at Min, and Changed fires only if
            // the value moves.
            Put(KitStepRules.Clamp(Value, Min, Limit));
        }

        /// <summary>One click of a +/- pair: to the end for a ctrl click, to the next ten for a shift
        /// click or a fast held controller button, otherwise by one.</summary>
        public void Step(int direction, KitClickKind kind, bool fast)
            => Put(KitStepRules.Step(Value, direction, Min, Limit, kind, fast));

        // Typed text goes through the field rules, within the current limits.
        public void Set(string typed) => Put(KitFieldRules.Amount(typed, Value, Min, Limit));
        public void Set(int value) => Put(KitStepRules.Clamp(value, Min, Limit));
        public void Reset() => Put(Min);

        void Put(int value)
        {
            // Changed fires only on a real change. Value is stored first so handlers read the new
            // one.
            if (value == Value) return;
            Value = value;
            Changed?.Invoke(value);
        }
    }
}
