/*
 * Keeps cheats from being bound hidden, and maps visibility to nullable flags that are set only
 * for Hidden, with null giving no answer.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public static class ConfigVisibilityRules
    {
        public static bool? Browsable(ConfigVisibility visibility) => visibility == ConfigVisibility.Hidden ? false : null;
        public static bool? ReadOnly(ConfigVisibility visibility) => visibility == ConfigVisibility.Hidden ? true : null;
        public static bool Allowed(ConfigScope scope, ConfigVisibility visibility)
        {
            if (!Enum.IsDefined(typeof(ConfigScope), scope) || !Enum.IsDefined(typeof(ConfigVisibility), visibility)) return false;
            // Only a Cheat bound anything other than Shown is refused; an undefined enum value
            // returns false instead of throwing.
            return visibility == ConfigVisibility.Shown || scope != ConfigScope.Cheat;
        }
        public static void Require(ConfigScope scope, ConfigVisibility visibility)
        {
            // Each enum is checked on its own first, so the exception names the argument that is
            // undefined.
            if (!Enum.IsDefined(typeof(ConfigScope), scope)) throw new ArgumentException("Unknown configuration scope.", nameof(scope));
            if (!Enum.IsDefined(typeof(ConfigVisibility), visibility)) throw new ArgumentException("Unknown configuration visibility.", nameof(visibility));
            if (!Allowed(scope, visibility)) throw new ArgumentException("A cheat cannot be bound hidden; cheats stay visible for review.", nameof(visibility));
        }
    }
}
