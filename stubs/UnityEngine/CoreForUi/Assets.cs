// Stand-in for UnityEngine.Resources and Font (Unity engine): no asset files; the built-in resources and the operating system's fonts are named, not loaded.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>Every live object of the type, active or not, scene object or asset.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.LiveObjects())
                if (o is T match && Object.IsAlive(o))
                    result.Add(match);
            return result.ToArray();
        }

        /// <summary>The engine's built-in resources: the one made for a path is returned again for it.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(path))
                return null;
            lock (builtin)
            {
                if (builtin.TryGetValue(path, out Object known) && Object.IsAlive(known))
                    return known as T;
                if (typeof(T) != typeof(Font))
                    return null;
                var font = new Font(Path.GetFileNameWithoutExtension(path));
                builtin[path] = font;
                return font as T;
            }
        }

        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>(StringComparer.Ordinal);
    }

    public sealed partial class Font : Object
    {
        public Font() { }

        public Font(string name)
        {
            this.name = name ?? "";
        }

        /// <summary>The font families installed on the machine: the names of the font files in the usual font folders.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            var names = new SortedSet<string>(StringComparer.Ordinal);
            var folders = new List<string> { "/usr/share/fonts", "/usr/local/share/fonts" };
            string home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrEmpty(home))
            {
                folders.Add(Path.Combine(home, ".fonts"));
                folders.Add(Path.Combine(home, ".local/share/fonts"));
            }
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(windows))
                folders.Add(windows);
            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder))
                    continue;
                try
                {
                    foreach (string file in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        if (ext == ".ttf" || ext == ".otf" || ext == ".ttc")
                            names.Add(Path.GetFileNameWithoutExtension(file));
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
            return new List<string>(names).ToArray();
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
            => new Font(fontname);
    }
}
