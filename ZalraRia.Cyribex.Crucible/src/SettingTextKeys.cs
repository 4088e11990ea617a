using System.Text;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Translation keys for section headings, setting names and setting help text,
    /// derived from the section and setting names.
    /// </summary>
    public static class SettingTextKeys
    {
        public const string Prefix = "cfg_";

        public static string Name(string section, string key)
        {
            return Setting(section, key, "_name");
        }

        public static string Help(string section, string key)
        {
            return Setting(section, key, "_help");
        }

        public static string Heading(string section)
        {
            var slug = Slug(section);
            return slug.Length == 0 ? null : Checked(Prefix + slug + "_heading");
        }

        private static string Setting(string section, string key, string suffix)
        {
            var group = Slug(section);
            var name = Slug(key);
            // Example: section "Display Options" and key "UI Scale" give
            // "cfg_display_options__ui_scale_name". Slugs never contain "__", so the double
            // underscore keeps section and setting apart.
            return group.Length == 0 || name.Length == 0
                ? null : Checked(Prefix + group + "__" + name + suffix);
        }

        private static string Checked(string key)
        {
            // Null when the result exceeds the 128-character key limit.
            return TranslationJson.IsValidKey(key) ? key : null;
        }

        /// <summary>
        /// Lowercases and keeps ASCII letters and digits, joining the runs between
        /// them with single underscores.
        /// </summary>
        public static string Slug(string text)
        {
            var builder = new StringBuilder();
            var pending = false;
            foreach (var raw in text ?? "")
            {
                var value = char.ToLowerInvariant(raw);
                if ((value >= 'a' && value <= 'z') || (value >= '0' && value <= '9'))
                {
                    // Separators before the first kept character and after the last are dropped,
                    // so " Max--Speed (km/h) " gives "max_speed_km_h". Non-ASCII letters count as
                    // separators.
                    if (pending && builder.Length > 0) builder.Append('_');
                    builder.Append(value);
                    pending = false;
                }
                else pending = true;
            }
            return builder.ToString();
        }
    }
}
