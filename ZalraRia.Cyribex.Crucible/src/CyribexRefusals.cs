using System;

namespace ZalraRia.Cyribex.Crucible {
    public static class CyribexRefusals {
        private static RefusalNotice lastNotice;

        /// <summary>Unacknowledged classified refusal evidence from the current session.</summary>
        public static PeerClassVerdict Pending => Inbox.Pending;

        /// <summary>The latest named refusal this client has been told about.</summary>
        public static RefusalNotice LastNotice => lastNotice;

        /// <summary>Compatibility view of the latest named refusal.</summary>
        public static string LastCode => lastNotice?.Code;

        /// <summary>Accepts classified refusal evidence named for the local product composition.</summary>
        public static void Record(PeerClassVerdict verdict) => Inbox.Record(verdict);

        /// <summary>
        /// Records a server-authored refusal carried outside a selected-profile session-start message: a
        /// lifecycle refusal, the Session End path's ContentMismatch once the local profile adopts the
        /// authoritative snapshot, or any other retained shared notice.
        /// </summary>
        public static void RecordNotice(RefusalNotice notice)
            => lastNotice = notice ?? throw new ArgumentNullException(nameof(notice));

        /// <summary>Atomically acknowledges and clears one classified refusal.</summary>
        public static PeerClassVerdict Take() => Inbox.Take();

        /// <summary>
        /// Clears both the inbox and the retained notice, so LastNotice and LastCode read null
        /// afterwards.
        /// </summary>
        public static void Clear() {
            Inbox.Clear();
            lastNotice = null;
        }

        /// <summary>The acknowledgement surface for mod-side shared refusal retries.</summary>
        public static RefusalInbox Inbox { get; } = new RefusalInbox();
    }
}
