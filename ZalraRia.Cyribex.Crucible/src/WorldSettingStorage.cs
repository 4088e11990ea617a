/*
 * Validates world-scoped setting keys and packs string values into a versioned text form bound to
 * one world id, then unpacks them again. It also chooses the authority decision for a
 * server-authoritative setting from session facts. Encode and TryDecode reverse each other for the
 * same world: the stored text carries the world id in hex, so a value read under another world id
 * is rejected. Decide narrows the facts it passes to AuthorityGate when the world, the storage or
 * the authority is not ready.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalraRia.Cyribex.Crucible
{
    public static class WorldSettingStorage
    {
        /// <summary>
        /// Strict UTF-8 without a BOM: invalid surrogates or bytes throw instead of being replaced,
        /// and the encode and decode paths turn that into an exception or false.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        const string Version = "cs4v1:";
        public const int MaximumValueBytes = 4096;

        public static void RequireKey(string key)
        {
            // Example: mw.a.b is the shortest accepted form, at six characters.
            if (key == null
                || key.Length < 6
                || key.Length > 160
                || !key.StartsWith("mw.", StringComparison.Ordinal)
                || key.EndsWith(".", StringComparison.Ordinal)
                || key.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                throw new ArgumentException("Expected mw.<product>.<setting> in lowercase ASCII.", "key");
            }
            // The search starts after mw., so -1 here means no dot separates product from setting:
            // mw.abc fails while mw.a.b passes.
            if (key.IndexOf('.', 3) < 4)
            {
                throw new ArgumentException("A world key needs product and setting segments.", "key");
            }
            foreach (var character in key)
            {
                var lower = character >= 'a' && character <= 'z';
                var digit = character >= '0' && character <= '9';
                if (!lower && !digit && character != '.' && character != '_' && character != '-')
                {
                    throw new ArgumentException("World keys use lowercase ASCII letters, digits, '.', '_' or '-'.", "key");
                }
            }
        }

        public static bool Reserved(string key)
        {
            // Case-insensitive, so MW.x counts as reserved even though RequireKey would reject it.
            return key != null && key.StartsWith("mw.", StringComparison.OrdinalIgnoreCase);
        }

        public static string Encode(long worldId, string value)
        {
            if (worldId == 0)
            {
                throw new ArgumentException("No active world.", "worldId");
            }
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // The character count is checked first because each char encodes to at least one byte.
            // A lone surrogate makes GetByteCount throw.
            if (value.Length > MaximumValueBytes || Utf8.GetByteCount(value) > MaximumValueBytes)
            {
                throw new ArgumentException("World setting value exceeds the storage bound.", "value");
            }
            var bytes = Utf8.GetBytes(value);
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var item in bytes)
            {
                hex.Append(item.ToString("x2", CultureInfo.InvariantCulture));
            }
            // Example: world 42 and value hi give cs4v1:000000000000002a:6869. A negative id is
            // written in its unsigned 64-bit form.
            return Version + ((ulong)worldId).ToString("x16", CultureInfo.InvariantCulture) + ":" + hex;
        }

        public static bool TryDecode(long worldId, string stored, out string value, bool requireVersion = false)
        {
            value = "";
            if (worldId == 0 || stored == null)
            {
                return false;
            }
            // Text without the cs4v marker is accepted as a plain legacy value unless
            // requireVersion is set. It is still bounded to 4096 bytes.
            if (!stored.StartsWith("cs4v", StringComparison.Ordinal))
            {
                if (requireVersion)
                {
                    return false;
                }
                try
                {
                    if (stored.Length > MaximumValueBytes || Utf8.GetByteCount(stored) > MaximumValueBytes)
                    {
                        return false;
                    }
                }
                catch (EncoderFallbackException)
                {
                    return false;
                }
                value = stored;
                return true;
            }
            // Any cs4v prefix other than cs4v1: fails. So does text shorter than the marker plus
            // 16 hex digits and a colon.
            if (!stored.StartsWith(Version, StringComparison.Ordinal) || stored.Length < Version.Length + 17)
            {
                return false;
            }
            var index = Version.Length;
            ulong storedWorldId;
            if (stored[index + 16] != ':'
                || !ulong.TryParse(stored.Substring(index, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out storedWorldId)
                || (long)storedWorldId != worldId)
            {
                return false;
            }
            var hexLength = stored.Length - index - 17;
            // At most 8192 hex digits are allowed, that is 4096 bytes, and they must come in whole
            // byte pairs.
            if (hexLength > MaximumValueBytes * 2 || hexLength % 2 != 0)
            {
                return false;
            }
            var hex = stored.Substring(index + 17);
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; ++i)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return false;
                }
            }
            try
            {
                value = Utf8.GetString(bytes);
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        public static AuthorityDecision Decide(AuthorityFacts facts, long worldId, bool storageReady)
        {
            if (facts == null)
            {
                throw new ArgumentNullException("facts");
            }
            // Unless there is a world, ready storage, a non-menu role and ready authority, the
            // gate gets fixed facts instead. Those facts are remote client, not authority-ready,
            // not admin, and unknown server and server product.
            if (worldId == 0 || !storageReady || facts.Role == SessionRole.Menu || !facts.AuthorityReady)
            {
                return AuthorityGate.Decide(ConfigScope.ServerAuthoritative, new AuthorityFacts(SessionRole.RemoteClient, false, false, ServerCrucible.Unknown, PeerClass.RequiredOnAllPeers, ServerProduct.Unknown), true);
            }
            if (facts.Role == SessionRole.RemoteClient)
            {
                ConfigBlockReason block;
                // The block reason is discarded; an inactive product goes to the gate with the
                // caller's facts unchanged.
                if (!AuthorityGate.ProductActive(facts, out block))
                {
                    return AuthorityGate.Decide(ConfigScope.ServerAuthoritative, facts, true);
                }
                // An unknown server gets the same fixed facts as the not-ready case.
                if (facts.Server == ServerCrucible.Unknown)
                {
                    return AuthorityGate.Decide(ConfigScope.ServerAuthoritative, new AuthorityFacts(SessionRole.RemoteClient, false, false, ServerCrucible.Unknown, PeerClass.RequiredOnAllPeers, ServerProduct.Unknown), true);
                }
                // Otherwise the peer class is forced to RequiredOnAllPeers and the other facts are
                // kept. Roles other than remote client reach the gate unchanged.
                facts = new AuthorityFacts(facts.Role, facts.AuthorityReady, facts.IsAdmin, facts.Server, PeerClass.RequiredOnAllPeers, facts.ServerProduct);
            }
            return AuthorityGate.Decide(ConfigScope.ServerAuthoritative, facts, true);
        }
    }
}
