/*
 * Returns the router's yes or no for a submission, its code and, when one applies, the request's
 * current result.
 */
namespace ZalraRia.Cyribex.Crucible
{
    public sealed class RequestAdmission
    {
        internal RequestAdmission(bool accepted,string code,OperationResult result=null){Accepted=accepted;Code=code;Result=result;}
        public bool Accepted { get; }
        public string Code { get; }
        public OperationResult Result { get; }
    }
}
