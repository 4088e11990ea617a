/*
 * Immutable description of one notice that validates its text and kind on construction. Text
 * localizes RawText on every read, and Consumed is set by KitNotices.Show so one instance is shown
 * at most once.
 */
using System;
using UnityEngine;
namespace ZalraRia.Cyribex.Crucible.UI {
    public sealed class KitNotice {
        public KitNoticeKind Kind { get; }
        public string RawText { get; }
        public string Text => KitNotices.Localize(RawText);
        public string Title { get; }
        public int Amount { get; }
        public Sprite Icon { get; }
        public bool Log { get; }
        public bool ShowWhenHidden { get; }
        public bool Stinger { get; }
        internal bool Consumed;
        public KitNotice(string text, KitNoticeKind kind = KitNoticeKind.TopLeft, string title = "", int amount = 0, Sprite icon = null, bool log = true, bool showWhenHidden = false, bool stinger = true) {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            if (!Enum.IsDefined(typeof(KitNoticeKind), kind))
                throw new ArgumentOutOfRangeException(nameof(kind));
            RawText = text;
            Kind = kind;
            Title = title ?? "";
            Amount = amount;
            Icon = icon;
            // Unlock always logs and Biome never does; other kinds follow the log argument.
            Log = kind == KitNoticeKind.Unlock || (kind != KitNoticeKind.Biome && log);
            // Unlock and Biome notices are always shown while the HUD is hidden.
            ShowWhenHidden = kind == KitNoticeKind.Unlock || kind == KitNoticeKind.Biome || showWhenHidden;
            Stinger = stinger;
        }
    }
}
