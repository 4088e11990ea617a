using System.Collections.Generic;
using System.Text;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The lines a stat sheet shows, filled by a provider: headings and label/value rows.
    /// </summary>
    public sealed class KitSheet
    {
        public sealed class Line
        {
            public bool Heading { get; }
            public string Label { get; }
            public string Value { get; }
            public string Tip { get; }

            public Line(bool heading, string label, string value = "", string tip = "")
            {
                Heading = heading; Label = label ?? ""; Value = value ?? ""; Tip = tip ?? "";
            }
        }

        public List<Line> Lines { get; } = new List<Line>();

        public void Clear() => Lines.Clear();

        /// <summary>Equal for sheets with the same lines, so a view rewrites only on change.</summary>
        public string Key
        {
            get
            {
                var key = new StringBuilder();
                foreach (Line line in Lines)
                    key.Append(line.Heading ? '#' : '-').Append(line.Label).Append('\u001f').Append(line.Value)
                        .Append('\u001f').Append(line.Tip).Append('\u001e');
                return key.ToString();
            }
        }
    }
}
