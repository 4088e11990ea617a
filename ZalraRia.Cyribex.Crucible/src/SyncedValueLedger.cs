using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalraRia.Cyribex.Crucible
{
    // The values a server-role peer believes for its synced settings, and
    // what to do with each incoming write.
    //
    // No Unity types, so the ledger is testable on a machine with no game
    // installed. Keys compare by reference identity, not by their own
    // equality.
    public enum SyncedWriter
    {
        // Administration is off: accept and change nothing.
        Inactive,
        // The server's own word: believed and recorded.
        Server,
        // An applied administrator message: recorded as server truth.
        Administrator,
        // Anything else: restored to the recorded value when it differs.
        Player,
    }

    public enum SyncedChange
    {
        // Apply as written and change nothing.
        Accepted,
        // Believed: apply it, and this ledger's record now stands.
        Recorded,
        // Write the recorded value back instead.
        Restore,
    }

    public sealed class SyncedValueLedger
    {
        /// <summary>
        /// Keys match by identity, so two equal but distinct setting objects keep separate records.
        /// </summary>
        readonly Dictionary<object, object> server = new Dictionary<object, object>(new ByReference());

        public int Count => server.Count;

        // The value recorded for a key, by reference identity on the key.
        public bool TryGetServerValue(object key, out object value)
            => server.TryGetValue(key ?? throw new System.ArgumentNullException(nameof(key)), out value);

        // Records a value; returns false when the same value was already
        // recorded.
        public bool Record(object key, object value)
        {
            if (key == null) throw new System.ArgumentNullException(nameof(key));
            // object.Equals handles null values. Recording null over null reports no change.
            if (server.TryGetValue(key, out var belief) && object.Equals(belief, value))
                return false;
            server[key] = value;
            return true;
        }

        // Decides an incoming write against what is recorded. A Player write
        // that differs from a recorded value gets that value to restore.
        public SyncedChange Observe(object key, object value, SyncedWriter writer, out object restore)
        {
            if (key == null) throw new System.ArgumentNullException(nameof(key));
            restore = null;
            switch (writer)
            {
                case SyncedWriter.Inactive:
                    return SyncedChange.Accepted;
                case SyncedWriter.Server:
                case SyncedWriter.Administrator:
                    // Server and administrator writes always overwrite and report Recorded, even
                    // when the value is unchanged, unlike Record.
                    server[key] = value;
                    return SyncedChange.Recorded;
                case SyncedWriter.Player:
                    if (!server.TryGetValue(key, out var current) || object.Equals(current, value))
                        return SyncedChange.Accepted;
                    // The caller must write restore back. The ledger itself keeps the recorded
                    // value and ignores the player's value.
                    restore = current;
                    return SyncedChange.Restore;
                default:
                    throw new System.ArgumentException("Unknown writer.", nameof(writer));
            }
        }

        // Drops every recorded value.
        public void Forget()
        {
            server.Clear();
        }

        private sealed class ByReference : IEqualityComparer<object>
        {
            public bool Equals(object x, object y) => ReferenceEquals(x, y);
            /// <summary>
            /// Uses the runtime identity hash, so a key type's own GetHashCode override cannot
            /// split or merge entries.
            /// </summary>
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
