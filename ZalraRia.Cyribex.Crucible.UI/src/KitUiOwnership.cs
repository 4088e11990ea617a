using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Resolves the outward report of which implementation owns a UI subtree.
    /// The verdict comes from `KitThemeRules`; this unit supplies only
    /// Valheim's chain extraction over `Transform.parent`, and caches its
    /// own MonoBehaviour ownership lookup.
    /// </summary>
    public static class KitUiOwnership
    {
        private const int Neutral = 0;
        private const int Valheim = 1;
        private const int Cyribex = 2;
        private const int Foreign = 3;

        private static readonly Dictionary<Assembly, int> kinds =
            new Dictionary<Assembly, int>();
        private static readonly List<MonoBehaviour> buffer = new List<MonoBehaviour>();
        private static readonly HashSet<Assembly> cyribex = new HashSet<Assembly>();
        private static int pluginCount = -1;

        public static KitUiOwner Of(Transform transform)
            => transform == null ? KitUiOwner.Cyribex : KitThemeRules.UiOwner(Chain(transform));

        public static bool Styleable(Transform transform) => Of(transform) != KitUiOwner.Cyribex;

        /// <summary>
        /// Walks `Transform.parent` from the candidate to its root, recording
        /// which components it finds at each node: those recorded are category
        /// facts about MonoBehaviour implementations, not ownership
        /// conclusions.
        /// </summary>
        private static IEnumerable<KitUiNode> Chain(Transform transform)
        {
            RefreshPlugins();
            // Both Jotunn custom GUI roots are read once per walk, so every node is compared
            // against the same pair.
            var front = Jotunn.Managers.GUIManager.CustomGUIFront != null
                ? Jotunn.Managers.GUIManager.CustomGUIFront.transform : null;
            var back = Jotunn.Managers.GUIManager.CustomGUIBack != null
                ? Jotunn.Managers.GUIManager.CustomGUIBack.transform : null;
            for (Transform at = transform; at != null; at = at.parent)
            {
                bool valheim = false, hasCyribex = false, hasForeign = false;
                buffer.Clear();
                // Null entries come from components whose script could not load, and they are
                // skipped below.
                at.GetComponents(buffer);
                foreach (var behaviour in buffer)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }
                    // A node can hold several flags at once; a Neutral assembly sets none.
                    switch (Kind(behaviour.GetType().Assembly))
                    {
                        case Valheim: valheim = true; break;
                        case Cyribex: hasCyribex = true; break;
                        case Foreign: hasForeign = true; break;
                    }
                }
                buffer.Clear();
                yield return new KitUiNode(
                    at.name, valheim, hasCyribex, hasForeign,
                    (front != null && at == front) || (back != null && at == back));
            }
        }

        private static void RefreshPlugins()
        {
            // The caches are rebuilt only when the plugin count changes; swapping one plugin for
            // another at the same count would not refresh them.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.Count == pluginCount)
            {
                return;
            }
            pluginCount = BepInEx.Bootstrap.Chainloader.PluginInfos.Count;
            cyribex.Clear();
            foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                // Ordinal prefix match on the plugin GUID; a plugin that has no instance yet is
                // left out.
                if (info?.Instance != null && info.Metadata.GUID.StartsWith("com.cyribex.", System.StringComparison.Ordinal))
                {
                    cyribex.Add(info.Instance.GetType().Assembly);
                }
            }
            // Kinds may depend on the Cyribex set just rebuilt, so every cached verdict is
            // dropped with it.
            kinds.Clear();
        }

        private static int Kind(Assembly assembly)
        {
            if (kinds.TryGetValue(assembly, out var known))
            {
                return known;
            }
            string name = assembly.GetName().Name;
            int kind;
            // Checks run in order: the game assembly wins over a Crucible name, and either wins
            // over the Neutral rules.
            if (assembly == typeof(global::Menu).Assembly || name == "Assembly-CSharp")
            {
                kind = Valheim;
            }
            else if (cyribex.Contains(assembly) || name.StartsWith("Crucible", System.StringComparison.Ordinal))
            {
                kind = Cyribex;
            }
            else if (name.StartsWith("Unity", System.StringComparison.Ordinal) || name == "gui_framework"
                     || name.StartsWith("assembly_", System.StringComparison.Ordinal) || ShippedWithGame(assembly))
            {
                // gui_framework and assembly_* ship with the game, and
                // vanilla UI routinely uses them.
                kind = Neutral;
            }
            else
            {
                kind = Foreign; // An unlisted plugin or impostor, never proof.
            }
            kinds[assembly] = kind;
            return kind;
        }

        // Outside the loaded Managed folder, a same-named mod assembly is an
        // impostor, not the game's.
        private static bool ShippedWithGame(Assembly assembly)
        {
            try
            {
                string location = assembly.Location;
                if (string.IsNullOrEmpty(location))
                {
                    return false; // Dynamic assemblies have no disk owner.
                }
                // Directories are compared as full paths, ignoring case, so separators or relative
                // segments cannot make the same folder look different.
                return string.Equals(
                    System.IO.Path.GetFullPath(System.IO.Path.GetDirectoryName(location) ?? ""),
                    System.IO.Path.GetFullPath(BepInEx.Paths.ManagedPath),
                    System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception) // LoaderException, NotSupportedException
            {
                return false;
            }
        }

    }
}
