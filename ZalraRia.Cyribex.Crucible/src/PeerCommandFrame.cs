/*
 * Defines the binary frame that peers exchange for a command, plus a reply payload format carried
 * inside Reply frames. The constructor validates kind, world, identity texts and per-kind payload
 * bounds. Decode rebuilds a frame through that constructor, so decoded frames and frames built
 * locally follow the same rules. Reply packs an OperationResult after checking that it answers the
 * request, and ReadReply unpacks it again under the frame's own identity. PeerCommandLease reports
 * whether a looked-up command is still live by calling back into its registry.
 */
using System;
using System.IO;
using System.Text;

namespace ZalraRia.Cyribex.Crucible;

public sealed class PeerCommandFrame
{
    private const int Magic = 0x50434D44; // PCMD
    /// <summary>
    /// Throwing on invalid bytes makes malformed UTF-8 in a received frame fail to decode instead
    /// of turning into replacement characters; no byte order mark is written.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly byte[] payload;
    public PeerCommandFrameKind Kind { get; }
    public long WorldId { get; }
    public string Epoch { get; }
    public string TargetPeerId { get; }
    public string ConnectionId { get; }
    public string CorrelationId { get; }
    public string CommandId { get; }
    public Version Protocol { get; }
    /// <summary>
    /// Returns a fresh copy on each read, so callers cannot change the stored bytes.
    /// </summary>
    public byte[] Payload => (byte[])payload.Clone();

    public PeerCommandFrame(PeerCommandFrameKind kind, long world, string epoch, string target, string connection,
        string correlation, string command, Version protocol, byte[] payload)
    {
        if (!Enum.IsDefined(typeof(PeerCommandFrameKind), kind)) throw new ArgumentException("Unknown owner frame.");
        if (world == 0) throw new ArgumentException("Missing owner world.");
        RequestIdentity.IdentityText(epoch); RequestIdentity.IdentityText(target); RequestIdentity.IdentityText(connection);
        TextBound(correlation); TextBound(command); Validation.Version(protocol);
        // Bind and Bound frames carry no correlation or command, so both must be empty; other
        // kinds need a valid correlation id and a command id that OperationDescriptor accepts.
        if (kind is PeerCommandFrameKind.Bind or PeerCommandFrameKind.Bound)
        {
            if (correlation.Length != 0 || command.Length != 0)
                throw new ArgumentException("Unexpected binding application identity.");
        }
        else { RequestIdentity.IdentityText(correlation); new OperationDescriptor(command, protocol); }
        // Payload ceilings by kind: Reply 49152 bytes, Request 16384, and 0 for any other kind, so
        // Bind and Bound frames must have an empty payload.
        var max = kind == PeerCommandFrameKind.Reply ? 49_152 : kind == PeerCommandFrameKind.Request ? 16_384 : 0;
        if (payload is null || payload.Length > max) throw new ArgumentException("Owner frame payload exceeds bounds.");
        Kind = kind; WorldId = world; Epoch = epoch; TargetPeerId = target; ConnectionId = connection; CorrelationId = correlation;
        CommandId = command; Protocol = protocol; this.payload = (byte[])payload.Clone();
    }

    private static void TextBound(string value)
    {
        // Allows an empty string, which Bind and Bound frames need for correlation and command.
        if (value is null || value.Length > 128 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            throw new ArgumentException("Invalid owner wire text.");
    }
    private static void WriteText(BinaryWriter writer, string value)
    {
        // The length prefix is the UTF-8 byte count, not the char count.
        var bytes = Utf8.GetBytes(value); writer.Write(bytes.Length); writer.Write(bytes);
    }
    private static string ReadText(BinaryReader reader)
    {
        var length = reader.ReadInt32();
        // A prefix of 512 bytes is enough for any text of 128 chars. The length is also checked
        // against the bytes left, so a bad prefix fails before any read.
        if (length < 0 || length > 512 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Invalid owner text length.");
        var value = Utf8.GetString(reader.ReadBytes(length));
        TextBound(value);
        return value;
    }

    public byte[] Encode()
    {
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Utf8, true))
        {
            // Header: a magic number, two fixed ints 1 and 0, the kind and the world; Decode reads
            // the same order and rejects any other value in the first three fields.
            writer.Write(Magic); writer.Write(1); writer.Write(0); writer.Write((int)Kind); writer.Write(WorldId);
            WriteText(writer, Epoch); WriteText(writer, TargetPeerId); WriteText(writer, ConnectionId); WriteText(writer, CorrelationId);
            // Only Major and Minor are written, so build and revision do not cross the wire.
            WriteText(writer, CommandId); writer.Write(Protocol.Major); writer.Write(Protocol.Minor);
            writer.Write(payload.Length); writer.Write(payload);
        }
        return memory.ToArray();
    }

    public static PeerCommandFrame Decode(byte[] bytes)
    {
        // 65536 bytes bounds the whole encoded frame.
        if (bytes is null || bytes.Length > 65_536) throw new ArgumentException("Owner frame exceeds bounds.");
        using var memory = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(memory, Utf8);
        if (reader.ReadInt32() != Magic || reader.ReadInt32() != 1 || reader.ReadInt32() != 0)
            throw new InvalidDataException("Unsupported owner wire protocol.");
        // The cast does not check the value; the constructor rejects kinds that are not defined.
        var kind = (PeerCommandFrameKind)reader.ReadInt32();
        var world = reader.ReadInt64();
        var epoch = ReadText(reader); var target = ReadText(reader); var connection = ReadText(reader);
        var correlation = ReadText(reader); var command = ReadText(reader);
        var protocol = new Version(reader.ReadInt32(), reader.ReadInt32());
        var length = reader.ReadInt32();
        // The payload must end exactly at the end of the input, so trailing or missing bytes fail;
        // the constructor then applies the ceilings for each kind.
        if (length < 0 || length > 49_152 || length != memory.Length - memory.Position)
            throw new InvalidDataException("Invalid owner payload length.");
        return new PeerCommandFrame(kind, world, epoch, target, connection, correlation, command, protocol, reader.ReadBytes(length));
    }

    public static PeerCommandFrame Reply(PeerCommandFrame request, OperationResult result)
    {
        var identity = result.Identity;
        // The result's identity must match the request's target, world, epoch and correlation, so
        // a reply can only answer the request it names.
        if (identity.ActorId != request.TargetPeerId || identity.WorldId != request.WorldId ||
            identity.SessionId != request.Epoch || identity.RequestId != request.CorrelationId)
            throw new ArgumentException("Owner reply identity mismatch.");
        var reply = result.Reply;
        if (reply.Length > 16_384 || !Enum.IsDefined(typeof(OperationState), result.State))
            throw new ArgumentException("Invalid owner reply.");
        // The code must pass both the wire text rule and the non-blank, at most 64 chars rule that
        // ReadReply applies.
        TextBound(result.Code);
        if (string.IsNullOrWhiteSpace(result.Code) || result.Code.Length > 64) throw new ArgumentException("Invalid owner result code.");
        using var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, Utf8, true))
        {
            // ReadReply reads this layout: state, length-prefixed code, reply length, reply bytes.
            // At most 4 + 4 + code bytes + 4 + 16384 bytes, which stays under the 49152-byte Reply
            // ceiling. Flush puts buffered bytes into the stream before ToArray.
            writer.Write((int)result.State); WriteText(writer, result.Code); writer.Write(reply.Length); writer.Write(reply);
            writer.Flush();
            return new PeerCommandFrame(PeerCommandFrameKind.Reply, request.WorldId, request.Epoch, request.TargetPeerId,
                request.ConnectionId, request.CorrelationId, request.CommandId, request.Protocol, memory.ToArray());
        }
    }

    public OperationResult ReadReply()
    {
        if (Kind != PeerCommandFrameKind.Reply) throw new InvalidDataException("Expected owner reply.");
        using var memory = new MemoryStream(payload, false);
        using var reader = new BinaryReader(memory, Utf8);
        var state = (OperationState)reader.ReadInt32();
        if (!Enum.IsDefined(typeof(OperationState), state)) throw new InvalidDataException("Invalid owner state.");
        var code = ReadText(reader);
        if (string.IsNullOrWhiteSpace(code) || code.Length > 64) throw new InvalidDataException("Invalid owner code.");
        var length = reader.ReadInt32();
        if (length < 0 || length > 16_384 || length != memory.Length - memory.Position ||
            (state != OperationState.Succeeded && length != 0)) throw new InvalidDataException("Invalid owner reply length.");
        // The identity is rebuilt from the frame's own fields, the same fields Reply checked.
        return new OperationResult(new RequestIdentity(TargetPeerId, WorldId, Epoch, CorrelationId), state, code, reader.ReadBytes(length));
    }
}

public sealed class PeerCommandLease
{
    private readonly System.Func<bool> active;
    internal PeerCommandLease(System.Func<bool> active) { this.active = active; }
    /// <summary>
    /// The callback is evaluated on each read, so the lease can turn false after it was handed out.
    /// </summary>
    public bool IsActive => active();
}
