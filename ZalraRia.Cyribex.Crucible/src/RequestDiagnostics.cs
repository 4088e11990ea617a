/*
 * Counts router work by state. Recovering items also count as Pending, because RecoveryRequired is
 * not terminal.
 */
namespace ZalraRia.Cyribex.Crucible
{
    public sealed class RequestDiagnostics
    {
        internal RequestDiagnostics(int pending,int terminal,int recovering){Pending=pending;Terminal=terminal;Recovering=recovering;}
        public int Pending { get; }
        public int Terminal { get; }
        public int Recovering { get; }
        public override string ToString()=>$"Pending={Pending}; Terminal={Terminal}; Recovering={Recovering}";
    }
}
