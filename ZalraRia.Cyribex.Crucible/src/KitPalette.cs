namespace ZalraRia.Cyribex.Crucible {
    // The Valheim tones, in sRGB.
    public static class KitPalette {
        // A light MULTIPLIER over the panel art. It is NOT an opacity.
        public static readonly KitColor PanelTint = new KitColor(0.92f, 0.92f, 0.92f, 1f);

        // The text of a lit tab.
        public static readonly KitColor TabLitText = new KitColor(1f, 0.86f, 0.55f, 1f);

        // A lit tab: white at full alpha.
        public static readonly KitColor TabLit = new KitColor(1f, 1f, 1f, 1f);

        // A dim tab and its text.
        public static readonly KitColor TabDim = new KitColor(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>
        /// Unlike the lit tab text, the dim tab text is slightly translucent at 0.85 alpha.
        /// </summary>
        public static readonly KitColor TabDimText = new KitColor(0.78f, 0.74f, 0.66f, 0.85f);

        // Labels and values on the sheet.
        public static readonly KitColor SheetLabel = new KitColor(0.96f, 0.89f, 0.74f, 1f);

        // A number's value.
        public static readonly KitColor SheetValue = new KitColor(1f, 0.76f, 0.42f, 1f);

        // Headings.
        public static readonly KitColor SheetHeading = new KitColor(0.79f, 0.64f, 0.42f, 1f);

        // A dark, translucent inset behind a sheet area.
        public static readonly KitColor SheetInset = new KitColor(0.05f, 0.035f, 0.02f, 0.45f);

        // Scrollbar track and handle.
        public static readonly KitColor ScrollTrack = new KitColor(0f, 0f, 0f, 0.25f);
        /// <summary>
        /// The handle is a brown at 0.9 alpha over a track that is black at 0.25 alpha.
        /// </summary>
        public static readonly KitColor ScrollHandle = new KitColor(0.55f, 0.4f, 0.24f, 0.9f);

        /// <summary>
        /// Same RGB as the scrollbar handle at slightly lower alpha, so dividers and the handle
        /// read as one tone.
        /// </summary>
        public static readonly KitColor Divider = new KitColor(0.55f, 0.4f, 0.24f, 0.85f);

        // The tooltip's label colour: d8c3a0.
        public static readonly KitColor SkinLabel = KitColor.FromBytes(216, 195, 160);

        // The tooltip border, also used for the compare preview's one-pixel outline.
        public static readonly KitColor TipBorder = new KitColor(0.85f, 0.66f, 0.36f, 0.9f);

        // The cross drawn over a blocked command.
        public static readonly KitColor BlockedCross = new KitColor(0.62f, 0.6f, 0.56f, 0.9f);
    }
}
