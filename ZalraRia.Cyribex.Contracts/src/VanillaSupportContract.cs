namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.admission.vanillasupport` publishes Startling's server admission demand.
///
/// It asserts nothing about Startling's own settings, version or transport. A missing identity,
/// missing delegate or out-of-set integer presents as ClientRequired.
/// </summary>
public static class VanillaSupportContract
{
    public const string Id = "cyribex.admission.vanillasupport";

    public const int ClientRequired = 0;
    public const int Mixed = 1;
    public const int ServerOnlyCapable = 2;

    public static Type DelegateType => typeof(Func<int>);

    /// <summary>
    /// Only 0, 1 and 2 are accepted; any other integer fails and leaves ClientRequired.
    /// </summary>
    public static bool Valid(int support) => support >= ClientRequired && support <= ServerOnlyCapable;

    public static bool TryRead(Func<int>? provider, out int support)
    {
        // The fallback is the strictest demand, ClientRequired, so a broken provider never loosens
        // admission.
        support = ClientRequired;
        if (provider is null)
            return false;
        int raw;
        try { raw = provider(); }
        catch { return false; }
        if (!Valid(raw))
            return false;
        support = raw;
        return true;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
