namespace ZalraRia.Cyribex.Crucible {
    // How a control behaves when its maker has barred it. The control is marked as not
    // interactable and dimmed, and its tooltip names the reason, so one place decides what
    // a barred control shows.
    public readonly struct KitControlDecision {
        public bool Interactable { get; }
        public bool Dimmed { get; }
        public string TooltipTopic { get; }
        public string Tooltip { get; }

        public KitControlDecision(bool interactable, bool dimmed, string topic, string tooltip) {
            Interactable = interactable;
            Dimmed = dimmed;
            // Null topic or tooltip becomes empty, so callers never test for null.
            TooltipTopic = topic ?? "";
            Tooltip = tooltip ?? "";
        }
    }

    public static class KitControls {
        // usable        whether the maker has granted the control at all
        // blocked      why it is not allowed, if that is the reason (null when granted)
        //
        // The tooltip names the reason ONLY when it is the maker's policy. A control that is
        // merely unusable keeps an empty tooltip.
        public static KitControlDecision Decide(bool usable, BlockedOption blocked, string language,
                                                ProductTranslations texts = null) {
            // A blocked option that is not allowed wins over usable: the control is always off and
            // dimmed, and its tooltip gives the blocked topic and the option's own reason.
            if (blocked != null && !blocked.Allowed) {
                return new KitControlDecision(false, true, KitText.Text("blocked_topic", language, texts),
                                              blocked.Text(language, null));
            }
            // Otherwise the control is dimmed exactly when it is unusable, and the tooltip stays
            // empty.
            return new KitControlDecision(usable, !usable, "", "");
        }

        // A category tab is lit only when it is both shown and usable; otherwise it is dim.
        public static KitTabVisual Tab(bool shown, bool usable) {
            if (!shown || !usable) {
                return KitTabVisual.Dim;
            }
            return KitTabVisual.Lit;
        }

        public static KitColor Colour(KitTabVisual visual) {
            // Any visual other than Lit, including a value outside the enum, gets the dim colour.
            if (visual != KitTabVisual.Lit) {
                return KitPalette.TabDim;
            }
            return KitPalette.TabLit;
        }

        public static KitColor TextColour(KitTabVisual visual) {
            if (visual != KitTabVisual.Lit) {
                return KitPalette.TabDimText;
            }
            return KitPalette.TabLitText;
        }
    }
}
