/*
 * Encodes and decodes the version-1 join capability list and operation replies as
 * BinaryWriter/BinaryReader streams with length-prefixed UTF-8 strings. Capabilities writes a
 * count, then each registered product id with the fixed protocol major and minor. ReadCapabilities
 * reverses that and rejects oversize input, bad counts, long or duplicate ids, any revision other
 * than Version, and trailing bytes. Reply writes state, code and a length-prefixed payload.
 * ReadReply reads those back from a frame and binds them to a request identity built from the
 * frame's world, epoch and request id. CapabilitiesV2 hands the same product list to
 * CapabilityCodec instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Version 1 handshake and reply encoders/decoders.</summary>
    internal static class PeerProtocol
    {
        /// <summary>
        /// ReadCapabilities compares each peer entry against this with exact equality, so 1.1 is
        /// refused just like 2.0.
        /// </summary>
        internal static readonly Version Version = new Version(1, 0);

        /// <summary>Read-only mod snapshot serialized for join-time checks.</summary>
        internal static byte[] Capabilities(ProductRegistry registry)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                var products = registry.Snapshot();
                // Matches the count limit in ReadCapabilities, so a local list over 256 fails here
                // instead of on the peer.
                if (products.Count > 256)
                {
                    throw new InvalidOperationException("Too many products.");
                }
                // Written as a 4-byte Int32, which is what ReadCapabilities reads back with
                // ReadInt32.
                writer.Write(products.Count);
                foreach (var product in products)
                {
                    // Write(string) emits a 7-bit-encoded byte length followed by UTF-8 bytes, and
                    // ReadString reverses it. Every product carries the same protocol version
                    // rather than its own.
                    writer.Write(product.Id);
                    writer.Write(Version.Major);
                    writer.Write(Version.Minor);
                }
                writer.Flush();
                // Flush pushes any buffered bytes into the stream before ToArray copies them out.
                return stream.ToArray();
            }
        }

        internal static IReadOnlyList<PeerProduct> LocalProducts(ProductRegistry registry)
        {
            var products = new List<PeerProduct>();
            foreach (var metadata in registry.Snapshot())
            {
                products.Add(PeerProduct.From(metadata));
            }
            return products;
        }

        internal static byte[] CapabilitiesV2(ProductRegistry registry)
        {
            return CapabilityCodec.Encode(LocalProducts(registry));
        }

        internal static IReadOnlyList<(string Id, Version Protocol)> ReadCapabilities(byte[] bytes)
        {
            // Caps the input size before any parsing work is done.
            if (bytes.Length > 49152) // bounded defensive limit
            {
                throw new InvalidDataException();
            }
            var result = new List<(string Id, Version Protocol)>();
            var seen = new HashSet<string>();
            using var stream = new MemoryStream(bytes, false);
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                var count = reader.ReadInt32();
                if (count < 0 || count > 256)
                {
                    throw new InvalidDataException();
                }
                for (var i = 0; i < count; i++)
                {
                    var id = reader.ReadString();
                    // Length counts UTF-16 chars, not bytes. HashSet.Add returns false for a
                    // repeated id, so duplicates fail here.
                    if (id.Length > 128 || !seen.Add(id))
                    {
                        throw new InvalidDataException();
                    }
                    // A negative component makes the Version constructor throw
                    // ArgumentOutOfRangeException rather than InvalidDataException.
                    var protocol = new Version(reader.ReadInt32(), reader.ReadInt32());
                    // A peer that cannot speak our revision is refused.
                    if (protocol != Version)
                    {
                        throw new InvalidDataException("Protocol mismatch.");
                    }
                    result.Add((id, protocol));
                }
                // Trailing data after the known fields is rejected.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException();
                }
            }
            return result;
        }

        /// <summary>
        /// Layout is Int32 state, length-prefixed code string, Int32 payload length, then the raw
        /// payload bytes, which is exactly the order ReadReply expects.
        /// </summary>
        internal static byte[] Reply(OperationResult result)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write((int)result.State);
                writer.Write(result.Code);
                var bytes = result.Reply;
                // The payload limit is the same 16384 that ReadReply enforces.
                if (bytes.Length > 16384)
                {
                    throw new InvalidDataException();
                }
                writer.Write(bytes.Length);
                writer.Write(bytes);
                writer.Flush();
                return stream.ToArray();
            }
        }

        internal static OperationResult ReadReply(ProtocolFrame frame, string actor)
        {
            using var stream = new MemoryStream(frame.Payload, false);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            // The cast accepts any int, so IsDefined is what rejects unknown states.
            var state = (OperationState)reader.ReadInt32();
            if (!Enum.IsDefined(typeof(OperationState), state))
            {
                throw new InvalidDataException();
            }
            var code = reader.ReadString();
            // Code is limited to 64 chars and may not contain NUL, CR or LF.
            if (code.Length > 64 || code.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            {
                throw new InvalidDataException();
            }
            var length = reader.ReadInt32();
            // The declared length must equal the bytes left in the frame. For example, with 100
            // bytes remaining only a length of 100 passes, so truncated or padded payloads are
            // rejected.
            if (length < 0 || length > 16384 || length != stream.Length - stream.Position)
            {
                throw new InvalidDataException();
            }
            // Only the actor comes from the caller; world, epoch and request id are taken from the
            // frame.
            return new OperationResult(new RequestIdentity(actor, frame.WorldId, frame.Epoch, frame.RequestId), state, code, reader.ReadBytes(length));
        }
    }
}
