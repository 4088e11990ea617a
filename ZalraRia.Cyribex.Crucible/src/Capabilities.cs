using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Identity, version, and class: everything the peer-class policy needs.</summary>
    public sealed class PeerProduct
    {
        public string Id { get; }
        public string Name { get; }

        /// <summary>
        /// Null for a product learned through the legacy format: it announced an id and
        /// nothing else, so the rule makes no version judgement about it at all rather than
        /// guessing one.
        /// </summary>
        public Version Version { get; }

        public PeerClass PeerClass { get; }

        /// <summary>
        /// Legacy means only that no version is known; name and class still hold values.
        /// </summary>
        public bool Legacy => Version == null;

        /// <summary>The human form of the version, for messages.</summary>
        public string VersionText => this.Version == null
            ? "unknown version" : this.Version.Major.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + this.Version.Minor.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public PeerProduct(string id, string name, Version version, PeerClass peerClass)
        {
            Validation.Id(id);
            // Names are capped at 128 characters and barred from NUL and line breaks because they
            // are placed into join messages.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 128
                || name.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
                throw new ArgumentException("Invalid product name.", nameof(name));
            // Major.Minor only - build and revision would make "version" mean more than the
            // UI states and more than equality below means.
            if (version != null && (version.Major < 0 || version.Minor < 0 || version.Build >= 0 || version.Revision >= 0))
                throw new ArgumentException("Wire versions are major.minor.", nameof(version));
            // Rejects casts of undefined numbers to PeerClass, which the decoders could otherwise
            // produce.
            if (!Enum.IsDefined(typeof(PeerClass), peerClass))
                throw new ArgumentException("Unknown peer class.", nameof(peerClass));
            Id = id;
            Name = name;
            Version = version;
            PeerClass = peerClass;
        }

        /// <summary>Never null: a contract's version is the sender's own.</summary>
        public static PeerProduct From(ProductMetadata product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            // Build and revision are dropped here so the constructor's major.minor rule always
            // holds for a contract version.
            return new PeerProduct(product.Id, product.Name,
                new Version(product.Version.Major, product.Version.Minor), PeerClasses.Of(product));
        }
    }

    /// <summary>A decoded frame: which format it carried, and what it said.</summary>
    public sealed class CapabilitySet
    {
        /// <summary>The leading format: 1 (the original format) or 2.</summary>
        public int FormatVersion { get; }
        public IReadOnlyList<PeerProduct> Products { get; }

        internal CapabilitySet(int format, IReadOnlyList<PeerProduct> products)
        {
            FormatVersion = format;
            Products = products;
        }
    }

    /// <summary>
    /// The capability frame. Format 2 is new; format 1 is byte-for-byte the original
    /// grammar, and it is still what goes out to a peer that announced format 1.
    ///
    /// <para><b>The leading int is the format, not a count</b>: format 1's first int is a
    /// product count, so it is non-negative. Format 2 writes <c>-2</c>, the negated format;
    /// any other negative value is a format this build does not understand.</para>
    ///
    /// <para><b>Format 2</b> is <c>int -2</c>, a count of 0..256, and per product a
    /// string id, a string name, an int version major, an int version minor, and a
    /// byte class. The bound is 48 KiB.</para>
    /// </summary>
    public static class CapabilityCodec
    {
        /// <summary>What this build writes when it is a client.</summary>
        public const int CurrentFormat = 2;

        /// <summary>
        /// 48 KiB; Encode checks it after writing and Decode before reading.
        /// </summary>
        private const int MaxBytes = 49152;
        private const int MaxProducts = 256;

        /// <summary>
        /// throwOnInvalidBytes makes bad UTF-8 in a string raise DecoderFallbackException, which
        /// Decode turns into malformed data.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>Format 2: each product's real id, version, and class. Names must be bounded and control-free.</summary>
        public static byte[] Encode(IEnumerable<PeerProduct> products)
        {
            // Distinct validates and sorts by id, so the same set of products always encodes to
            // the same bytes.
            var distinct = Distinct(products);
            if (distinct.Any(p => p.Legacy))
                // A legacy product has no version to send; format 2 does not promote it to 0.0.
                throw new ArgumentException("Legacy entries have no version to encode.", nameof(products));
            using (var stream = new MemoryStream())
            {
                // leaveOpen: the cap belongs to the BYTES, so the writer is disposed first.
                using (var w = new BinaryWriter(stream, Utf8, leaveOpen: true))
                {
                    // Written as -2 so a format-1 reader's leading count can never be confused
                    // with it.
                    w.Write(-CurrentFormat);
                    w.Write(distinct.Count);
                    foreach (var p in distinct)
                    {
                        w.Write(p.Id);
                        w.Write(p.Name);
                        w.Write(p.Version.Major);
                        w.Write(p.Version.Minor);
                        w.Write((byte)p.PeerClass);
                    }
                }
                // Checked after the writer is disposed, so every flushed byte is counted.
                if (stream.Length > MaxBytes) throw new ArgumentException("Capability frame exceeds bounds.", nameof(products));
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Byte-for-byte format 1 - a leading count, then bare ids - for a peer that
        /// announced format 1. The version is written as <c>1.0</c>, the only value the
        /// old contract-version exchange could have told this peer.
        /// </summary>
        public static byte[] EncodeV1(IEnumerable<string> productIds)
        {
            // Unlike Encode, ids are neither deduplicated nor sorted here, and the default UTF-8
            // encoding is used.
            var ids = (productIds ?? throw new ArgumentNullException(nameof(productIds))).ToList();
            if (ids.Count > MaxProducts) throw new ArgumentException("Too many products.", nameof(productIds));
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                w.Write(ids.Count);
                // Each id is followed by 1 and 0, the only version pair ReadV1 accepts.
                foreach (var id in ids) { w.Write(id); w.Write(1); w.Write(0); }
                w.Flush();
                return stream.ToArray();
            }
        }

        public static CapabilitySet Decode(byte[] bytes)
        {
            // Fewer than 4 bytes cannot hold the leading int.
            if (bytes == null || bytes.Length > MaxBytes || bytes.Length < 4)
                throw new InvalidDataException("Capability frame exceeds bounds.");
            try
            {
                using (var stream = new MemoryStream(bytes, writable: false))
                using (var r = new BinaryReader(stream, Utf8))
                {
                    // Zero or more is a format-1 count; exactly -2 is format 2; any other negative
                    // is an unknown format.
                    int first = r.ReadInt32();
                    var result = first >= 0 ? new CapabilitySet(1, ReadV1(r, first))
                        : first == -CurrentFormat ? new CapabilitySet(CurrentFormat, ReadV2(r))
                        // Distinct from "malformed": the caller must be able to say the peer
                        // speaks another format rather than telling the player it is broken.
                        : throw new NotSupportedException("Capability format " + (-(long)first).ToString(System.Globalization.CultureInfo.InvariantCulture) + " is newer than this Crucible understands; update Crucible.");
                    // Bytes left after the last product make the whole frame invalid rather than
                    // being ignored.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing capability data.");
                    return result;
                }
            }
            catch (Exception exception) when (
                exception is EndOfStreamException || exception is ArgumentException
                || exception is DecoderFallbackException || exception is FormatException)
            {
                // Only read and parse failures become InvalidDataException; NotSupportedException
                // for a newer format passes through unchanged.
                throw new InvalidDataException("Malformed capability frame.", exception);
            }
        }

        private static IReadOnlyList<PeerProduct> ReadV1(BinaryReader reader, int count)
        {
            // A negative count never gets here, because Decode routes it elsewhere.
            if (count > MaxProducts) throw new InvalidDataException("Too many products.");
            // count is at most 256 here, so the preallocation is bounded.
            var result = new List<PeerProduct>(count);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                var id = reader.ReadString();
                int major = reader.ReadInt32(), minor = reader.ReadInt32();
                if (major != 1 || minor != 0)
                    throw new InvalidDataException("Protocol mismatch.");
                // Duplicate ids are compared ordinally, so ids differing only in case are
                // distinct.
                if (!seen.Add(id)) throw new InvalidDataException("Duplicate product.");
                // Version null marks it legacy: a format-1 peer never stated a version, so no
                // judgement is made from what it did not say.
                result.Add(new PeerProduct(id, id, version: null, peerClass: PeerClass.RequiredOnAllPeers));
            }
            return result.AsReadOnly();
        }

        private static IReadOnlyList<PeerProduct> ReadV2(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > MaxProducts) throw new InvalidDataException("Invalid product count.");
            var result = new List<PeerProduct>(count);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                var id = reader.ReadString();
                var name = reader.ReadString();
                int major = reader.ReadInt32(), minor = reader.ReadInt32();
                byte classByte = reader.ReadByte();
                // Negative parts are refused because the Version constructor would throw
                // ArgumentException on them.
                if (major < 0 || minor < 0) throw new InvalidDataException("Invalid version.");
                // Cast to int before IsDefined, which requires a value of the enum's underlying
                // type.
                if (!Enum.IsDefined(typeof(PeerClass), (int)classByte)) throw new InvalidDataException("Unknown peer class.");
                if (!seen.Add(id)) throw new InvalidDataException("Duplicate product.");
                // The constructor still validates id and name; its ArgumentException surfaces as a
                // malformed frame.
                result.Add(new PeerProduct(id, name, new Version(major, minor), (PeerClass)classByte));
            }
            return result.AsReadOnly();
        }

        // Refuses null entries, more than the cap, and a duplicate id; the result is
        // ordered by id.
        internal static List<PeerProduct> Distinct(IEnumerable<PeerProduct> products)
        {
            var list = (products ?? throw new ArgumentNullException(nameof(products))).ToList();
            if (list.Any(p => p == null)) throw new ArgumentException("Null product.", nameof(products));
            if (list.Count > MaxProducts) throw new ArgumentException("Too many products.", nameof(products));
            // Ids are compared ordinally, so "A" and "a" count as different products.
            if (list.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != list.Count)
                throw new ArgumentException("Duplicate product id.", nameof(products));
            return list.OrderBy(p => p.Id, StringComparer.Ordinal).ToList();
        }
    }
}
