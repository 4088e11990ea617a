/*
 * Encodes and decodes bounded binary frames. Each frame holds a fixed header, an integer kind, a
 * world ID, three length-prefixed UTF-8 texts, and a length-prefixed payload. Decode checks the
 * header and every length against the remaining bytes, then builds the frame through the
 * validating constructor. RequestIdentity gives ordinal value equality for correlating requests.
 * RequestEnvelope validates its fields and copies payload bytes on the way in and out, so callers
 * cannot change stored data.
 */
namespace ZalraRia.Cyribex.Crucible;

using System;
using System.IO;
using System.Text;

public sealed class ProtocolFrame
{
    private readonly byte[] payload;
    public FrameKind Kind{get;}
    public long WorldId{get;}
    public string Epoch{get;}
    public string RequestId{get;}
    public string OperationId{get;}
    /// <summary>
    /// Each read returns a fresh copy, so callers cannot change the frame's bytes.
    /// </summary>
    public byte[] Payload=>(byte[])payload.Clone();
    /// <summary>
    /// No byte-order mark is emitted, and invalid byte sequences throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new(false,true);
    public ProtocolFrame(FrameKind kind,long world,string epoch,string request,string operation,byte[] payload)
    {
        if(!Enum.IsDefined(typeof(FrameKind),kind)) throw new ArgumentException("Unknown frame.");
        TextBound(epoch); TextBound(request); TextBound(operation);
        if(payload==null||payload.Length>49152) throw new ArgumentException("Frame payload exceeds bounds.");
        Kind=kind;WorldId=world;Epoch=epoch;RequestId=request;OperationId=operation;this.payload=(byte[])payload.Clone();
    }
    private static void TextBound(string value) { if(value==null||value.Length>128||value.IndexOfAny(new[]{'\0','\r','\n'})>=0) throw new ArgumentException("Invalid wire text."); }
    private static void WriteText(BinaryWriter writer,string value) { var bytes=Utf8.GetBytes(value); writer.Write(bytes.Length); writer.Write(bytes); }
    /// <summary>
    /// The byte length is capped at 512 and checked against the remaining stream before reading.
    /// TextBound then rechecks the decoded text against its 128-character limit.
    /// </summary>
    private static string ReadText(BinaryReader reader) { var size=reader.ReadInt32(); if(size<0||size>512||size>reader.BaseStream.Length-reader.BaseStream.Position) throw new InvalidDataException("Invalid text length."); var value=Utf8.GetString(reader.ReadBytes(size)); TextBound(value); return value; }
    public byte[] Encode()
    {
        using var memory=new MemoryStream();
        // The writer leaves the stream open so ToArray can still read it after the writer is
        // disposed. Every length prefix is a 4-byte integer written by the writer.
        using (var writer=new BinaryWriter(memory,Utf8,true)) { writer.Write(0x43525543); writer.Write(1); writer.Write(0); writer.Write((int)Kind); writer.Write(WorldId); WriteText(writer,Epoch); WriteText(writer,RequestId); WriteText(writer,OperationId); writer.Write(payload.Length); writer.Write(payload); }
        return memory.ToArray();
    }
    public static ProtocolFrame Decode(byte[] bytes)
    {
        if(bytes==null||bytes.Length>65536) throw new ArgumentException("Frame exceeds bounds.");
        using var memory=new MemoryStream(bytes,false); using var reader=new BinaryReader(memory,Utf8);
        if(reader.ReadInt32()!=0x43525543||reader.ReadInt32()!=1||reader.ReadInt32()!=0) throw new InvalidDataException("Unsupported wire protocol.");
        // Kind is not checked here. An undefined kind is rejected by the constructor with
        // ArgumentException instead of InvalidDataException.
        var kind=(FrameKind)reader.ReadInt32(); var world=reader.ReadInt64(); var epoch=ReadText(reader); var request=ReadText(reader); var operation=ReadText(reader);
        // The payload must end exactly at the end of the buffer, so trailing bytes make the frame
        // invalid.
        var size=reader.ReadInt32(); if(size<0||size>49152||size!=memory.Length-memory.Position) throw new InvalidDataException("Invalid payload length.");
        return new ProtocolFrame(kind,world,epoch,request,operation,reader.ReadBytes(size));
    }
}
public sealed class RequestIdentity: IEquatable<RequestIdentity>
{
    public string ActorId{get;}
    public long WorldId{get;}
    public string SessionId{get;}
    public string RequestId{get;}
    public RequestIdentity(string actor,long world,string session,string request)
    {
        IdentityText(actor);IdentityText(session);IdentityText(request);if(world==0)throw new ArgumentException("Missing world identity.");
        ActorId=actor;WorldId=world;SessionId=session;RequestId=request;
    }
    internal static void IdentityText(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>128||value.IndexOfAny(new[]{'\r','\n','\0'})>=0)throw new ArgumentException("Invalid correlation identity.");}
    /// <summary>
    /// All four parts must match, and the strings compare ordinally.
    /// </summary>
    public bool Equals(RequestIdentity? other)=>other!=null&&ActorId==other.ActorId&&WorldId==other.WorldId&&SessionId==other.SessionId&&RequestId==other.RequestId;
    public override bool Equals(object? obj)=>Equals(obj as RequestIdentity);
    public override int GetHashCode()=>((((ActorId.GetHashCode()*397)^WorldId.GetHashCode())*397)^SessionId.GetHashCode())*397^RequestId.GetHashCode();
}
public sealed class RequestEnvelope
{
    private readonly byte[] payload;
    public string OperationId{get;}public Version Protocol{get;}public long WorldId{get;}public string SessionId{get;}public string RequestId{get;}
    /// <summary>
    /// PayloadLength reads the stored array directly, so size checks avoid the copy that Payload
    /// makes.
    /// </summary>
    public byte[] Payload=>(byte[])payload.Clone();public int PayloadLength=>payload.Length;
    public RequestEnvelope(string operation,Version protocol,long world,string session,string request,byte[] payload)
    {
        Validation.Id(operation);Validation.Version(protocol);RequestIdentity.IdentityText(session);RequestIdentity.IdentityText(request);
        OperationId=operation;Protocol=protocol;WorldId=world;SessionId=session;RequestId=request;this.payload=(byte[])(payload??throw new ArgumentNullException(nameof(payload))).Clone();
    }
    /// <summary>
    /// Matches only when every field and every payload byte are equal. The router uses this to tell
    /// a resubmission from an identity conflict.
    /// </summary>
    internal bool Same(RequestEnvelope other)=>OperationId==other.OperationId&&Protocol==other.Protocol&&WorldId==other.WorldId&&SessionId==other.SessionId&&RequestId==other.RequestId&&SameBytes(payload,other.payload);
    private static bool SameBytes(byte[] a,byte[] b){if(a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;}
}
