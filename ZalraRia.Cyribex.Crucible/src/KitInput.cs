using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The produced text fields' own layout and the rules behind them: how much
    /// a field may hold of each mode's kind, which characters it is offered at
    /// all, how long a keystroke's commit waits, and what counts as a valid
    /// number. The field itself owns the widgets; this owns the decisions, so
    /// they are testable without a game.
    /// </summary>
    public static class KitInputLayout
    {
        /// <summary>The stock text field's size.</summary>
        public const float TextSize = 16f;

        /// <summary>The margin the stock field leaves around its text, x.</summary>
        public const float InsetX = 8f;

        /// <summary>The margin the stock field leaves around its text, y.</summary>
        public const float InsetY = 2f;

        /// <summary>Most characters a search field holds.</summary>
        public const int SearchLength = 40;

        /// <summary>Most digits a numeric field holds.</summary>
        public const int NumericDigits = 4;

        /// <summary>Most characters any other field holds.</summary>
        public const int TextLength = 256;

        /// <summary>How long a commit waits after the last keystroke, in seconds.</summary>
        public const float Debounce = 0.12f;

        /// <summary>Width of the caret, in pixels.</summary>
        public const int CaretWidth = 2;

        /// <summary>A valid field's text.</summary>
        public static readonly KitColor Text = KitPalette.SheetLabel;

        /// <summary>An invalid field's text: red, never a dim grey.</summary>
        public static readonly KitColor Invalid = KitColor.FromBytes(255, 106, 90, 255);

        /// <summary>A field's placeholder text.</summary>
        public static readonly KitColor Placeholder = KitPalette.TabDimText;

        /// <summary>A valid field's backing; the red-hued backing is reserved for invalids.</summary>
        public static readonly KitColor Fill = KitPalette.SheetInset;

        /// <summary>An invalid field's backing.</summary>
        public static readonly KitColor InvalidFill = new KitColor(0.32f, 0.05f, 0.03f, 0.5f);

        /// <summary>The caret.</summary>
        public static readonly KitColor Caret = KitPalette.SheetValue;

        /// <summary>The selection wash, in the caret's colour dimmed.</summary>
        public static readonly KitColor Selection =
            new KitColor(KitPalette.SheetValue.R, KitPalette.SheetValue.G,
                KitPalette.SheetValue.B, 0.35f);

        /// <summary>The text's colour for a validity answer.</summary>
        public static KitColor TextColour(bool valid)
        {
            return valid ? Text : Invalid;
        }

        /// <summary>The backing's colour for a validity answer.</summary>
        public static KitColor FillColour(bool valid)
        {
            return valid ? Fill : InvalidFill;
        }
    }

    /// <summary>What a field's close hands back.</summary>
    public readonly struct KitFieldEdit
    {
        /// <summary>The field's text after the close, never null.</summary>
        public string Text { get; }

        /// <summary>Whether the text is to be committed.</summary>
        public bool Commit { get; }

        /// <summary>Whether the field was cleared.</summary>
        public bool Cleared { get; }

        /// <summary>Whether the field was restored to its text before editing.</summary>
        public bool Restored { get; }

        /// <summary>Whether the field gives up the keyboard.</summary>
        public bool Release { get; }

        public KitFieldEdit(string text, bool commit, bool cleared, bool restored, bool release)
        {
            // A null text becomes empty, so the property is never null whatever the caller passes.
            Text = text ?? "";
            Commit = commit;
            Cleared = cleared;
            Restored = restored;
            Release = release;
        }
    }

    /// <summary>
    /// How a field of each mode is built, pushed into one place so the rules
    /// are proved here.
    /// </summary>
    public static class KitFieldRules
    {
        /// <summary>
        /// A field's text never grows past this, whatever is typed.
        /// </summary>
        public static int Limit(KitFieldMode mode)
        {
            switch (mode)
            {
                case KitFieldMode.Numeric:
                    return KitInputLayout.NumericDigits;
                case KitFieldMode.Search:
                    return KitInputLayout.SearchLength;
            }

            return KitInputLayout.TextLength;
        }

        /// <summary>
        /// The one character a field may offer its text, or zero for none.
        /// A numeric field takes digits alone; any other field takes every
        /// character but line breaks, tabs and the null character.
        /// </summary>
        public static char Accept(KitFieldMode mode, char added)
        {
            if (mode == KitFieldMode.Numeric)
            {
                // Only ASCII digits are allowed, so signs, separators and other scripts' digits
                // are refused.
                return added >= '0' && added <= '9' ? added : '\0';
            }

            switch (added)
            {
                case '\n':
                case '\r':
                case '\t':
                case '\0':
                    return '\0';
            }

            return added;
        }

        /// <summary>
        /// A numeric field opens holding its value with all of it selected, so
        /// the first digit starts over; any other field selects nothing.
        /// </summary>
        public static bool SelectAllOnFocus(KitFieldMode mode)
        {
            return mode == KitFieldMode.Numeric;
        }

        /// <summary>
        /// Text brought into a field, with the rules above applied: refused
        /// characters dropped and never more than the limit.
        /// </summary>
        public static string Clip(KitFieldMode mode, string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return "";
            }

            var kept = new System.Text.StringBuilder(text.Length);
            int limit = Limit(mode);
            foreach (char character in text)
            {
                // The limit is checked before the character is tested, so it counts only kept
                // characters. Numeric "12a345" becomes "1234".
                if (kept.Length >= limit)
                {
                    break;
                }

                if (Accept(mode, character) != '\0')
                {
                    kept.Append(character);
                }
            }

            return kept.ToString();
        }

        /// <summary>
        /// What a field's close hands back, from how it stands when it closes.
        /// The mode decides what a cancelled close may deliver and what it
        /// replaces.
        /// </summary>
        public static KitFieldEdit End(KitFieldMode mode, string text, string before,
            bool cancelled)
        {
            text = text ?? "";
            before = before ?? "";

            // A confirmed close keeps exactly what stands of it, empty or not.
            if (!cancelled)
            {
                // The close always releases the keyboard, whichever branch returns.
                return new KitFieldEdit(text, true, false, false, true);
            }

            // A dismissed password is refused outright.
            if (mode == KitFieldMode.Password)
            {
                // The cleared text is not committed, and the earlier text is not restored either.
                return new KitFieldEdit("", false, true, false, true);
            }

            // A cancelled search field clears rather than restores, committing
            // the clear only if it held text. Any other cancelled field is
            // restored to where it stood, and no commit is coming.
            if (mode == KitFieldMode.Search)
            {
                // Commit and Cleared are both true only when there was text to clear.
                return new KitFieldEdit("", text.Length > 0, text.Length > 0, false, true);
            }

            return new KitFieldEdit(before, false, false, true, true);
        }

        /// <summary>
        /// A typed amount read honestly: blank takes the fallback, anything that
        /// is not digits takes the fallback too, and digits take the value
        /// clamped to the range; digits beyond the integer range take the
        /// maximum.
        /// </summary>
        public static int Amount(string text, int fallback, int min, int max)
        {
            if (max < min)
            {
                throw new ArgumentOutOfRangeException("max");
            }

            // The fallback is clamped as well, so every path except overflow returns a value
            // within min..max.
            Func<int, int> clamp = v => v < min ? min : (v > max ? max : v);

            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return clamp(fallback);
            }

            // Digits only: anything else takes the fallback.
            foreach (char chr in trimmed)
            {
                // Signs and spaces inside the text fail this test, so "-5" takes the fallback.
                if (chr < '0' || chr > '9')
                {
                    return clamp(fallback);
                }
            }

            long parsed;
            // The parse fails for strings too long for a long, and those take max too. For
            // example, "99999999999" returns max.
            if (!Int64.TryParse(trimmed, out parsed) || parsed > Int32.MaxValue)
            {
                return max;
            }

            return clamp((int)parsed);
        }
    }

    /// <summary>
    /// A cancellable delay between a keystroke and its commit. Touch and due
    /// both take the caller's clock, which must advance in one order.
    /// </summary>
    public sealed class KitDebounce
    {
        /// <summary>
        /// The wait between a touch and its due time, in seconds.
        /// </summary>
        public float Delay { get; }

        /// <summary>
        /// -1 means nothing is pending. This relies on due times never being negative, that is on
        /// clock values plus Delay being at least zero.
        /// </summary>
        private float due = -1f;

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a negative delay rather than
        /// silently clamping it to zero, so a mistake is caught where it was
        /// made and not absorbed into behaviour.
        /// </summary>
        public KitDebounce(float delay = KitInputLayout.Debounce)
        {
            if (delay < 0f)
            {
                throw new ArgumentOutOfRangeException("delay");
            }

            Delay = delay;
        }

        /// <summary>
        /// True while a touch is waiting to come due.
        /// </summary>
        public bool Pending { get { return due >= 0f; } }

        /// <summary>
        /// Start, or restart, the wait.
        /// </summary>
        public void Touch(float now)
        {
            // A touch at 1.0 with the default delay comes due at 1.12. Touching again at 1.1 moves
            // the due time to 1.22.
            due = now + Delay;
        }

        public void Cancel()
        {
            due = -1f;
        }

        /// <summary>
        /// True once, on the first call at or after the due time. A later
        /// touch does not fire the old deadline: each touch replaces it.
        /// </summary>
        public bool Due(float now)
        {
            if (due < 0f || now < due)
            {
                return false;
            }

            // Clearing the due time before returning means a second call at the same time returns
            // false.
            due = -1f;
            return true;
        }
    }

    /// <summary>How Crucible answers a tick according to whether a field owns the keyboard.</summary>
    public readonly struct KitTypingVerdict
    {
        public bool Typing { get; }

        /// <summary>Drop Inventory and Use from the reported gate.</summary>
        public bool DropGameKeys { get; }

        /// <summary>Skip the game's inventory update outright.</summary>
        public bool SkipInventoryUpdate { get; }

        /// <summary>A pad release leaves the field.</summary>
        public bool LeaveField { get; }

        public bool ConsumePad { get; }

        public KitTypingVerdict(bool typing, bool drop, bool skip, bool leave, bool consume)
        {
            Typing = typing;
            DropGameKeys = drop;
            SkipInventoryUpdate = skip;
            LeaveField = leave;
            ConsumePad = consume;
        }
    }

    /// <summary>
    /// How the keyboard belongs to whatever holds it, decided from two
    /// frames of field focus, and which keys Crucible still reads while a
    /// field holds it.
    /// </summary>
    public static class KitTypingRules
    {
        /// <summary>
        /// Nothing while no field was focused this frame or the last; otherwise
        /// the game keys are dropped, and a pad B or Y also leaves the field.
        /// </summary>
        public static KitTypingVerdict Decide(bool focusedNow, bool focusedLastFrame,
            bool escapeDown, bool padBDown, bool padYDown)
        {
            if (!focusedNow && !focusedLastFrame)
            {
                // The default verdict has every flag false: the game keys pass through and the
                // field is not treated as typing.
                return default;
            }

            // The last-frame focus keeps the keys dropped for one frame after the field lets go.
            if (padBDown || padYDown)
            {
                // Either button leaves the field and is consumed, so the game
                // never processes it.
                return new KitTypingVerdict(true, true, true, true, true);
            }

            // Escape skips the game's inventory update for that tick, while the field stays
            // focused.
            return new KitTypingVerdict(
                typing: true, drop: true, skip: escapeDown, leave: false, consume: false);
        }

        /// <summary>
        /// Whether a close should feed the game's general chat: true only for
        /// a focused field that has opted in.
        /// </summary>
        public static bool ReportsChat(bool focused, bool optedIn)
        {
            return focused && optedIn;
        }

        /// <summary>
        /// The game keys dropped while a field holds the keyboard, so
        /// Inventory cannot close the panel from under a field.
        /// </summary>
        public static IReadOnlyList<string> GameKeys { get; } = new ReadOnlyCollection<string>(
            new[] { "Inventory", "Use" });

        /// <summary>The pad buttons whose press leaves a field.</summary>
        public static IReadOnlyList<PadButton> LeavePad { get; } = new ReadOnlyCollection<PadButton>(
            new[] { PadButton.B, PadButton.Y });
    }
}
