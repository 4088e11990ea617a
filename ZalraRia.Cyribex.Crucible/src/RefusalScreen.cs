using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible {
    // One product that keeps two peers apart: one peer has it and the other does not, or
    // the two do not match.
    public sealed class RefusalRow {
        public string ProductId { get; }
        public string Product { get; }
        public string ServerVersion { get; }
        public string ClientVersion { get; }
        public RefusalAction Action { get; }
        public string Text { get; }
        public string Versions { get; }

        internal RefusalRow(string id, string product, string server, string client,
                            RefusalAction action, string text, string versions) {
            ProductId = id;
            Product = product;
            ServerVersion = server;
            ClientVersion = client;
            Action = action;
            Text = text;
            Versions = versions;
        }
    }

    public sealed class RefusalScreenModel {
        public string Title { get; }
        public string Intro { get; }
        public IReadOnlyList<RefusalRow> Rows { get; }
        public string Footer { get; }
        public string Close { get; }

        /// <summary>
        /// True when no product in the verdict refuses.
        /// </summary>
        public bool Empty {
            get { return Rows.Count == 0; }
        }

        private RefusalScreenModel(string title, string intro, IReadOnlyList<RefusalRow> rows,
                                   string footer, string close) {
            Title = title;
            Intro = intro;
            Rows = rows;
            Footer = footer;
            Close = close;
        }

        // Build it from the verdict, never re-derive the comparison here.
        public static RefusalScreenModel From(PeerClassVerdict verdict, string language,
                                              ProductTranslations texts = null) {
            if (verdict == null) {
                throw new ArgumentNullException("verdict");
            }

            List<RefusalRow> rows = new List<RefusalRow>();
            // Only the refusing ones are offered here.
            foreach (PeerProductResult result in verdict.Products.Where(p => p.Refuses)) {
                // A side that lacks the product shows an empty version string.
                string server = result.Server?.VersionText ?? "";
                string client = result.Client?.VersionText ?? "";
                RefusalAction action;
                // A client without the product is told to Install and a client older than the
                // server is told to Update. Anything else is also Install, including a version
                // missing on either side.
                if (result.Client == null) {
                    action = RefusalAction.Install;
                } else if (result.Client.Version != null && result.Server?.Version != null &&
                           result.Client.Version < result.Server.Version) {
                    action = RefusalAction.Update;
                } else {
                    action = RefusalAction.Install;
                }

                string key = action == RefusalAction.Update ? "refusal_update"
                           : action == RefusalAction.Install ? "refusal_install"
                           : "refusal_install_or_ask";
                string text = KitText.Format(key, language, texts, result.Name, server);
                // An empty client version is shown as the "not installed" text, never as a blank.
                string versions = KitText.Format("refusal_versions", language, texts, server,
                                                 client.Length > 0 ? client
                                                                   : KitText.Text("refusal_not_installed", language, texts));
                // Rows keep the verdict's product order. Products that do not refuse never appear.
                rows.Add(new RefusalRow(result.Id, result.Name, server, client, action, text, versions));
            }

            return new RefusalScreenModel(KitText.Text("refusal_title", language, texts),
                                          KitText.Text("refusal_intro", language, texts),
                                          rows.AsReadOnly(),
                                          KitText.Text("refusal_footer", language, texts),
                                          KitText.Text("close", language, texts));
        }
    }

    // The single place a refusal goes so it can be read back later, and so a refusal that
    // arrives while a prompt is already up is not lost.
    // Thread-safe: Record and Take may run on different threads.
    public sealed class RefusalInbox {
        private readonly object gate = new object();
        private PeerClassVerdict pending;

        // Raised on whatever thread recorded it.
        public event Action<PeerClassVerdict> Refused;

        public PeerClassVerdict Pending {
            get { lock (gate) { return pending; } }
        }

        public void Record(PeerClassVerdict verdict) {
            if (verdict == null) { throw new ArgumentNullException("verdict"); }
            lock (gate) {
                // Only a refusal is kept. An admitting verdict clears what was held before.
                pending = verdict.Admit ? null : verdict;
            }
            // Raised after the lock is released, so a handler never runs while holding the gate.
            // By then another thread may already have taken or replaced Pending.
            if (!verdict.Admit) {
                Refused?.Invoke(verdict);
            }
        }

        /// <summary>
        /// Returns null when nothing is held. It clears what it returns, so each refusal is handed
        /// out once.
        /// </summary>
        public PeerClassVerdict Take() {
            lock (gate) {
                PeerClassVerdict held = pending;
                pending = null;
                return held;
            }
        }

        public void Clear() {
            lock (gate) {
                pending = null;
            }
        }
    }
}
