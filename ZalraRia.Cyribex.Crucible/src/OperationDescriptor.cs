using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Names an operation and its protocol. Only ids under the "cyribex." prefix are accepted,
    /// compared ordinally.
    /// </summary>
    public sealed class OperationDescriptor
    {
        public string Id { get; }
        public Version Protocol { get; }
        public OperationDescriptor(string id, Version protocol)
        { Validation.Id(id); if (!id.StartsWith("cyribex.", StringComparison.Ordinal)) throw new ArgumentException("Operation requires Cyribex namespace."); Validation.Version(protocol); Id = id; Protocol = protocol; }
    }
}
