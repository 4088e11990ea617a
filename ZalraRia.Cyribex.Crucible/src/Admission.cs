using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A mod's configured multiplayer policy, reduced to the form admission needs.
    /// </summary>
    public sealed class AdmissionProduct
    {
        public AdmissionProduct(string id, string name, MultiplayerPolicy policy, VanillaSupport? declared)
        {
            Validation.Id(id);
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Invalid product name.", nameof(name));
            if (!Enum.IsDefined(typeof(MultiplayerPolicy), policy)) throw new ArgumentException("Unknown multiplayer policy.", nameof(policy));

            Id = id;
            Name = name;
            Policy = policy;
            Declared = declared;

            // This check runs after the properties are assigned. A failure still throws, so no
            // half-built instance escapes.
            if (declared != null && !Enum.IsDefined(typeof(VanillaSupport), declared.Value))
                throw new ArgumentException("Unknown vanilla support.", nameof(declared));
        }

        public string Id { get; }
        public string Name { get; }
        public MultiplayerPolicy Policy { get; }
        public VanillaSupport? Declared { get; }
    }

    public sealed class AdmissionDecision
    {
        public AdmissionMode Requested { get; }
        public AdmissionMode Effective { get; }
        public IReadOnlyList<string> Reasons { get; }

        public bool AdmitsVanilla => Effective == AdmissionMode.AllowVanilla;

        internal AdmissionDecision(AdmissionMode requested, AdmissionMode effective, IReadOnlyList<string> reasons)
        {
            Requested = requested;
            Effective = effective;
            Reasons = reasons;
        }

        public string Summary
        {
            get
            {
                // Any requested mode other than Strict reports the retired notice, because Decide
                // always makes the effective mode Strict.
                if (Requested != AdmissionMode.Strict) return AdmissionPolicy.RetiredModeNotice;
                return "Admission mode Strict: every client must run Cyribex.";
            }
        }
    }

    /// <summary>
    /// Decides whether a silent peer is admitted as vanilla. The shell applies the result.
    /// </summary>
    public static class AdmissionPolicy
    {
        /// <summary>Optional version 1.0 capability: product declares its vanilla support.</summary>
        public const string VanillaSupportCapability = "cyribex.admission.vanillasupport";

        public const string VanillaCountCapability = "cyribex.peers.vanillacount";

        public const string PeerKindCapability = "cyribex.peers.kind";

        public const AdmissionMode DefaultMode = AdmissionMode.Strict;

        /// <summary>
        /// AllowVanilla was retired; Strict applies. The saved mode is kept but no longer honoured.
        /// </summary>
        public const string RetiredModeNotice =
            "Network.AdmissionMode AllowVanilla is no longer supported; Strict applies and every "
            + "client must run Cyribex. The saved value is retained.";

        /// <summary>
        /// Says that the mod pack is what the peer is missing, not that their install is broken.
        /// </summary>
        public const string VanillaRefusalNotice =
            "This server requires the Cyribex mod pack. Install it to join. / Este servidor "
            + "requiere el paquete de mods Cyribex. Instálalo para unirte. / Ce serveur nécessite "
            + "le pack de mods Cyribex. Installez-le pour rejoindre la partie. / Dieser Server "
            + "erfordert die Cyribex-Mods. Installiere sie, um beizutreten. / Для этого сервера "
            + "нужен набор модов Cyribex. Установите его, чтобы присоединиться. / 此服务器需要 "
            + "Cyribex 模组包。请安装后再加入。 / 이 서버는 Cyribex 모드 팩이 필요합니다. "
            + "참가하려면 설치하세요.";

        /// <summary>
        /// Welcome line for a peer that joined without the mod pack.
        /// </summary>
        public const string VanillaWelcomeNotice =
            "This server runs Cyribex in server-only mode. Install the mod pack for the full "
            + "experience. / Este servidor usa Cyribex solo en el servidor. Instala el paquete "
            + "de mods para la experiencia completa. / Ce serveur utilise Cyribex uniquement "
            + "sur le serveur. Installez le pack de mods pour l'expérience complète. / Dieser "
            + "Server führt Cyribex nur auf dem Server aus. Installiere die Mods für das volle "
            + "Spiel. / На этом сервере Cyribex работает только на сервере. Установите моды, "
            + "чтобы получить все возможности. / 此服务器仅在服务器端运行 Cyribex。安装模组包"
            + "即可获得完整体验。 / 이 서버는 서버에서만 Cyribex를 실행합니다. 전체 내용을 "
            + "보려면 모드 팩을 설치하세요.";

        /// <summary>
        /// Declared support takes precedence over the policy. Without a declaration,
        /// RequiredOnAllPeers maps to ClientRequired, ServerOnly maps to ServerOnlyCapable, and
        /// every other policy maps to Mixed.
        /// </summary>
        public static VanillaSupport SupportOf(AdmissionProduct product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            if (product.Declared != null) return product.Declared.Value;

            MultiplayerPolicy policy = product.Policy;
            if (policy == MultiplayerPolicy.RequiredOnAllPeers) return VanillaSupport.ClientRequired;
            if (policy == MultiplayerPolicy.ServerOnly) return VanillaSupport.ServerOnlyCapable;
            return VanillaSupport.Mixed;
        }

        /// <param name="jotunnBlockers">Blocking packages from Jotunn's multiplayer analysis.</param>
        public static AdmissionDecision Decide(
            AdmissionMode requested,
            IEnumerable<AdmissionProduct> products,
            IEnumerable<string> jotunnBlockers)
        {
            // Arguments are validated in full before the mode is examined. Unknown modes, null or
            // duplicate products (by ordinal id) and a null blocker list therefore throw even
            // though the result never depends on them.
            if (!Enum.IsDefined(typeof(AdmissionMode), requested)) throw new ArgumentException("Unknown admission mode.", nameof(requested));
            var listed = (products ?? throw new ArgumentNullException(nameof(products))).ToList();
            if (listed.Any(p => p == null)) throw new ArgumentException("Null product.", nameof(products));
            if (listed.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != listed.Count)
                throw new ArgumentException("Duplicate product id.", nameof(products));
            if (jotunnBlockers == null) throw new ArgumentNullException(nameof(jotunnBlockers));

            // Whatever mode is requested, Effective is always Strict. AdmitsVanilla is therefore
            // always false for decisions made here.
            if (requested == AdmissionMode.Strict)
            {
                return new AdmissionDecision(requested, AdmissionMode.Strict, Array.Empty<string>());
            }

            // A request for a mode other than Strict still yields Strict, and the decision carries
            // the retired notice as its one reason.
            var notice = new List<string> { AdmissionPolicy.RetiredModeNotice };
            return new AdmissionDecision(requested, AdmissionMode.Strict, notice.AsReadOnly());
        }

        /// <summary>
        /// What to do with an ordinary connect that carried no Cyribex handshake info: admit it
        /// as vanilla when allowed, otherwise refuse.
        /// </summary>
        public static SilentPeerAction ForSilentPeer(AdmissionDecision decision)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            // Decisions built by Decide always refuse here, since their effective mode is Strict.
            return decision.AdmitsVanilla ? SilentPeerAction.AdmitAsVanilla : SilentPeerAction.Refuse;
        }

        /// <summary>
        /// What to do with an explicit handshake answer: refused before spawn unless the server
        /// admits vanilla or the peer sent its mod list.
        /// </summary>
        public static HandshakePeerAction ForPeerInfo(AdmissionDecision decision, bool sentModList)
        {
            if (decision == null) throw new ArgumentNullException(nameof(decision));
            // With vanilla never admitted, the outcome depends only on whether the peer sent its
            // mod list. Without one, the peer is refused before spawn.
            bool refuse = !decision.AdmitsVanilla && !sentModList;
            return refuse ? HandshakePeerAction.RefuseBeforeSpawn : HandshakePeerAction.Continue;
        }

        /// <summary>
        /// Snapshot to admission metadata, reading each product's optional version 1.0 vanilla
        /// declaration. A declaration that fails or is out of range is skipped.
        /// </summary>
        public static IReadOnlyList<AdmissionProduct> Products(ProductRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));

            var declared = new Dictionary<string, VanillaSupport>(StringComparer.Ordinal);
            // Each resolved provider is keyed by product id. A provider that throws or returns a
            // number outside VanillaSupport leaves that product undeclared, so SupportOf falls
            // back to its policy.
            foreach (var provided in registry.Capabilities.ResolveEach<Func<int>>(
                VanillaSupportCapability, CapabilityVersion))
            {
                int value;
                try { value = provided.Value(); }
                catch { continue; }
                if (Enum.IsDefined(typeof(VanillaSupport), value))
                    declared[provided.Key] = (VanillaSupport)value;
            }

            // Products with no accepted declaration get a null Declared.
            return registry.Snapshot()
                .Select(m => new AdmissionProduct(
                    m.Id,
                    m.Name,
                    m.Multiplayer,
                    declared.TryGetValue(m.Id, out VanillaSupport v) ? v : (VanillaSupport?)null))
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// This field is static readonly rather than const, so it is initialised at type load.
        /// Products reads it at call time.
        /// </summary>
        public static readonly Version CapabilityVersion = new Version(1, 0);
    }
}
