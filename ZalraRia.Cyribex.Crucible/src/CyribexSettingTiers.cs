using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Reads each plugin's embedded <c>tiers.json</c> declaration when Crucible
    /// binds CyriBex configuration and installs the result for the whole
    /// process. Mods cross-reference each other's settings statically; the
    /// embedded resource, not a file order, carries the contract.
    /// </summary>
    internal static class CyribexSettingTiers
    {
        private static IDisposable lease;

        internal static void Install(ProductRegistry services, ManualLogSource log)
        {
            // Reinstalling drops the previous lease first, so only one reader is ever installed.
            lease?.Dispose();
            lease = SettingTiers.Install(
                (string guid, out string json) => Read(services, guid, out json),
                message => log.LogWarning(message));
        }

        internal static void Uninstall()
        {
            lease?.Dispose();
            lease = null;
        }

        private static bool Read(ProductRegistry services, string guid, out string json)
        {
            json = null;
            // Plugins outside the suite with no registered metadata count as done with no tiers,
            // so they are not retried.
            if (!guid.StartsWith("com.cyribex.", StringComparison.Ordinal) &&
                !services.TryGetMetadata(guid, out _))
            {
                return true;
            }
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) ||
                info?.Instance == null)
            {
                // Published (or manifested) but its Awake has not run yet: a
                // mod may read a sibling's declared thresholds there, so the
                // read must wait for the plugin instance.
                return false;
            }
            // The resource name comes from the plugin's own assembly name, so each plugin carries
            // its own declaration.
            Assembly assembly = info.Instance.GetType().Assembly;
            string resource = SettingTierTable.ResourceName(assembly.GetName().Name);
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return true; // no declaration: no tiers, and never retried
                }
                using (var reader = new StreamReader(stream))
                {
                    json = reader.ReadToEnd();
                }
            }
            return true;
        }
    }
}
