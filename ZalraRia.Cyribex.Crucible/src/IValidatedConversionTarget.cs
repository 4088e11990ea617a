/*
 * Extends the conversion target with a Validate step over the same value dictionary that
 * WriteAtomic takes.
 */
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible;

public interface IValidatedConversionTarget : IConversionTarget
{
    void Validate(IReadOnlyDictionary<string, object> values);
}
