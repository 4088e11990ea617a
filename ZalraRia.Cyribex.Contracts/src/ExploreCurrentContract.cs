namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.explore.current` carries Explore's current radius. Consumers may use it only
/// for their own server-authored protection.
/// </summary>
public static class ExploreCurrentContract
{
    public const string Id = "cyribex.explore.current";

    /// <summary>Largest radius a provider may report.</summary>
    public const float MaximumRadius = 10000f;

    public static Type DelegateType => typeof(Func<float>);

    /// <summary>
    /// Unlike the radius factor, zero is a valid radius here; the accepted range is [0, 10000].
    /// </summary>
    public static bool Valid(float radius) =>
        !float.IsNaN(radius) && !float.IsInfinity(radius) &&
        radius >= 0f && radius <= MaximumRadius;

    public static bool TryRead(Func<float>? provider, out float radius)
    {
        // On failure radius is 0, which a caller cannot tell from a real zero without checking the
        // return value.
        radius = 0f;
        if (provider is null)
            return false;
        float raw;
        try { raw = provider(); }
        catch { return false; }
        if (!Valid(raw))
            return false;
        radius = raw;
        return true;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
