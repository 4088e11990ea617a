using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// The displayable refusal a server sends a refused peer, with a code that also appears in
    /// the server's log.
    /// </summary>
    public sealed class RefusalNotice
    {
        /// <summary>
        /// Decode rejects any other format value. Raising this breaks older readers, which fail
        /// with NotSupportedException.
        /// </summary>
        public const int Format = 1;
        public const int MaxLines = 64;
        public const int MaxLineLength = 512;
        public const int MaxBytes = 32768;

        /// <summary>
        /// Codes are exactly six lowercase letters or digits, for example "k3x9q2". Decode
        /// re-checks the code through this constructor.
        /// </summary>
        private static readonly Regex CodePattern = new Regex("^[a-z0-9]{6}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The second argument makes invalid UTF-8 throw DecoderFallbackException instead of being
        /// replaced silently. Decode maps that exception to InvalidDataException.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        public RefusalNotice(string code, IEnumerable<string> lines)
        {
            if (code == null || !CodePattern.IsMatch(code))
                throw new ArgumentException("Refusal codes are six characters a-z0-9.", nameof(code));
            var listed = (lines ?? throw new ArgumentNullException(nameof(lines))).ToList();
            if (listed.Count == 0 || listed.Count > MaxLines)
                throw new ArgumentException("A refusal names 1 to " + MaxLines.ToString() + " reasons.", nameof(lines));
            foreach (string line in listed)
            {
                // Forbidding CR, LF and NUL keeps each reason to one line within Message, which
                // joins the lines with "\n".
                if (string.IsNullOrWhiteSpace(line) || line.Length > MaxLineLength || line.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                    throw new ArgumentException("Refusal lines are single non-empty lines of at most " + MaxLineLength.ToString() + " characters.", nameof(lines));
            }
            Code = code;
            Lines = listed.AsReadOnly();
        }

        public string Code { get; }
        public IReadOnlyList<string> Lines { get; }

        /// <summary>
        /// Shape: reason lines, then a closing line naming the code. A single reason "x" with code
        /// "abc123" gives "x\nRefusal code abc123; the same code is in the server's log."
        /// </summary>
        public string Message =>
            string.Join("\n", Lines) + "\nRefusal code " + Code + "; the same code is in the server's log.";

        public static RefusalNotice From(PeerClassVerdict verdict, string code)
        {
            if (verdict == null) throw new ArgumentNullException(nameof(verdict));
            // Only refused verdicts carry lines. The constructor still rejects an empty or
            // oversized list.
            if (verdict.Admit) throw new ArgumentException("An admitted verdict has no refusal notice.", nameof(verdict));
            return new RefusalNotice(code, verdict.RefusalLines);
        }

        public byte[] Encode()
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so the stream can still be measured and copied after the
                // writer flushes on dispose.
                using (var writer = new BinaryWriter(stream, Utf8, true))
                {
                    // Layout: Int32 format, length-prefixed code, Int32 count, then each line
                    // length-prefixed. Decode reads the fields in this order.
                    writer.Write(Format);
                    writer.Write(Code);
                    writer.Write(Lines.Count);
                    foreach (string line in Lines)
                        writer.Write(line);
                }
                // 64 lines of 512 characters can exceed 32768 bytes as UTF-8. This check enforces
                // the cap the decoder also applies.
                if (stream.Length > MaxBytes)
                    throw new InvalidOperationException("Refusal notice exceeds bounds.");
                return stream.ToArray();
            }
        }

        public static RefusalNotice Decode(byte[] bytes)
        {
            // Four bytes is the minimum needed to read the format field.
            if (bytes == null || bytes.Length < 4 || bytes.Length > MaxBytes)
                throw new InvalidDataException("Refusal notice exceeds bounds.");
            try
            {
                using (var stream = new MemoryStream(bytes, false))
                using (var reader = new BinaryReader(stream, Utf8))
                {
                    int format = reader.ReadInt32();
                    // A newer format escapes as NotSupportedException rather than
                    // InvalidDataException. The catch below does not wrap it, so callers can tell
                    // "update" apart from "corrupt".
                    if (format > Format)
                        throw new NotSupportedException("Refusal notice format " + format.ToString() + " is newer than this Crucible understands; update Crucible.");
                    if (format != Format)
                        throw new InvalidDataException("Unknown refusal notice format.");
                    string code = reader.ReadString();
                    int count = reader.ReadInt32();
                    // The count is bounded before the list is allocated, so a hostile count cannot
                    // force a large allocation.
                    if (count < 1 || count > MaxLines)
                        throw new InvalidDataException("Invalid refusal line count.");
                    var lines = new List<string>(count);
                    for (int i = 0; i < count; i++)
                        lines.Add(reader.ReadString());
                    // Trailing bytes are rejected, so every accepted payload decodes from exactly
                    // one encoding.
                    if (stream.Position != stream.Length)
                        throw new InvalidDataException("Trailing refusal data.");
                    return new RefusalNotice(code, lines);
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is ArgumentException
                || ex is DecoderFallbackException || ex is FormatException)
            {
                throw new InvalidDataException("Malformed refusal notice.", ex);
            }
        }
    }

    /// <summary>The client side of a join: the verdict on the server's list and the answer to send.</summary>
    public sealed class PeerJoinClient
    {
        internal PeerJoinClient(PeerClassVerdict verdict, byte[] answer, string problem)
        {
            Verdict = verdict;
            Answer = answer;
            Problem = problem;
        }

        public PeerClassVerdict Verdict { get; }
        public byte[] Answer { get; }
        public string Problem { get; }
    }

    /// <summary>The server side of a join: admitted unless a refusal notice is set.</summary>
    public sealed class PeerJoinServer
    {
        internal PeerJoinServer(PeerClassVerdict verdict, RefusalNotice notice, string problem, IReadOnlyList<PeerProduct> clientProducts = null)
        {
            Verdict = verdict;
            Notice = notice;
            Problem = problem;
            ClientProducts = clientProducts;
        }

        public bool Admit => Notice == null;
        public PeerClassVerdict Verdict { get; }
        public IReadOnlyList<PeerProduct> ClientProducts { get; }
        public RefusalNotice Notice { get; }
        public string Problem { get; }
    }

    public static class PeerJoin
    {
        public const string UnreadableAnswer = "Crucible could not read this client's product list; update Crucible on both sides.";

        /// <summary>
        /// On a decode failure, Verdict and Answer are null and Problem explains why. Otherwise
        /// Problem is null, and Answer is null when the handshake is off.
        /// </summary>
        public static PeerJoinClient Client(IEnumerable<PeerProduct> local, byte[] greeting, bool handshakeOn)
        {
            if (local == null) throw new ArgumentNullException(nameof(local));
            CapabilitySet server;
            try
            {
                // A null greeting throws ArgumentNullException, which is not caught below.
                server = CapabilityCodec.Decode(greeting ?? throw new ArgumentNullException(nameof(greeting)));
            }
            catch (NotSupportedException ex)
            {
                return new PeerJoinClient(null, null, ex.Message);
            }
            catch (InvalidDataException ex)
            {
                return new PeerJoinClient(null, null, "The server's product list could not be read: " + ex.Message);
            }
            // The list is materialised once so that evaluation and encoding see the same products.
            var products = local.ToList();
            return new PeerJoinClient(
                PeerClassPolicy.Evaluate(server.Products, products),
                handshakeOn ? CapabilityCodec.Encode(products) : null,
                null);
        }

        public static PeerJoinServer Server(IEnumerable<PeerProduct> local, byte[] answer, Func<string> newCode)
        {
            if (local == null) throw new ArgumentNullException(nameof(local));
            if (answer == null) throw new ArgumentNullException(nameof(answer));
            if (newCode == null) throw new ArgumentNullException(nameof(newCode));
            CapabilitySet client;
            try
            {
                client = CapabilityCodec.Decode(answer);
            }
            catch (NotSupportedException ex)
            {
                // A newer format admits the peer with a Problem note, because the versions cannot
                // be checked.
                return new PeerJoinServer(null, null, "Client answered with a newer product list format; versions unverified (" + ex.Message + ")");
            }
            catch (InvalidDataException)
            {
                // An unreadable answer is refused with a fresh code and no verdict.
                return new PeerJoinServer(null, new RefusalNotice(newCode(), new[] { UnreadableAnswer }), null);
            }
            // Answers in formats below 2 are admitted without evaluation and without a problem
            // note.
            if (client.FormatVersion < 2)
                return new PeerJoinServer(null, null, null);
            PeerClassVerdict verdict = PeerClassPolicy.Evaluate(local, client.Products);
            if (!verdict.Admit)
                return new PeerJoinServer(verdict, RefusalNotice.From(verdict, newCode()), null);
            // ClientProducts is set only on an evaluated admission.
            return new PeerJoinServer(verdict, null, null, client.Products);
        }
    }
}
