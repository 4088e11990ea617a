/*
 * Holds one setting's own value, a safe fallback and an optional received server value, and picks
 * the one in force for a value source.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class ScopedValue<T>
    {
        T server;
        public ConfigScope Scope { get; }
        public T Own { get; private set; }
        public T Safe { get; }
        public bool HasServerValue { get; private set; }

        public ScopedValue(ConfigScope scope, T own, T safe)
        {
            if (!Enum.IsDefined(typeof(ConfigScope), scope)) throw new ArgumentException("Unknown configuration scope.", nameof(scope));
            Scope = scope; Own = own; Safe = safe;
        }

        public void SetOwn(T value) => Own = value;
        public void ReceiveServer(T value)
        {
            // Local settings are client-only, so a server value for one is refused.
            if (Scope == ConfigScope.Local) throw new InvalidOperationException("Local settings never take server values.");
            server = value; HasServerValue = true;
        }
        public void ClearServer() { server = default; HasServerValue = false; }
        public T Effective(ConfigValueSource source)
        {
            switch (source)
            {
                case ConfigValueSource.Own: return Own;
                // Until ReceiveServer runs, or after ClearServer, a Cheat falls back to Safe while
                // other scopes keep Own.
                case ConfigValueSource.Server: return HasServerValue ? server : (Scope == ConfigScope.Cheat ? Safe : Own);
                case ConfigValueSource.Locked: return Safe;
                // An unknown source yields Own here, where ConfigValues.Resolve throws.
                default: return Own;
            }
        }
        public T Effective(ConfigEditDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            return Effective(decision.Source);
        }
    }
}
