/*
 * Loads a versioned JSON mapping that gives each source setting id a target id and a type, then
 * converts flat setting strings in two steps. Preview parses each known value by its rule and sets
 * aside unknown and reference-only ids. It also collects parse errors, conflicts where several
 * sources feed one target with differing values, and shortcut collisions where one chord lands on
 * several targets. Apply takes that preview with the caller's conflict choices and optional
 * binding overrides, rechecks schemas and collisions, then backs up and writes the target as one
 * transaction. Parsed values are bool, int, float or normalized strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ConversionRule
    {
        public string Source { get; }
        public string Target { get; }
        public string Type { get; }
        public string Constraints { get; }
        public bool MetadataOnly { get; }
        public bool ActionBinding { get; }

        public ConversionRule(string source, string target, string type, string constraints = "", bool metadataOnly = false, bool actionBinding = false)
        {
            // Ids are capped at 256 characters. A metadata-only rule may leave its target empty
            // because Preview never writes it.
            if (string.IsNullOrWhiteSpace(source) || source.Length > 256) throw new ArgumentException("Rule needs a source id.", "source");
            if (!metadataOnly && (string.IsNullOrWhiteSpace(target) || target.Length > 256)) throw new ArgumentException("Rule needs a target id.", "target");
            if (string.IsNullOrWhiteSpace(type)) throw new ArgumentException("Rule needs a type.", "type");
            Source = source;
            Target = target ?? "";
            Type = type;
            Constraints = constraints ?? "";
            MetadataOnly = metadataOnly;
            ActionBinding = actionBinding;
        }
    }

    public sealed class ConversionMapping
    {
        public const int SupportedSchema = 1;

        public int Schema { get; }
        public string SourceMod { get; }
        public int TargetSchema { get; }
        public IReadOnlyList<ConversionRule> Rules { get; }

        public ConversionMapping(int schema, string sourceMod, int targetSchema, IEnumerable<ConversionRule> rules)
        {
            if (schema < 1) throw new ArgumentOutOfRangeException("schema");
            if (schema > SupportedSchema) throw new NotSupportedException("Mapping schema " + schema.ToString(CultureInfo.InvariantCulture) + " is newer than this Crucible understands; update Crucible.");
            if (targetSchema < 0) throw new ArgumentOutOfRangeException("targetSchema");
            // The rules are copied once with ToList, so later changes to the caller's sequence do
            // not reach the mapping.
            var list = (rules ?? throw new ArgumentNullException("rules")).ToList();
            if (list.Any(r => r == null)) throw new ArgumentException("Null rule.", "rules");
            // Source ids must be unique under ordinal comparison, so sources that differ only in
            // case are separate rules. This uniqueness lets ConfigConverter build its lookup with
            // ToDictionary.
            var duplicate = list.GroupBy(r => r.Source, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null) throw new ArgumentException("Duplicate source rule: " + duplicate.Key, "rules");
            Schema = schema;
            SourceMod = sourceMod ?? "";
            TargetSchema = targetSchema;
            Rules = list.AsReadOnly();
        }

        public static ConversionMapping Parse(string json)
        {
            // The parsed tree is expected to use Dictionary<string, object> for objects,
            // List<object> for arrays and double for numbers. Any other root shape fails here.
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            if (root == null) throw new FormatException("A mapping file is a JSON object.");
            // A missing schema falls back to -1 and is rejected on the next line. A negative or
            // fractional number already fails inside Int.
            var schema = Int(root, "schema", -1);
            if (schema < 1) throw new FormatException("Mapping needs a positive schema.");
            // Checked here as well as in the constructor, so an unsupported schema is reported
            // before any rule is read.
            if (schema > SupportedSchema) throw new NotSupportedException("Mapping schema " + schema.ToString(CultureInfo.InvariantCulture) + " is newer than this Crucible understands; update Crucible.");
            var rulesObject = root.TryGetValue("rules", out var value) ? value as List<object> : null;
            if (rulesObject == null) throw new FormatException("Mapping needs a rules array.");
            var rules = new List<ConversionRule>();
            foreach (var item in rulesObject)
            {
                var row = item as Dictionary<string, object>;
                if (row == null) throw new FormatException("Each rule is a JSON object.");
                try
                {
                    // Missing fields read as empty strings or false, so a rule without a source or
                    // a type fails in the ConversionRule constructor and surfaces as a
                    // FormatException.
                    rules.Add(new ConversionRule(Text(row, "source"), Text(row, "target"), Text(row, "type"), Text(row, "constraints"), Flag(row, "metadataOnly"), Flag(row, "actionBinding")));
                }
                catch (ArgumentException error)
                {
                    throw new FormatException("Invalid rule: " + error.Message, error);
                }
            }
            try
            {
                // sourceMod is used only when it is a JSON string, otherwise it is empty.
                // targetSchema defaults to 0, which turns off the target schema checks in Apply.
                return new ConversionMapping(schema, root.TryGetValue("sourceMod", out value) && value is string mod ? mod : "", Int(root, "targetSchema", 0), rules);
            }
            catch (ArgumentException error)
            {
                // Constructor range and duplicate failures are ArgumentExceptions and are
                // re-thrown as FormatException, so Parse callers see one exception type for bad
                // files.
                throw new FormatException(error.Message, error);
            }
        }

        static string Text(Dictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value == null)
            {
                return "";
            }
            return value as string ?? throw new FormatException(key + " must be a string.");
        }

        static bool Flag(Dictionary<string, object> row, string key)
        {
            if (!row.TryGetValue(key, out var value) || value == null)
            {
                return false;
            }
            if (value is bool flag)
            {
                return flag;
            }
            throw new FormatException(key + " must be true or false.");
        }

        static int Int(Dictionary<string, object> row, string key, int fallback)
        {
            if (!row.TryGetValue(key, out var value) || value == null)
            {
                return fallback;
            }
            // Accepts only whole numbers from 0 to int.MaxValue: 3.0 gives 3, while 3.5, -1 or a
            // string throws.
            if (value is double number && number == Math.Floor(number) && number >= 0 && number <= int.MaxValue)
            {
                return (int)number;
            }
            throw new FormatException(key + " must be a whole number.");
        }
    }

    public sealed class ConversionValue
    {
        public string SourceId { get; }
        public string TargetId { get; }
        public object Value { get; }
        internal ConversionValue(string source, string target, object value) { SourceId = source; TargetId = target; Value = value; }
    }

    public sealed class ConversionConflict
    {
        public string TargetId { get; }
        public IReadOnlyList<ConversionValue> Choices { get; }
        internal ConversionConflict(string target, IEnumerable<ConversionValue> choices) { TargetId = target; Choices = choices.ToList().AsReadOnly(); }
    }

    public sealed class ConversionPreview
    {
        public IReadOnlyList<ConversionValue> Values { get; }
        public IReadOnlyList<ConversionConflict> Conflicts { get; }
        public IReadOnlyList<ConversionConflict> BindingConflicts { get; }
        public IReadOnlyList<string> Errors { get; }
        public IReadOnlyList<string> Unknown { get; }
        public IReadOnlyList<string> Metadata { get; }
        /// <summary>
        /// Unknown and Metadata entries do not block applying. Only parse errors and unresolved
        /// value or shortcut conflicts do.
        /// </summary>
        public bool CanApply { get { return Errors.Count == 0 && Conflicts.Count == 0 && BindingConflicts.Count == 0; } }

        internal ConversionPreview(List<ConversionValue> values, List<ConversionConflict> conflicts, List<ConversionConflict> bindings, List<string> errors, List<string> unknown, List<string> metadata)
        {
            Values = values.AsReadOnly();
            Conflicts = conflicts.AsReadOnly();
            BindingConflicts = bindings.AsReadOnly();
            Errors = errors.AsReadOnly();
            Unknown = unknown.AsReadOnly();
            Metadata = metadata.AsReadOnly();
        }
    }

    public sealed class ConversionResult
    {
        public int Written { get; }
        public bool BackedUp { get; }
        internal ConversionResult(int written, bool backedUp) { Written = written; BackedUp = backedUp; }
    }

    public sealed class ConfigConverter
    {
        readonly ConversionMapping mapping;
        readonly Dictionary<string, ConversionRule> rules;
        public ConversionMapping Mapping { get { return mapping; } }

        public ConfigConverter(ConversionMapping mapping)
        {
            this.mapping = mapping ?? throw new ArgumentNullException("mapping");
            // Indexed by source id for Preview, Collisions and Apply.
            rules = mapping.Rules.ToDictionary(r => r.Source, StringComparer.Ordinal);
        }

        public ConversionPreview Preview(IEnumerable<KeyValuePair<string, string>> settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            var values = new List<ConversionValue>();
            var errors = new List<string>();
            var unknown = new List<string>();
            var metadata = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in settings)
            {
                if (pair.Key == null) { errors.Add("Setting without an id"); continue; }
                // The first occurrence of an id wins. Later copies become errors, which block
                // Apply.
                if (!seen.Add(pair.Key)) { errors.Add(pair.Key + ": duplicate source setting"); continue; }
                if (!rules.TryGetValue(pair.Key, out var rule)) { unknown.Add(pair.Key); continue; }
                if (rule.MetadataOnly) { metadata.Add(pair.Key + ": reference-only metadata omitted"); continue; }
                // Only argument, format and overflow failures become per-setting errors; any other
                // exception escapes Preview.
                try { values.Add(new ConversionValue(pair.Key, rule.Target, Parse(rule, pair.Value))); }
                catch (Exception error) when (error is ArgumentException || error is FormatException || error is OverflowException) { errors.Add(pair.Key + ": " + error.Message); }
            }
            // Values are compared with object equality after parsing. So 5 and 05 for an Int32
            // rule both become 5 and do not conflict, while 5 and 6 feeding the same target do.
            var conflicts = values
                .GroupBy(v => v.TargetId, StringComparer.Ordinal)
                .Where(g => g.Select(v => v.Value).Distinct().Count() > 1)
                .Select(g => new ConversionConflict(g.Key, g))
                .ToList();
            return new ConversionPreview(values, conflicts, Collisions(values).ToList(), errors, unknown, metadata);
        }

        IEnumerable<ConversionConflict> Collisions(IEnumerable<ConversionValue> values)
        {
            // Only action-binding values other than None take part, and chords compare
            // case-insensitively. Example: sources for targets a.Jump and a.Dash that both parse
            // to K + Ctrl form one collision keyed by that chord. Two sources feeding the same
            // target do not collide.
            return values
                .Where(v => rules.TryGetValue(v.SourceId, out var rule) && rule.ActionBinding && !string.Equals((string)v.Value, "None", StringComparison.OrdinalIgnoreCase))
                .GroupBy(v => (string)v.Value, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(v => v.TargetId).Distinct(StringComparer.Ordinal).Count() > 1)
                .Select(g => new ConversionConflict(g.Key, g));
        }

        public ConversionResult Apply(ConversionPreview preview, IConversionTarget target, IReadOnlyDictionary<string, string> choices, IReadOnlyDictionary<string, string> bindingOverrides = null)
        {
            if (preview == null) throw new ArgumentNullException("preview");
            if (target == null) throw new ArgumentNullException("target");
            if (choices == null) throw new ArgumentNullException("choices");
            // Value conflicts are not rejected here; they must be settled through choices. Errors
            // alone block, because invalid settings have no entry in preview.Values.
            if (preview.Errors.Count != 0) throw new ArgumentException("Import contains invalid settings.", "preview");
            // A TargetSchema of 0 skips both checks. Otherwise the target's schema must equal it
            // exactly, and newer and older targets fail with different exceptions.
            if (mapping.TargetSchema > 0 && target.SchemaVersion > mapping.TargetSchema) throw new NotSupportedException("The product config is newer than this mapping; update the product.");
            if (mapping.TargetSchema > 0 && target.SchemaVersion < mapping.TargetSchema) throw new InvalidOperationException("Migrate the product config before importing.");
            var selected = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var group in preview.Values.GroupBy(v => v.TargetId, StringComparer.Ordinal))
            {
                var options = group.ToArray();
                // Sources that agree need no choice. Otherwise choices maps the target id to the
                // winning source id, for example a.Speed to mod.General.Speed. A missing entry, or
                // a source that is not in the group, fails.
                if (options.Select(v => v.Value).Distinct().Count() == 1) { selected.Add(group.Key, options[0].Value); continue; }
                if (!choices.TryGetValue(group.Key, out var source)) throw new ArgumentException("Unresolved import conflict: " + group.Key, "choices");
                var chosen = options.SingleOrDefault(v => v.SourceId == source) ?? throw new ArgumentException("Invalid conflict selection: " + group.Key, "choices");
                selected.Add(group.Key, chosen.Value);
            }
            if (bindingOverrides != null)
            {
                foreach (var entry in bindingOverrides)
                {
                    // The preview is expected to come from this converter, since its source ids
                    // are looked up in rules. An override must name a target fed by an
                    // action-binding source; its text is parsed with that source's rule and
                    // replaces whatever value was selected.
                    var option = preview.Values.FirstOrDefault(v => v.TargetId == entry.Key && rules[v.SourceId].ActionBinding) ?? throw new ArgumentException("Unknown action binding override: " + entry.Key, "bindingOverrides");
                    selected[entry.Key] = Parse(rules[option.SourceId], entry.Value);
                }
            }
            // Writes are rebuilt from the final selections so the collision check sees the
            // overrides. Overrides can clear collisions that Preview reported, or create new ones.
            var writes = preview.Values.Where(v => selected.ContainsKey(v.TargetId)).Select(v => new ConversionValue(v.SourceId, v.TargetId, selected[v.TargetId])).ToList();
            if (Collisions(writes).Any()) throw new ArgumentException("Unresolved shortcut collision.", "bindingOverrides");
            // When nothing is selected, no backup is taken and the result reports zero writes.
            if (selected.Count == 0) return new ConversionResult(0, false);
            var transaction = new System.Collections.ObjectModel.ReadOnlyDictionary<string, object>(selected);
            // Validation runs before the backup, so a Validate that throws stops the call before
            // Backup and WriteAtomic.
            if (target is IValidatedConversionTarget validated)
            {
                validated.Validate(transaction);
            }
            target.Backup();
            target.WriteAtomic(transaction);
            // Written counts distinct target ids, not source settings.
            return new ConversionResult(selected.Count, true);
        }

        /// <summary>
        /// Returns the typed value for the rule. That is a bool, int or float for those types, and
        /// an uppercased eight-digit hex string for Color. String keeps the untrimmed text, key
        /// types give a normalized chord string, and any other type name gives a trimmed member of
        /// its constraint list.
        /// </summary>
        static object Parse(ConversionRule rule, string text)
        {
            if (text == null) throw new ArgumentException("Missing value");
            object value;
            switch (rule.Type)
            {
                case "Boolean": value = bool.Parse(text.Trim()); break;
                case "Int32": value = int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                case "Single":
                    var single = float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                    if (float.IsNaN(single) || float.IsInfinity(single)) throw new ArgumentException("Nonfinite value");
                    value = single; break;
                case "Color":
                    // Exactly eight hex digits are required; for example, ff8800cc is stored as
                    // FF8800CC.
                    if (!Regex.IsMatch(text.Trim(), "\\A[0-9a-fA-F]{8}\\z")) throw new ArgumentException("Color requires RGBA hex");
                    value = text.Trim().ToUpperInvariant(); break;
                case "String": value = text; break;
                case "KeyCode":
                case "KeyboardShortcut":
                    if (!HotkeyChord.TryParse(text, out var chord)) throw new ArgumentException("Unknown key or shortcut");
                    if (rule.Type == "KeyCode" && chord.Modifiers.Count != 0) throw new ArgumentException("A key code takes one key");
                    // Chords are normalized to the main key first, then the modifiers in ordinal
                    // order. Main key K with Shift and Ctrl gives K + Ctrl + Shift, so equal
                    // chords compare equal in Collisions.
                    value = chord.IsNone ? "None" : string.Join(" + ", new[] { chord.Main }.Concat(chord.Modifiers.OrderBy(m => m, StringComparer.Ordinal)));
                    break;
                default:
                    // Any other type is treated as an enum whose allowed values are the
                    // comma-separated Constraints. Empty constraints reject every value.
                    var choices = rule.Constraints.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();
                    if (choices.Length == 0 || !choices.Contains(text.Trim(), StringComparer.Ordinal)) throw new ArgumentException("Unknown enum value");
                    value = text.Trim(); break;
            }
            // A range constraint such as From 0 to 10 applies after typing: 12 fails, and 10
            // passes because both ends are inclusive. A malformed bound throws FormatException,
            // which Preview records as an error.
            if (rule.Constraints.StartsWith("From ", StringComparison.Ordinal))
            {
                var match = Regex.Match(rule.Constraints, "\\AFrom (.+) to (.+)\\z");
                if (!match.Success) throw new ArgumentException("Invalid range constraint");
                var low = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var high = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (number < low || number > high) throw new ArgumentException("Outside accepted range");
            }
            return value;
        }
    }
}
