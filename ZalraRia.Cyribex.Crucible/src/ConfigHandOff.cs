/*
 * Captures a small set of typed configuration values, checks them against the live session, the
 * entry ownership metadata and each entry's constraints, and then publishes them together. Capture
 * builds one row per value, recording the entry's current value and the proposed value as TOML
 * strings. It also stamps the preview with the session generation, the session role and the
 * creating thread. Apply checks everything again, writes the values inside
 * CyribexConfig.AmendBatch with per-set saving switched off, and restores the earlier values in
 * reverse order if the write fails before persistence. A thread-static flag blocks a Capture or
 * Apply from starting while another Apply runs on the same thread. ConfigValueReadback separately
 * scans a config file for one section and key and feeds each matching value back into the entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Why a previewed preset could not safely publish its values.</summary>
public enum ConfigPresetFailure
{
    /// <summary>
    /// Thrown for a malformed request, an unknown key, changed ownership metadata, or a value that
    /// fails the type, range or round-trip checks.
    /// </summary>
    Invalid,
    /// <summary>
    /// Thrown when the entry's decision forbids an own write or carries a server overlay, or when
    /// AmendBatch reports that the batch was not applied.
    /// </summary>
    Locked,
    /// <summary>
    /// Thrown when the preview was already applied, is used from another thread or session, or when
    /// its entry or live value has changed.
    /// </summary>
    Stale,
    Refused,
    /// <summary>
    /// Thrown when a ServerAuthoritative preset is checked on a session that is not a ready
    /// authority.
    /// </summary>
    HostOnly,
    CrossTraffic,
}
/// <summary>A bounded native-state boundary failure with no raw value context.</summary>
public sealed class ConfigPresetException : InvalidOperationException
{
    public ConfigPresetFailure Failure { get; }

    internal ConfigPresetException(ConfigPresetFailure failure, string detail)
        : base(detail) => Failure = failure;
}

/// <summary>One validated bounded value. No descriptions, paths, contexts, identifiers, or raw strings are exposed.</summary>
public sealed class ConfigPresetRow
{
    public ConfigEntryBase Entry { get; }
    public string Before { get; }
    public string After { get; }
    internal object Value { get; }
    internal object Previous { get; }

    internal ConfigPresetRow(ConfigEntryBase entry, object value)
    {
        Entry = entry; Value = value;
        // Previous is read when the row is built, so it is both the value a failed Apply restores
        // and the source of Before.
        Previous = entry.BoxedValue;
        // Validate(true) compares the live serialized value with Before, and Validate(false)
        // compares it with After once the write is done.
        Before = TomlTypeConverter.ConvertToString(Previous, entry.SettingType);
        After = TomlTypeConverter.ConvertToString(value, entry.SettingType);
    }
}

/// <summary>Final state after validation and native publication, including post-commit notification failure.</summary>
public sealed class ConfigPresetResult
{
    /// <summary>
    /// Saved becomes true once persistence is reached, even if it then throws a
    /// PresetPublicationException; Synchronized is false whenever an error was caught after saving,
    /// and that error is kept in CompletionError.
    /// </summary>
    public bool Saved { get; }
    public bool Verified { get; }
    public bool Synchronized { get; }
    public Exception CompletionError { get; }

    internal ConfigPresetResult(bool saved, bool verified, bool synchronized, Exception error = null)
    { Saved = saved; Verified = verified; Synchronized = synchronized; CompletionError = error; }
}

/// <summary>One immutable, same-session request for several exact owned typed values and one scope.</summary>
public sealed class ConfigPresetPreview
{
    /// <summary>
    /// This flag is per thread and is set only while Apply runs, so a nested Capture or Apply on
    /// that thread is refused as Invalid.
    /// </summary>
    [ThreadStatic] private static bool applying;
    private readonly ConfigFile file;
    private readonly ConfigPresetRow[] rows;
    /// <summary>
    /// Validate compares these with the live session, so a preview kept across a session change is
    /// reported as Stale.
    /// </summary>
    private readonly long generation; private readonly SessionRole role;
    private readonly int thread;
    /// <summary>
    /// Set in Apply's finally block whether the apply succeeded or not, so every later Validate on
    /// this preview throws Stale.
    /// </summary>
    private bool consumed;

    public string ProductId { get; }
    public ConfigScope Scope { get; }
    public IReadOnlyList<ConfigPresetRow> Rows { get; }

    private ConfigPresetPreview(string product, ConfigScope scope, ConfigFile file, ConfigPresetRow[] rows)
    {
        ProductId = product; Scope = scope; this.file = file; this.rows = rows;
        // Rows wraps the same array that Apply iterates, so callers can read the rows but cannot
        // change them.
        Rows = Array.AsReadOnly(rows);
        generation = Plugin.Session.Generation; role = Plugin.Session.Role;
        thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    }

    public static ConfigPresetPreview Capture(string productId, ConfigScope scope, ConfigFile file,
        IReadOnlyDictionary<ConfigDefinition, object> values)
    {
        // Only Local or ServerAuthoritative scope is accepted, with 1 to 32 values; an empty or
        // larger set is Invalid.
        if (applying || !Plugin.IsReady || file == null || string.IsNullOrWhiteSpace(productId) || values == null ||
            values.Count == 0 || values.Count > 32 || (scope != ConfigScope.Local && scope != ConfigScope.ServerAuthoritative))
            throw Fault(ConfigPresetFailure.Invalid, "A preset needs one active owner, one scope and 1–32 exact values.");
        var validated = new List<ConfigPresetRow>();
        // Each key must already exist in the file and each value must pass ValidateValue; the
        // first failure throws before any preview exists.
        foreach (var kvp in values)
        {
            if (kvp.Key == null || !file.ContainsKey(kvp.Key)) throw Fault(ConfigPresetFailure.Invalid, "Unknown preset key.");
            var currentEntry = file[kvp.Key]; ValidateValue(currentEntry, kvp.Value);
            validated.Add(new ConfigPresetRow(currentEntry, kvp.Value));
        }
        var preview = new ConfigPresetPreview(productId, scope, file, validated.ToArray());
        // This repeats the session, authority, metadata and lock checks at capture time, so a
        // preset that could never apply is refused up front.
        preview.Validate(true);
        return preview;
    }

    private static ConfigPresetException Fault(ConfigPresetFailure failure, string detail) => new(failure, detail);

    private static void ValidateValue(ConfigEntryBase entry, object value)
    {
        var type = entry.SettingType;
        // The entry must be exactly ConfigEntry of its setting type, and the value must have
        // exactly that type, so an int is refused for a float setting. Only enum, bool, int,
        // float, double and string are allowed, an enum value must be a defined member, NaN and
        // infinities are refused, and AcceptableValues is checked only when the entry has one.
        if (entry.GetType() != typeof(ConfigEntry<>).MakeGenericType(type) || value == null || value.GetType() != type ||
            !(type.IsEnum || type == typeof(bool) || type == typeof(int) || type == typeof(float) ||
              type == typeof(double) || type == typeof(string)) ||
            type.IsEnum && !Enum.IsDefined(type, value) ||
            value is float single && (float.IsNaN(single) || float.IsInfinity(single)) ||
            value is double doubleValue && (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue)) ||
            entry.Description.AcceptableValues?.IsValid(value) == false)
            throw Fault(ConfigPresetFailure.Invalid, "Preset value has the wrong type or violates the current constraint.");
        // The value is serialized and parsed back, and it is refused if the result is not Equal,
        // so a saved file never reloads to a different value.
        var roundTripped = TomlTypeConverter.ConvertToValue(TomlTypeConverter.ConvertToString(value, type), type);
        if (!Equals(value, roundTripped))
            throw Fault(ConfigPresetFailure.Invalid, "Preset value does not round-trip through the configuration serializer.");
    }

    private void Validate(bool original)
    {
        // Passing original=true checks the live values against Before, before the write; passing
        // false checks them against After, to confirm every assignment held.
        if (consumed || System.Threading.Thread.CurrentThread.ManagedThreadId != thread || !Plugin.IsReady ||
            Plugin.Session.Generation != generation || Plugin.Session.Role != role)
            throw Fault(ConfigPresetFailure.Stale, "Preset preview no longer belongs to this session.");
        if (Scope == ConfigScope.ServerAuthoritative && (!Plugin.Session.IsAuthority || !Plugin.Session.AuthorityReady))
            throw Fault(ConfigPresetFailure.HostOnly, "Host presets must execute on their authoritative host.");
        foreach (var row in rows)
        {
            var entry = row.Entry;
            // The entry must still be the instance the file holds under its definition, so an
            // entry that was rebound or moved to another file makes the preview Stale.
            if (!ReferenceEquals(entry.ConfigFile, file) || !file.ContainsKey(entry.Definition) ||
                !ReferenceEquals(file[entry.Definition], entry))
                throw Fault(ConfigPresetFailure.Stale, "A previewed entry was replaced.");
            ConfigEntryMetadata metadata;
            if (!CyribexConfig.TryGetMetadata(entry, out metadata) || metadata.ProductId != ProductId ||
                metadata.Scope != Scope || metadata.Visibility != ConfigVisibility.Shown)
                throw Fault(ConfigPresetFailure.Invalid, "Preset entry owner, visibility or scope changed.");
            var decision = metadata.Decision;
            // Only entries whose decision allows the write, needs no server amendment and is
            // sourced from their own value may be written.
            if (!decision.Allowed || decision.RequiresServerAmendment || decision.Source != ConfigValueSource.Own)
                throw Fault(ConfigPresetFailure.Locked, "Preset entry is locked or carries a server overlay.");
            ValidateValue(entry, row.Value);
            if (TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType) != (original ? row.Before : row.After))
                throw Fault(ConfigPresetFailure.Stale, "A previewed value changed.");
        }
    }

    /// <summary>Publish all typed values in one guarded native configuration save.</summary>
    public ConfigPresetResult Apply()
    {
        if (applying) throw Fault(ConfigPresetFailure.Invalid, "A preset operation is already applying.");
        // This check sits outside the try block, so if it fails the flags stay untouched and the
        // preview is not consumed.
        Validate(true);
        bool saved = false, verified = false;
        // The current autosave setting is captured here so that both the inner and outer finally
        // blocks can restore it.
        bool autoSave = file.SaveOnConfigSet;
        applying = true;
        try
        {
            // AmendBatch receives the entries and a body; the body checks the state again, because
            // conditions may change before the batch runs it.
            var batch = CyribexConfig.AmendBatch(ProductId, rows.Select(row => row.Entry).ToArray(), () =>
            {
                Validate(true);
                // With autosave off, setting each BoxedValue does not save the file on its own, so
                // the rows reach disk through a single PersistPresetEntries call.
                file.SaveOnConfigSet = false;
                try
                {
                    foreach (var row in rows) row.Entry.BoxedValue = row.Value;
                    Validate(false);
                    CyribexConfig.PersistPresetEntries(rows.Select(row => row.Entry).ToArray());
                    saved = true; verified = true;
                }
                catch (PresetPublicationException)
                {
                    // A publication failure keeps the new in-memory values without rolling back,
                    // and the outer filtered catch turns it into a result with Synchronized false.
                    saved = true; throw;
                }
                catch (Exception exception)
                {
                    // Any other failure restores each row's Previous in reverse order and gathers
                    // any restore errors. If even one restore fails, an AggregateException is
                    // thrown; otherwise the original exception is rethrown, and because saved is
                    // still false it reaches the caller.
                    var errors = new List<Exception> { exception };
                    for (int i = rows.Length - 1; i >= 0; i--)
                    {
                        try { rows[i].Entry.BoxedValue = rows[i].Previous; }
                        catch (Exception restoreException) { errors.Add(restoreException); }
                    }
                    if (errors.Count > 1)
                        throw new AggregateException("Preset failed and one or more RAM values could not be restored.", errors);
                    throw;
                }
                finally { file.SaveOnConfigSet = autoSave; }
            });
            // If saved is already true, this Locked fault is caught by the filtered catch and
            // returned as the CompletionError.
            if (!batch.Applied) throw Fault(ConfigPresetFailure.Locked, "Preset batch was refused before its write.");
            return new ConfigPresetResult(saved, verified, true);
        }
        catch (Exception exception) when (saved) { return new ConfigPresetResult(true, verified, false, exception); }
        finally
        {
            applying = false; consumed = true; file.SaveOnConfigSet = autoSave;
        }
    }
}

/// <summary>Stream a current on-disk [Section]/key value without rejecting unrelated catalogue data.</summary>
internal static class ConfigValueReadback
{
    /// <summary>
    /// A section or key name that contains any of these characters makes the whole read fail.
    /// </summary>
    private static readonly char[] invalidNameChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

    internal static bool TryReload(ConfigEntryBase entry, string path)
    {
        var occurrences = new List<string>();
        string section = "";
        // The file is read as UTF-8 with byte-order-mark detection. Lines starting with # are
        // skipped, a bracketed line sets the current section, and lines without '=' are ignored.
        using (var reader = new StreamReader(path, Encoding.UTF8, true))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("#")) continue;
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) { section = trimmed.Substring(1, trimmed.Length - 2); continue; }
                int assignment = trimmed.IndexOf('=');
                if (assignment < 0) continue;
                var name = trimmed.Substring(0, assignment).Trim();
                // Any assignment line whose current section or key name is invalid returns false,
                // even when it is not the requested key.
                if (!ValidName(section) || !ValidName(name)) return false;
                // Every matching assignment is collected, so in a [General] section the lines
                // Speed = 5 and a later Speed = 7 yield the list 5, 7.
                if (section == entry.Definition.Section && name == entry.Definition.Key) occurrences.Add(trimmed.Substring(assignment + 1).Trim());
            }
        }
        if (occurrences.Count == 0) return false;
        // The values are passed to SetSerializedValue in file order, so a later duplicate is set
        // after an earlier one.
        foreach (var occurrence in occurrences) entry.SetSerializedValue(occurrence);
        return true;
    }

    /// <summary>
    /// A name fails if trimming would change it, so " Key" is rejected, or if it contains any of
    /// the listed characters.
    /// </summary>
    private static bool ValidName(string name) => name == name.Trim() && name.IndexOfAny(invalidNameChars) < 0;
}
