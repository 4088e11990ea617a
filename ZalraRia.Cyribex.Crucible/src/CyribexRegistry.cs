/*
 * Gives game plugins static facades over shared services: step-aside notices, conversion and
 * data-file registries, a config-file conversion target, headless detection and input gating.
 * Step-aside calls go to Plugin.Services.StepAside, and a notice set kept in a hidden config entry
 * stops the same notice from being shown twice. Each registry is guarded by a lock and hands back
 * a disposable that removes only its own registration. The config target checks every value before
 * it writes a full replacement file and swaps it in. Input checks combine game UI focus,
 * registered window probes and cached hotkey chords, and all input and UI paths first ask
 * CyribexHeadless what the host surface allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ZalraRia.Cyribex.Crucible;

// Step-aside helpers and service/conversion/file/input facades.
public static class CyribexStepAside
{
   /// <summary>
   /// Stays null until Bind runs. While it is null, shown notices are remembered only in memory for
   /// this process and are not persisted.
   /// </summary>
   static ConfigEntry<string> shown;

   internal static void Bind(ConfigFile config)
   {
      // Browsable false keeps the entry out of the configuration manager UI, and the empty default
      // means no notices have been shown yet.
      shown = config.Bind("StepAside", "NoticesShown", "",
         new ConfigDescription("Step-aside notices already shown; managed by Cyribex.", null,
            new ConfigurationManagerAttributes { Browsable = false }));
      // Loading the saved set lets ShouldYield and ReportModule skip notices shown in earlier
      // sessions, so Bind must run before either of them.
      notices.Load(shown.Value);
   }
   public static void Declare(string productId, string productName, IEnumerable<SourceMod> sources)
   {
      Plugin.Services.StepAside.Declare(productId, productName, sources);
   }
   public static StepAsideDecision Decide(string productId)
   {
      // The keys of every loaded BepInEx plugin are passed so the service can judge which source
      // mods are present.
      return Plugin.Services.StepAside.Decide(productId, BepInEx.Bootstrap.Chainloader.PluginInfos.Keys);
   }
   public static bool ShouldYield(string productId)
   {
      StepAsideDecision decision = Decide(productId);
      // Returns the yield decision whether or not a warning is logged. The warning appears only
      // for a yielding decision that the notice set has not recorded yet.
      if (decision.Yield && notices.ShouldShow(decision))
      {
         // Creates a "Crucible" log source when Plugin.Log has not been assigned yet.
         CyribexLog.For(Plugin.Log ?? BepInEx.Logging.Logger.CreateLogSource("Crucible"), "Crucible").Warning(decision.Notice);
         // Saves the formatted set at once so the notice survives a restart.
         if (shown != null) { shown.Value = notices.Format(); }
      }
      return decision.Yield;
   }
   public static bool ReportModule(string productId, string moduleId, SourceMod source,
      string translationProduct = null, string textKey = null)
   {
      var aside = new ModuleStepAside(productId, moduleId, source, textKey);
      // The module is reported to the service even when its notice is suppressed. The method
      // returns true only when the notice is new and gets shown.
      Plugin.Services.StepAside.ReportModule(aside);
      if (!notices.ShouldShow(aside))
         return false;
      string text = ModuleNotice(aside, translationProduct);
      var log = Plugin.Log ?? BepInEx.Logging.Logger.CreateLogSource("Crucible");
      log.LogInfo("[Cyribex:Crucible] " + text);
      // The notice always goes to the log, and it also appears as a centre HUD message only when
      // the channel is Hud.
      if (CyribexHeadless.Channel == NoticeChannel.Hud)
         MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
      if (shown != null) { shown.Value = notices.Format(); }
      return true;
   }
   public static IReadOnlyList<StepAsideReport> Reports()
   {
      return Plugin.Services.StepAside.Reports(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys,
         id =>
         {
            // Takes a fresh service snapshot for each id looked up.
            string name = Plugin.Services.Snapshot().FirstOrDefault(p => p.Id == id)?.Name;
            // The shared "ZalraRia Cyribex: " prefix is stripped from plugin names for reports.
            // Names without the prefix, and null, pass through unchanged.
            return name != null && name.StartsWith("ZalraRia Cyribex: ", StringComparison.Ordinal)
               ? name.Substring("ZalraRia Cyribex: ".Length)
               : name;
         });
   }
   public static bool WithdrawModule(string productId, string moduleId)
   {
      return Plugin.Services.StepAside.WithdrawModule(productId, moduleId);
   }
   public static string ModuleNotice(ModuleStepAside aside, string translationProduct = null)
   {
      // Translations are used only when translationProduct is non-blank and the registry has it.
      // Otherwise null is passed, and so is the product name when the snapshot has no matching id.
      if (aside == null)
         throw new ArgumentNullException(nameof(aside));
      ProductTranslations translations = null;
      if (!string.IsNullOrWhiteSpace(translationProduct))
         CyribexTranslations.Registry.TryGet(translationProduct, out translations);
      var name = Plugin.Services.Snapshot().FirstOrDefault(p => p.Id == aside.ProductId)?.Name;
      return ModuleStepAsideText.Notice(aside, name, translations, CyribexTranslations.GameLanguage());
   }

   static readonly StepAsideNotices notices = new();
}

/// <summary>
/// Immutable description of one conversion. Id, ProductId and SourceId must be non-blank,
/// SourceName falls back to SourceId, and all three delegates are required.
/// </summary>
public sealed class ConversionRegistration
{
   public string Id { get; }
   public string ProductId { get; }
   public string SourceId { get; }
   public string SourceName { get; }
   public Func<bool> Available { get; }
   public Func<object> Preview { get; }
   public Func<object, IReadOnlyDictionary<string, string>, bool, object> Apply { get; }
   public ConversionRegistration(string id, string productId, string sourceId, string sourceName,
      Func<bool> available, Func<object> preview, Func<object, IReadOnlyDictionary<string, string>, bool, object> apply)
   {
      if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(sourceId))
         throw new ArgumentException("Conversion identities required.");
      Id = id; ProductId = productId; SourceId = sourceId; SourceName = sourceName ?? sourceId;
      Available = available ?? throw new ArgumentNullException(nameof(available));
      Preview = preview ?? throw new ArgumentNullException(nameof(preview));
      Apply = apply ?? throw new ArgumentNullException(nameof(apply));
   }
}

/// <summary>
/// Immutable description of one editable data file. Its identity fields must be non-blank and all
/// three delegates are required.
/// </summary>
public sealed class DataFileRegistration
{
   public string ProductId { get; }
   public string Name { get; }
   public string Path { get; }
   public Func<string> Read { get; }
   public Func<string, System.Collections.Generic.IReadOnlyList<string>> Validate { get; }
   public Func<string, string, bool> Apply { get; }
   public DataFileRegistration(string productId, string name, string path, Func<string> read,
      Func<string, System.Collections.Generic.IReadOnlyList<string>> validate, Func<string, string, bool> apply)
   {
      if (string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(path))
         throw new ArgumentException("Registered file identity required.");
      // The path is stored as a full path, resolved against the current directory, so duplicate
      // checks compare absolute paths.
      ProductId = productId; Name = name; Path = System.IO.Path.GetFullPath(path);
      Read = read ?? throw new ArgumentNullException(nameof(read));
      Validate = validate ?? throw new ArgumentNullException(nameof(validate));
      Apply = apply ?? throw new ArgumentNullException(nameof(apply));
   }
}

public static class CyribexDataFiles
{
   /// <summary>
   /// Guards every read and write of files, including lease disposal.
   /// </summary>
   static readonly object gate = new();
   static readonly System.Collections.Generic.Dictionary<string, DataFileRegistration> files = new(StringComparer.Ordinal);
   /// <summary>
   /// Returns a sorted array copy, by ProductId then Name with ordinal ordering, so callers can
   /// iterate it without holding the lock.
   /// </summary>
   public static System.Collections.Generic.IReadOnlyList<DataFileRegistration> Registered
   { get { lock (gate) return files.Values.OrderBy(f => f.ProductId, StringComparer.Ordinal).ThenBy(f => f.Name, StringComparer.Ordinal).ToArray(); } }

   public static IDisposable Register(DataFileRegistration file)
   {
      if (file == null)
         throw new ArgumentNullException(nameof(file));
      // Key is product and name joined by a newline; product "A" with name "log" gives "A\nlog".
      string id = file.ProductId + "\n" + file.Name;
      lock (gate)
      {
         // Rejects a repeated product and name pair, and also any file whose path
         // PortablePaths.Same matches against an existing registration under another name.
         if (files.ContainsKey(id) || files.Values.Any(f => PortablePaths.Same(f.Path, file.Path)))
            throw new InvalidOperationException("Data file already registered.");
         files.Add(id, file);
      }
      return new Lease(id, file);
   }

   /// <summary>
   /// Disposable handle for one data-file registration.
   /// </summary>
   sealed class Lease : IDisposable
   {
      readonly string id; DataFileRegistration file;
      internal Lease(string id, DataFileRegistration file) { this.id = id; this.file = file; }
      public void Dispose()
      {
         lock (gate)
         {
            // Removes the entry only while it is still this exact instance, so a stale lease
            // cannot drop a later registration under the same key. Clearing file makes any later
            // Dispose do nothing.
            if (file != null && files.TryGetValue(id, out DataFileRegistration f) && ReferenceEquals(f, file)) files.Remove(id);
            file = null;
         }
      }
   }
}

public static class CyribexConversion
{
   static readonly object registryGate = new();
   /// <summary>
   /// Keyed by registration Id with ordinal comparison and guarded by registryGate.
   /// </summary>
   static readonly Dictionary<string, ConversionRegistration> registrations = new(StringComparer.Ordinal);

   /// <summary>
   /// Wraps a live BepInEx ConfigFile as a conversion target that validates and applies
   /// "Section.Key" values.
   /// </summary>
   sealed class ConfigFileTarget : IValidatedConversionTarget
   {
      readonly ConfigFile config;
      internal ConfigFileTarget(ConfigFile config)
      { this.config = config ?? throw new ArgumentNullException(nameof(config)); }
      /// <summary>
      /// A missing or non-int Cyribex.SchemaVersion entry reports version 0.
      /// </summary>
      public int SchemaVersion => config.TryGetEntry("Cyribex", "SchemaVersion", out ConfigEntry<int> entry) ? entry.Value : 0;
      public void Backup()
      {
         // Writes no backup when the config file does not exist. The name carries UTC ticks, and
         // overwrite is false, so an existing file with that name makes the copy throw.
         if (File.Exists(config.ConfigFilePath))
            File.Copy(config.ConfigFilePath, config.ConfigFilePath + ".import-" +
               DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".bak", false);
      }
      // Resolve and convert every value before publishing any change.
      // BepInEx does not expose a transaction API; the updated file is
      // prepared completely, synced to disk, and then exchanged into place.
      System.Collections.Generic.List<(ConfigEntryBase Entry, object Value, object Original)> Plan(
         IReadOnlyDictionary<string, object> values)
      {
         var changes = new System.Collections.Generic.List<(ConfigEntryBase, object, object)>();
         foreach (var pair in values)
         {
            // Keys are matched ordinally as "Section.Key". Take(2) is enough to tell none, one or
            // many apart. Section "A.B" with key "C" and section "A" with key "B.C" both read
            // "A.B.C", which is reported as ambiguous.
            ConfigDefinition[] matches = config.Keys.Where(key => string.Equals(
               key.Section + "." + key.Key, pair.Key, StringComparison.Ordinal)).Take(2).ToArray();
            if (matches.Length == 0)
               throw new ArgumentException("Unknown target setting: " + pair.Key);
            if (matches.Length != 1)
               throw new ArgumentException("Ambiguous target setting: " + pair.Key);
            // For example, an int 5 aimed at a float entry is formatted as "5" and parsed to 5f. A
            // value that already has the entry's type is kept as is.
            ConfigEntryBase entry = config[matches[0]];
            // The caller intentionally supplies backend-neutral scalar or
            // enumeration values. TomlTypeConverter is BepInEx's supported
            // bridge from those values to the entry's CLR type.
            object converted = entry.SettingType.IsInstanceOfType(pair.Value)
               ? pair.Value
               : TomlTypeConverter.ConvertToValue(Convert.ToString(
                  pair.Value, CultureInfo.InvariantCulture), entry.SettingType);
            // Keeps the current value so WriteAtomic can roll the entry back on failure.
            changes.Add((entry, converted, entry.BoxedValue));
         }
         return changes;
      }
      /// <summary>
      /// Runs the full plan and throws on unknown, ambiguous or unconvertible keys without changing
      /// any entry.
      /// </summary>
      public void Validate(IReadOnlyDictionary<string, object> values) => Plan(values);
      public void WriteAtomic(IReadOnlyDictionary<string, object> values)
      {
         // Planning first means every conversion error surfaces before any entry is changed.
         var changes = Plan(values);
         string active = Path.GetFullPath(config.ConfigFilePath);
         // The GUID gives a unique temporary name next to the active file.
         string temporary = active + ".import-" + Guid.NewGuid().ToString("N") + ".tmp";
         bool saveOnSet = config.SaveOnConfigSet;
         bool cleanup = false;
         // Stops each BoxedValue assignment from saving the live file straight away. The finally
         // block restores the caller's setting.
         config.SaveOnConfigSet = false;
         try
         {
            // CreateNew fails if the name already exists. Cleanup is set only after this call
            // creates the file, so finally never deletes a file it did not make.
            using (new FileStream(temporary, FileMode.CreateNew,
               FileAccess.Write, FileShare.None)) { cleanup = true; }
            // Commit the converted logical settings and BepInEx metadata to
            // the fully written temporary file, then atomically publish it.
            foreach (var change in changes)
               change.Entry.BoxedValue = change.Value;
            // Reads BepInEx's private owner metadata so the temporary ConfigFile has the same
            // owner, and fails with NotSupportedException if the field is absent.
            var ownerField = typeof(ConfigFile).GetField("_ownerMetadata",
               System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
               ?? throw new NotSupportedException("BepInEx config owner metadata is unavailable.");
            // Passing false to the constructor skips saving on creation, and SaveOnConfigSet stays
            // off while entries are copied.
            var temp = new ConfigFile(temporary, false,
               (BepInEx.BepInPlugin)ownerField.GetValue(config)) { SaveOnConfigSet = false };
            // Single selects Bind(ConfigDefinition, T, ConfigDescription) and throws if no public
            // overload, or more than one, matches.
            var bind = typeof(ConfigFile).GetMethods(System.Reflection.BindingFlags.Instance |
               System.Reflection.BindingFlags.Public).Single(method => method.Name == "Bind" &&
               method.IsGenericMethodDefinition && method.GetParameters().Length == 3 &&
               method.GetParameters()[0].ParameterType == typeof(ConfigDefinition));
            // The public generic Bind methods preserve each entry type.
            // Definitions are rebound before metadata and selections are
            // copied to the temporary file.
            foreach (var definition in config.Keys)
            {
               ConfigEntryBase source = config[definition];
               ConfigEntryBase copy;
               try
               {
                  // Binds each definition with its own setting type, default and description, and
                  // unwraps any exception thrown inside Bind so callers see the original error and
                  // stack.
                  copy = (ConfigEntryBase)bind.MakeGenericMethod(source.SettingType)
                     .Invoke(temp, new object[] { definition, source.DefaultValue, source.Description });
               }
               catch (System.Reflection.TargetInvocationException exception)
                  when (exception.InnerException != null)
               { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                  exception.InnerException).Throw(); throw; }
               // The source value already holds the planned changes, which were applied to the
               // live entries above.
               copy.BoxedValue = source.BoxedValue;
            }
            // Orphaned entries are file values that nothing has bound. Copying them keeps those
            // settings in the rewritten file.
            var destinationOrphans = Orphans(temp)
               ?? throw new NotSupportedException("BepInEx orphaned settings are unavailable.");
            var sourceOrphans = Orphans(config)
               ?? throw new NotSupportedException("BepInEx orphaned settings are unavailable.");
            foreach (var item in sourceOrphans) destinationOrphans.Add(item.Key, item.Value);
            temp.Save();
            // Reopens the saved file and flushes it to disk before the exchange, so the published
            // file is fully written.
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Write, FileShare.None))
               stream.Flush(true);
            // Replaces the active file when it exists and moves the temporary file into place
            // otherwise. Either way the temporary file is gone, so cleanup is cleared.
            if (File.Exists(active)) File.Replace(temporary, active, null);
            else File.Move(temporary, active);
            cleanup = false;
         }
         catch
         {
            // Restores the live entries to their planned originals on any failure, then rethrows
            // the same exception.
            foreach (var change in changes)
               change.Entry.BoxedValue = change.Original;
            throw;
         }
         finally
         {
            config.SaveOnConfigSet = saveOnSet;
            // Deletes the temporary file only when this call created it and the file was not
            // published.
            if (cleanup && File.Exists(temporary)) File.Delete(temporary);
         }
      }
   }

   /// <summary>Lossless source read. Oversized source profiles fail explicitly;
   /// never silently defaulted.</summary>
   const long MaxSourceBytes = 1 << 20;
   /// <summary>
   /// Returns an empty list for a missing file. Anything larger than 1,048,576 bytes (1 &lt;&lt;
   /// 20) throws, so a file of exactly that size is still read.
   /// </summary>
   public static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>>
      ReadSourceConfig(string path, string prefix)
   {
      var f = new System.IO.FileInfo(path);
      if (!f.Exists) return Array.Empty<System.Collections.Generic.KeyValuePair<string, string>>();
      if (f.Length > MaxSourceBytes) throw new InvalidDataException("Source config exceeds 1 MiB.");
      return CfgText.Read(File.ReadAllText(f.FullName), prefix);
   }
   public static ConfigConverter LoadMapping(string path)
   {
      var f = new System.IO.FileInfo(path);
      // There is no existence check here, so FileInfo.Length throws FileNotFoundException for a
      // missing mapping file.
      if (f.Length > MaxSourceBytes) throw new InvalidDataException("Mapping exceeds 1 MiB.");
      return new ConfigConverter(ConversionMapping.Parse(File.ReadAllText(f.FullName)));
   }
   public static IConversionTarget Target(ConfigFile config)
      => new ConfigFileTarget(config);
   public static T CarryRenamed<T>(ConfigFile config, RenamedKey rename, T fallback)
   {
      // Returns the fallback when the orphan dictionary cannot be reached, when rename is null,
      // when the plan carries nothing, or when conversion fails.
      var orphans = Orphans(config);
      if (orphans == null || rename == null)
         return fallback;
      var values = orphans.ToDictionary(
         o => o.Key.Section + "." + o.Key.Key, o => o.Value, StringComparer.Ordinal);
      // Bound and orphaned keys are passed together as "Section.Key" strings so the plan can see
      // every name already in the file.
      var existing = config.Keys
         .Select(k => k.Section + "." + k.Key)
         .Concat(orphans.Keys.Select(k => k.Section + "." + k.Key));
      RenamePlan plan = RenamedKeys.Plan(values, existing, new[] { rename });
      if (plan.Carry.Count == 0)
         return fallback;
      try
      {
         // Orphaned values keep their TOML spelling.
         T value = BepInEx.Configuration.TomlTypeConverter.ConvertToValue<T>(plan.Carry[0].Value);
         // The old orphan is dropped only after the value converts, so on failure it stays in the
         // config's orphan dictionary.
         orphans.Remove(new ConfigDefinition(rename.Section, rename.OldKey));
         return value;
      }
      catch (Exception)
      {
         return fallback;
      }
   }
   static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
   {
      if (config == null)
         return null;
      // Returns null for a null config, or when the property is missing or not of this dictionary
      // type. Otherwise it returns the config's own dictionary, so changes made through it reach
      // the config.
      return typeof(ConfigFile).GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)?.GetValue(config) as Dictionary<ConfigDefinition, string>;
   }
   public static System.Collections.Generic.IReadOnlyList<ConversionRegistration> Registered
   {
      get
      {
         // Returns an array copy sorted by Id, taken under the lock.
         lock (registryGate)
            return registrations.Values.OrderBy(p => p.Id, StringComparer.Ordinal).ToArray();
      }
   }
   public static IDisposable Register(ConversionRegistration item)
   {
      if (item == null)
         throw new ArgumentNullException(nameof(item));
      lock (registryGate)
      {
         // A repeated Id throws. The returned disposer removes the entry only while it is still
         // this same instance.
         if (registrations.ContainsKey(item.Id))
            throw new InvalidOperationException("Conversion already registered: " + item.Id);
         registrations.Add(item.Id, item);
      }
      return new Registration(() =>
      {
         lock (registryGate)
         {
            if (registrations.TryGetValue(item.Id, out ConversionRegistration current) && ReferenceEquals(current, item))
               registrations.Remove(item.Id);
         }
      });
   }

   sealed class Registration : IDisposable
   {
      Action remove;
      internal Registration(Action remove) { this.remove = remove; }
      /// <summary>
      /// Interlocked.Exchange clears the action first, so the removal runs at most once even when
      /// Dispose is called more than once or concurrently.
      /// </summary>
      public void Dispose() => System.Threading.Interlocked.Exchange(ref remove, null)?.Invoke();
   }
}

// Host surface and UI availability.
public static class CyribexHeadless
{
   static HostSurface? surface;
   /// <summary>
   /// Detection runs on first read and is then cached. It is given whether the graphics device is
   /// Null and whether Unity runs in batch mode.
   /// </summary>
   public static HostSurface Surface => surface ??= HeadlessGuard.Detect(
      SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null,
      Application.isBatchMode);
   public static bool IsHeadless => Surface == HostSurface.Headless;
   public static bool AllowsUi => HeadlessGuard.AllowsUi(Surface);
   public static bool AllowsInput => HeadlessGuard.AllowsInput(Surface);
   public static NoticeChannel Channel
      => HeadlessGuard.Channel(Surface, AllowsUi && MessageHud.instance);
}

// Host-owned focus and hotkey model.
public static class CyribexInput
{
   /// <summary>
   /// Probes for windows that take typed text, kept apart from probes for mod windows so InputFacts
   /// can report them separately.
   /// </summary>
   static readonly List<Func<bool>> typingWindows = new();
   static readonly List<Func<bool>> modWindows = new();
   /// <summary>
   /// Caches parsed chords per config entry, and watched makes sure each entry gets only one change
   /// handler.
   /// </summary>
   static readonly Dictionary<ConfigEntry<KeyboardShortcut>, HotkeyChord> chords = new();
   static readonly HashSet<ConfigEntry<KeyboardShortcut>> watched = new();
   static readonly Dictionary<string, KeyCode> keyCodes = new(StringComparer.Ordinal);
   // Parsed key names are cached.
   static bool TryKey(string name, out KeyCode code)
   {
      // Parsing is case-sensitive. Only successes are cached, so an unknown name is parsed again
      // on every call.
      if (keyCodes.TryGetValue(name, out code))
         return true;
      if (!Enum.TryParse(name, false, out code)) return false;
      keyCodes[name] = code;
      return true;
   }
   // Keys the game reads through ZInput are held-checked there as well;
   // every other key uses the plain Input.GetKey.
   static readonly Func<string, bool> down = key => TryKey(key, out KeyCode code) && Input.GetKeyDown(code);
   static readonly Func<string, bool> held = key => TryKey(key, out KeyCode code) &&
      (HotkeyRules.ReadsThroughGame(key) ? HotkeyRules.KeyHeld(
         key, ZInput.GetKey(code, false), Input.GetKey(code)) : Input.GetKey(code));
   static bool InputFieldSelected()
   {
      EventSystem eventSystem = EventSystem.current;
      GameObject selected = eventSystem != null
         ? eventSystem.currentSelectedGameObject : null;
      // TMP_InputField is looked up by component name, so no compile-time reference to TextMeshPro
      // is needed.
      return selected != null && (selected.GetComponent<UnityEngine.UI.InputField>() != null ||
         selected.GetComponent("TMP_InputField") != null);
   }
   static bool AnyOpen(List<Func<bool>> windows)
   {
      // The first probe that returns true ends the scan. A probe that throws counts as closed, so
      // one faulty window cannot break input checks.
      foreach (Func<bool> window in windows)
      {
         try
         {
            if (window())
               return true;
         }
         catch (Exception)
         {
         }
      }
      return false;
   }

   public static void AddTypingWindow(Func<bool> isOpen) { if (isOpen != null) typingWindows.Add(isOpen); }
   public static void AddModWindow(Func<bool> isOpen) { if (isOpen != null) modWindows.Add(isOpen); }
   /// <summary>
   /// Removes the probe from both lists, since callers do not say which list it was added to.
   /// </summary>
   public static void RemoveWindow(Func<bool> isOpen) { typingWindows.Remove(isOpen); modWindows.Remove(isOpen); }
   /// <summary>
   /// Builds a new snapshot of game UI focus and visibility on every call.
   /// </summary>
   public static InputFacts Facts() => new()
   {
      ChatFocused = Chat.instance != null && Chat.instance.HasFocus(),
      ConsoleVisible = Console.IsVisible(), TextInputVisible = TextInput.IsVisible(),
      InputFieldSelected = InputFieldSelected(),
      TypingWindowOpen = AnyOpen(typingWindows), ModWindowOpen = AnyOpen(modWindows),
      MenuVisible = Menu.IsVisible(), InventoryVisible = InventoryGui.IsVisible(),
      OtherGameUiVisible = StoreGui.IsVisible() || Minimap.IsOpen() || Hud.IsPieceSelectionVisible()
   };
   public static bool Typing => Facts().Typing;
   /// <summary>
   /// The host-surface check runs first, so on a surface that blocks input no game UI state is
   /// queried.
   /// </summary>
   public static bool Allows(InputContext context) => CyribexHeadless.AllowsInput && InputGate.Allows(Facts(), context);
   public static HotkeyChord Chord(KeyboardShortcut shortcut)
      => HotkeyChord.TryParse(shortcut.Serialize(), out HotkeyChord chord) ? chord : HotkeyChord.None;
   public static HotkeyChord Chord(ConfigEntry<KeyboardShortcut> entry)
   {
      if (chords.TryGetValue(entry, out HotkeyChord parsed))
         return parsed;
      if (watched.Add(entry))
         entry.SettingChanged += (_, _) => chords.Remove(entry);
      parsed = Chord(entry.Value);
      chords[entry] = parsed;
      return parsed;
   }
   public static bool Pressed(ConfigEntry<KeyboardShortcut> entry, InputContext context = InputContext.Gameplay)
   {
      // A null entry, a surface that blocks input, or an empty chord returns false before any UI
      // state is read.
      if (entry == null || !CyribexHeadless.AllowsInput)
         return false;
      HotkeyChord chord = Chord(entry);
      if (chord.IsNone)
         return false;
      // One Facts snapshot serves both the context gate and the typing flag, so they agree.
      InputFacts facts = Facts();
      return InputGate.Allows(facts, context) && HotkeyRules.Pressed(chord, facts.Typing, down, held);
   }
   public static bool Pressed(KeyboardShortcut shortcut, InputContext context = InputContext.Gameplay)
   {
      if (!CyribexHeadless.AllowsInput)
         return false;
      HotkeyChord chord = Chord(shortcut);
      if (chord.IsNone)
         return false;
      InputFacts facts = Facts();
      return InputGate.Allows(facts, context) && HotkeyRules.Pressed(chord, facts.Typing, down, held);
   }
   public static bool Held(ConfigEntry<KeyboardShortcut> entry, InputContext context = InputContext.Gameplay)
   {
      if (entry == null || !CyribexHeadless.AllowsInput)
         return false;
      HotkeyChord chord = Chord(entry);
      if (chord.IsNone)
         return false;
      InputFacts facts = Facts();
      // Uses the held reader alone, so it is true for as long as the chord stays down, not just on
      // the first frame.
      return InputGate.Allows(facts, context) && HotkeyRules.Held(chord, facts.Typing, held);
   }
   /// <summary>
   /// Uses the cached chord, so the label follows setting changes.
   /// </summary>
   public static string Label(ConfigEntry<KeyboardShortcut> entry) => KeyLabels.Short(Chord(entry));
   /// <summary>
   /// Goes through held, so the ZInput path applies whenever HotkeyRules routes shift keys through
   /// the game.
   /// </summary>
   public static bool ShiftHeld => CyribexHeadless.AllowsInput &&
      (held(nameof(KeyCode.LeftShift)) || held(nameof(KeyCode.RightShift)));
   public static bool CtrlHeld => CyribexHeadless.AllowsInput &&
      (held(nameof(KeyCode.LeftControl)) || held(nameof(KeyCode.RightControl)));
   // Gamepad. ZInput owns the device; keyboard chords are untouched by every
   // method here.
   public static bool GamepadActive => CyribexHeadless.AllowsInput && ZInput.IsGamepadActive();
   public static bool PadDown(PadButton button)
   { return CyribexHeadless.AllowsInput && ZInput.GetButtonDown(GamepadMap.ZInputName(button)); }
   public static bool PadHeld(PadButton button)
   { return CyribexHeadless.AllowsInput && ZInput.GetButton(GamepadMap.ZInputName(button)); }
   // Clears this button's state in ZInput so later readers do not see it.
   public static void PadConsume(PadButton button)
   { ZInput.ResetButtonStatus(GamepadMap.ZInputName(button)); }
}
