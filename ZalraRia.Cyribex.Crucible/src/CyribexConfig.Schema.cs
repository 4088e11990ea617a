using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public static partial class CyribexConfig
    {
        /// <summary>
        /// Binds the hidden [Cyribex] SchemaVersion of a configuration file and brings the file up
        /// to <paramref name="version"/> through ConfigMigration. A file not yet on disk starts at
        /// <paramref name="version"/>; a file on disk without the entry counts as schema 0. No
        /// schema step so far changes a setting, so raising the schema backs the file up once and
        /// records the new number. A file written by a newer schema is left unchanged, with a
        /// warning.
        /// </summary>
        /// <param name="note">Optional text added to the entry's description.</param>
        public static void EnsureSchema(ConfigFile config, int version, string note = null)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (version < 0) throw new ArgumentOutOfRangeException(nameof(version));
            // Checked before Bind, because binding a new entry may save the file.
            bool onDisk = File.Exists(config.ConfigFilePath);
            ConfigEntry<int> schema = config.Bind("Cyribex", "SchemaVersion", 0,
                new ConfigDescription("Configuration schema of this file; managed by Cyribex."
                        + (string.IsNullOrWhiteSpace(note) ? "" : " " + note.Trim()), null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            int current = onDisk ? Math.Max(0, schema.Value) : version;
            var steps = new List<MigrationStep>();
            for (int from = current; from < version; from++) steps.Add(new MigrationStep(from, from + 1, () => { }));
            try
            {
                ConfigMigration.Run(current, version, steps,
                    () =>
                    {
                        // The copy is never overwritten; the tick suffix keeps names apart.
                        if (File.Exists(config.ConfigFilePath))
                            File.Copy(config.ConfigFilePath, config.ConfigFilePath + ".schema-" +
                                DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + ".bak", false);
                    },
                    target =>
                    {
                        schema.Value = target;
                        config.Save();
                    });
            }
            catch (NotSupportedException)
            {
                Plugin.Log?.LogWarning("[Cyribex:Crucible] " + Path.GetFileName(config.ConfigFilePath) +
                    " has configuration schema " + current.ToString(CultureInfo.InvariantCulture) +
                    ", newer than this build's " + version.ToString(CultureInfo.InvariantCulture) +
                    "; the file is left unchanged.");
                return;
            }
            // A new file records its schema at once.
            if (schema.Value != version && current == version)
            {
                schema.Value = version;
                config.Save();
            }
        }
    }
}
