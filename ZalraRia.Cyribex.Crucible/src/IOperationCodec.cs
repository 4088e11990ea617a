/*
 * Contract that turns a request type and a reply type into byte arrays and back.
 */
namespace ZalraRia.Cyribex.Crucible;

public interface IOperationCodec<TRequest, TReply>
{
    byte[] EncodeRequest(TRequest request);

    TRequest DecodeRequest(byte[] bytes);

    byte[] EncodeReply(TReply reply);

    TReply DecodeReply(byte[] bytes);
}
