/*
 * Contract for a destination that reports a schema version, takes a backup and writes a whole
 * value dictionary.
 */
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

public interface IConversionTarget
{
    int SchemaVersion { get; }

    void Backup();

    void WriteAtomic(IReadOnlyDictionary<string, object> values);
}
