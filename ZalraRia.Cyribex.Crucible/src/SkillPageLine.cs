namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>One rendered line of a skill page.</summary>
    public sealed class SkillPageLine
    {
        /// <summary>The line to draw. May be empty.</summary>
        public string Text { get; }

        /// <summary>True for a section heading, false for a body line.</summary>
        public bool Heading { get; }

        /// <summary>The topic <see cref="Text"/> documents, or "".</summary>
        public string Title { get; }

        /// <summary>Tooltip shown for the line, or "".</summary>
        public string Tooltip { get; }

        /// <summary>Builds a rendered line.</summary>
        public SkillPageLine(string text, bool heading = false, string title = "", string tooltip = "")
        {
            // A null text, title or tooltip becomes "", so callers never need a null check and an
            // empty string marks an absent value.
            Text = text ?? "";
            Heading = heading;
            Title = title ?? "";
            Tooltip = tooltip ?? "";
        }
    }
}
