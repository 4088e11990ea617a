/*
 * Exercises the request pipeline on a registry that holds one product and one echo operation.
 * Submit checks an envelope's operation, session, peer and request identity, then either queues it
 * or returns a rejection code. Drain later runs the queued handlers, and Status reports each
 * request's state and encoded reply by its identity. ProtocolFrame tests cover the wire frame that
 * carries such payloads.
 */
using System;
using System.IO;
using System.Text;
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class RequestRoutingTests
{
    /// <summary>
    /// Strings travel as UTF-8 bytes in both directions, so tests can build payloads and read
    /// replies directly.
    /// </summary>
    sealed class TextCodec : IOperationCodec<string, string>
    {
        public byte[] EncodeRequest(string request) => Encoding.UTF8.GetBytes(request);
        public string DecodeRequest(byte[] bytes) => Encoding.UTF8.GetString(bytes);
        public byte[] EncodeReply(string reply) => Encoding.UTF8.GetBytes(reply);
        public string DecodeReply(byte[] bytes) => Encoding.UTF8.GetString(bytes);
    }

    const string Echo = "cyribex.test.echo";
    static readonly Version Protocol = new Version(1, 0);
    readonly ProductRegistry services = new ProductRegistry();
    readonly SessionSnapshot session;

    public RequestRoutingTests()
    {
        var owner = services.Register(new ProductMetadata("cyribex.test", "Test", new Version(1, 0), new Version(0, 1), new Version(0, 1), MultiplayerPolicy.RequiredOnAllPeers));
        // The handler upper-cases the text and throws on "boom", which gives one success path and
        // one failure path.
        services.Operations.Register(owner, new OperationDescriptor(Echo, Protocol), new TextCodec(),
            (context, text) => text == "boom" ? throw new InvalidOperationException() : OperationExecution<string>.Success(text.ToUpperInvariant()));
        // Envelopes must carry this snapshot's SessionId, and Envelope uses it unless a test
        // passes another one.
        session = services.Sessions.Update(new SessionFacts(true, true, true, false, 0, 42, true, true));
    }

    AuthorityContext Local => new AuthorityContext(session, "local", "actor", true, true);

    RequestEnvelope Envelope(string text, string operation = Echo, string request = "r1", string sessionId = null)
        => new RequestEnvelope(operation, Protocol, 42, sessionId ?? session.SessionId, request, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Status is looked up by actor, the value 42, session id and request id, so this must match
    /// the submitting context's actor and the envelope's other fields.
    /// </summary>
    RequestIdentity Id(string request = "r1") => new RequestIdentity("actor", 42, session.SessionId, request);

    [Fact]
    public void Submit_QueuesARegisteredOperation_AndDrainRunsItsHandler()
    {
        var admission = services.Requests.Submit(Local, Envelope("hi"));

        Assert.True(admission.Accepted);
        // Submit only queues the request; the handler runs only once Drain is called.
        Assert.Equal(OperationState.Queued, services.Requests.Status(Id()).State);
        services.Requests.Drain();
        var status = services.Requests.Status(Id());
        Assert.Equal(OperationState.Succeeded, status.State);
        Assert.Equal("HI", Encoding.UTF8.GetString(status.Reply));
    }

    [Fact]
    public void Submit_RejectsAnUnknownOperation()
    {
        var admission = services.Requests.Submit(Local, Envelope("hi", "cyribex.test.missing"));

        Assert.False(admission.Accepted);
        Assert.Equal("OperationUnavailable", admission.Code);
    }

    [Fact]
    public void Submit_RejectsAnEnvelopeFromAnotherSession()
    {
        Assert.Equal("SessionUnavailable", services.Requests.Submit(Local, Envelope("hi", sessionId: "stale")).Code);
    }

    [Fact]
    public void Submit_RemotePeerNeedsAVerifiedProduct()
    {
        // Peer "7" is remote, and Submit refuses it until the session records that peer as
        // verified for the owning product at the operation's protocol version.
        var remote = new AuthorityContext(session, "7", "actor", false);

        Assert.Equal("PeerUnsupported", services.Requests.Submit(remote, Envelope("hi")).Code);
        services.Sessions.Peers.RecordVerified(session, "7", "cyribex.test", Protocol);
        Assert.True(services.Requests.Submit(remote, Envelope("hi")).Accepted);
    }

    [Fact]
    public void Submit_RepeatedRequestIdReturnsTheStoredResult_OrAConflictForOtherContent()
    {
        services.Requests.Submit(Local, Envelope("hi"));

        var again = services.Requests.Submit(Local, Envelope("hi"));
        var other = services.Requests.Submit(Local, Envelope("ho"));

        // Reusing a request id with the same payload returns the stored result as "Existing". A
        // different payload under that id is refused as a conflict.
        Assert.True(again.Accepted);
        Assert.Equal("Existing", again.Code);
        Assert.False(other.Accepted);
        Assert.Equal("IdentityConflict", other.Code);
    }

    [Fact]
    public void Drain_AThrowingHandlerRejectsTheRequest()
    {
        services.Requests.Submit(Local, Envelope("boom"));
        services.Requests.Drain();

        var status = services.Requests.Status(Id());
        Assert.Equal(OperationState.Rejected, status.State);
        // Drain catches the handler's exception and records a rejection instead of rethrowing.
        Assert.Equal("HandlerFailed", status.Code);
    }

    [Fact]
    public void Status_OfAnUnknownRequestIsRejected()
    {
        var status = services.Requests.Status(Id("never"));

        Assert.Equal(OperationState.Rejected, status.State);
        // An id that was never submitted reports Rejected with "UnknownRequest" rather than
        // throwing.
        Assert.Equal("UnknownRequest", status.Code);
    }

    [Fact]
    public void ProtocolFrame_RoundTripsThroughEncodeAndDecode()
    {
        // The negative world id and the byte payload must both come back unchanged after Encode
        // and Decode.
        var frame = ProtocolFrame.Decode(new ProtocolFrame(FrameKind.Request, -5, "epoch", "r1", Echo, new byte[] { 1, 2, 3 }).Encode());

        Assert.Equal(FrameKind.Request, frame.Kind);
        Assert.Equal(-5, frame.WorldId);
        Assert.Equal(("epoch", "r1", Echo), (frame.Epoch, frame.RequestId, frame.OperationId));
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Payload);
    }

    [Fact]
    public void ProtocolFrame_DecodeRejectsAnotherMagic()
    {
        var bytes = new ProtocolFrame(FrameKind.Probe, 1, "", "", "", Array.Empty<byte>()).Encode();
        // Flipping every bit of the first byte breaks the frame's leading magic, which Decode
        // checks.
        bytes[0] ^= 0xFF;

        Assert.Throws<InvalidDataException>(() => ProtocolFrame.Decode(bytes));
    }

    [Fact]
    public void ProtocolFrame_DecodeRejectsTrailingBytes()
    {
        var bytes = new ProtocolFrame(FrameKind.Probe, 1, "", "", "", Array.Empty<byte>()).Encode();
        // One extra zero byte after a complete frame is refused, so a frame must fill its buffer
        // exactly.
        Array.Resize(ref bytes, bytes.Length + 1);

        Assert.Throws<InvalidDataException>(() => ProtocolFrame.Decode(bytes));
    }
}
