/*
 * Picks the value in force for a source: Own and Server keep the current value, and Locked falls
 * back to the caller's safe value.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public static class ConfigValues
    {
        public static T Resolve<T>(ConfigValueSource source, T current, T safe)
        {
            switch (source)
            {
                case ConfigValueSource.Own:
                case ConfigValueSource.Server: return current;
                case ConfigValueSource.Locked: return safe;
                // An unknown source throws rather than picking a value.
                default: throw new ArgumentException("Unknown value source.", nameof(source));
            }
        }

        public static T Resolve<T>(AuthorityDecision decision, T current, T safe)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            return Resolve(decision.Source, current, safe);
        }
    }
}
