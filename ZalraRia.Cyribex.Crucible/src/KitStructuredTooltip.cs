/*
 * Builds immutable tooltip content as rows inside sections inside one document, plus the sizing
 * rules for laying it out. Every constructor copies its inputs and turns null strings into empty
 * ones, so later code can read lengths without null checks. The document also encodes all of its
 * fields into one Key string, so two documents with the same content get equal keys. PlainText
 * flattens a document into newline-separated lines, FromSheet turns a sheet into a document, and
 * KitStructuredTipLayout picks the column width and whether the content splits into two columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
    public sealed class KitTipRow {
        public KitTipRow(string label, string value = "", KitTipTone tone = KitTipTone.Normal, string note = "")
            : this(KitTipKind.Value, label, value, "", "", tone, note) {
        }

        /// <summary>
        /// Every row is built here. A tone cast from an integer that is not a KitTipTone member
        /// throws.
        /// </summary>
        private KitTipRow(KitTipKind kind, string label, string value, string before, string delta, KitTipTone tone, string note) {
            if (!Enum.IsDefined(typeof(KitTipTone), tone)) {
                throw new ArgumentOutOfRangeException(nameof(tone));
            }
            Kind = kind; Label = label ?? ""; Value = value ?? ""; Before = before ?? ""; Delta = delta ?? "";
            Tone = tone; Note = note ?? "";
        }

        /// <summary>
        /// The new value is stored in Value and the old one in Before, so PlainText can print
        /// "before → after (delta)".
        /// </summary>
        public static KitTipRow Compare(string label, string before, string after, string delta, KitTipTone tone = KitTipTone.Normal) {
            return new KitTipRow(KitTipKind.Comparison, label, after, before, delta, tone, "");
        }
        public static KitTipRow Cost(string label, string required, bool enough) {
            // A cost the player cannot meet is shown with the Bad tone.
            return new KitTipRow(KitTipKind.Cost, label, required, "", "", enough ? KitTipTone.Normal : KitTipTone.Bad, "");
        }
        /// <summary>
        /// The text goes in Label with an empty Value, so PlainText prints it alone, with no colon.
        /// </summary>
        public static KitTipRow Status(string text, KitTipTone tone = KitTipTone.Muted) {
            return new KitTipRow(KitTipKind.Status, text, "", "", "", tone, "");
        }
        public KitTipKind Kind { get; }
        public string Label { get; }
        public string Value { get; }
        public string Before { get; }
        public string Delta { get; }
        public string Note { get; }
        public KitTipTone Tone { get; }
    }

    public sealed class KitTipSection {
        public KitTipSection(string title, IEnumerable<KitTipRow> rows, bool card = false) {
            if (rows == null) { throw new ArgumentNullException(nameof(rows)); }
            // Taking a snapshot with ToArray means later changes to the caller's sequence cannot
            // alter the section. The copy is checked before anything is stored.
            KitTipRow[] copy = rows.ToArray();
            if (copy.Any(row => row == null)) { throw new ArgumentException("A tooltip row cannot be null.", nameof(rows)); }
            Title = title ?? "";
            Card = card;
            Rows = new System.Collections.ObjectModel.ReadOnlyCollection<KitTipRow>(copy);
        }
        public string Title { get; }
        public bool Card { get; }
        public IReadOnlyList<KitTipRow> Rows { get; }
    }

    public sealed class KitTipDocument {
        public KitTipDocument(string title, IEnumerable<KitTipSection> sections,
                              string body = "", float preferredWidth = 420f, int splitAfter = 0) {
            if (sections == null) { throw new ArgumentNullException(nameof(sections)); }
            if (float.IsNaN(preferredWidth) || float.IsInfinity(preferredWidth) || preferredWidth <= 0) {
                throw new ArgumentOutOfRangeException(nameof(preferredWidth));
            }
            KitTipSection[] copy = sections.ToArray();
            if (copy.Any(section => section == null)) { throw new ArgumentException("A tooltip section cannot be null.", nameof(sections)); }
            // Zero means no split. Any other value must index a section before the last one: with
            // 3 sections, 1 and 2 pass and 3 throws. With no sections, only 0 passes.
            if (splitAfter < 0 || (splitAfter >= copy.Length && splitAfter != 0)) {
                throw new ArgumentOutOfRangeException(nameof(splitAfter));
            }
            Title = title ?? ""; Body = body ?? "";
            Sections = new System.Collections.ObjectModel.ReadOnlyCollection<KitTipSection>(copy);
            PreferredWidth = preferredWidth; SplitAfter = splitAfter;
            var key = new System.Text.StringBuilder();
            // Prefixing each field with its length keeps field boundaries from blurring. "ab" then
            // "c" gives "2:ab1:c", while "a" then "bc" gives "1:a2:bc".
            void add(string value) { key.Append(value.Length).Append(':').Append(value); }
            add(Title); add(Body);
            // The round-trip format with the invariant culture writes the exact float the same way
            // on every locale, so the key does not depend on machine settings.
            add(preferredWidth.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            add(splitAfter.ToString());
            foreach (KitTipSection section in copy) {
                add(section.Title); add(section.Card ? "card" : "plain"); add(section.Rows.Count.ToString());
                foreach (KitTipRow row in section.Rows) {
                    add(row.Kind.ToString()); add(row.Label); add(row.Value); add(row.Before);
                    add(row.Delta); add(row.Note); add(row.Tone.ToString());
                }
            }
            Key = key.ToString();
        }

        public string Title { get; }
        public string Body { get; }
        public IReadOnlyList<KitTipSection> Sections { get; }
        public float PreferredWidth { get; }
        public int SplitAfter { get; }
        public string Key { get; }

        /// <summary>
        /// A section with no title and no rows adds nothing. A row counts even when all its strings
        /// are empty.
        /// </summary>
        public bool HasContent => Title.Length > 0 || Body.Length > 0 || Sections.Any(section =>
            section.Title.Length > 0 || section.Rows.Count > 0);

        // The same visible text as a one-column document, for hosts that take only a plain
        // body.
        public string PlainText() {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            // Empty values are skipped and a newline goes only between lines, so the result has no
            // blank or trailing lines.
            void Line(string value) { if (value.Length == 0) { return; } if (text.Length > 0) { text.Append('\n'); } text.Append(value); }
            Line(Body);
            foreach (KitTipSection section in Sections) {
                Line(section.Title);
                foreach (KitTipRow row in section.Rows) {
                    // For a comparison with before "10", after "12" and delta "+2", the line reads
                    // "Label: 10 → 12 (+2)". With no delta the bracket is left out.
                    string value = row.Kind == KitTipKind.Comparison
                        ? row.Before + " → " + row.Value + (row.Delta.Length > 0 ? " (" + row.Delta + ")" : "")
                        : row.Value;
                    Line(row.Label + (value.Length > 0 ? ": " + value : ""));
                    Line(row.Note);
                }
            }
            return text.ToString();
        }

        // Converts a sheet into a document: each heading starts a new section holding the
        // lines that follow it.
        public static KitTipDocument FromSheet(string title, KitSheet sheet) {
            if (sheet == null) { throw new ArgumentNullException(nameof(sheet)); }
            List<KitTipSection> sections = new List<KitTipSection>();
            List<KitTipRow> rows = new List<KitTipRow>();
            string heading = "";
            foreach (KitSheet.Line line in sheet.Lines) {
                // A heading closes the rows gathered so far into a section. A heading with no rows
                // under it is dropped, and rows before the first heading go into a section with an
                // empty title.
                if (line.Heading) {
                    if (rows.Count > 0) {
                        sections.Add(new KitTipSection(heading, rows));
                        rows = new List<KitTipRow>();
                    }
                    heading = line.Label;
                } else {
                    rows.Add(new KitTipRow(line.Label, line.Value, KitTipTone.Normal,
                        line.Tip ?? ""));
                }
            }
            if (rows.Count > 0) { sections.Add(new KitTipSection(heading, rows)); }
            return new KitTipDocument(title, sections);
        }
    }

    public static class KitStructuredTipLayout {
        public const float Margin = 24f;
        public const float Gap = 12f;

        public static float ColumnWidth(float preferred, float available) {
            if (float.IsNaN(preferred) || float.IsInfinity(preferred) || float.IsNaN(available) ||
                float.IsInfinity(available) || preferred <= 0 || available <= 0) {
                throw new ArgumentOutOfRangeException();
            }
            // The preferred width capped by the room available: preferred 420 and available 300
            // give 300.
            return Math.Min(preferred, available);
        }

        // Two columns only when there are two sections to preserve, the content is taller
        // than the available height, and two columns plus the gap fit in the available width.
        public static bool TwoColumns(float columnWidth, float availableWidth, float contentHeight,
                                      float availableHeight, int sections) {
            // For example, a column width of 300 needs at least 612 of available width, because of
            // the 12 gap.
            return sections > 1 && contentHeight > availableHeight &&
                   columnWidth * 2 + Gap <= availableWidth;
        }

        /// <summary>
        /// Negative inputs count as zero, so the view height is never below zero and never above
        /// the available height.
        /// </summary>
        public static float ViewHeight(float contentHeight, float availableHeight) => Math.Min(Math.Max(0, contentHeight), Math.Max(0, availableHeight));
    }
}
