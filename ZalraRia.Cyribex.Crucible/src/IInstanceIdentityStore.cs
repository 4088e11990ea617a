/*
 * Contract for a string key-value store that reports whether it accepts writes.
 */
namespace ZalraRia.Cyribex.Crucible;

public interface IInstanceIdentityStore
{
    bool CanWrite { get; }

    string? Read(string key);

    void Write(string key, string value);
}
