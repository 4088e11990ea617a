namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.explore.radius` publishes Explore's per-player radius as one Float32 factor.
/// </summary>
public static class ExploreRadiusContract
{
    public const string Id = "cyribex.explore.radius";

    /// <summary>Explore's neutral server-published factor.</summary>
    public const float NeutralFactor = 1f;

    /// <summary>Explore's largest effective factor after all of its own clamps.</summary>
    public const float MaximumFactor = 16f;

    public static Type DelegateType => typeof(Func<float>);

    /// <summary>
    /// Zero is refused because a factor of zero would collapse the radius; the accepted range is
    /// (0, 16].
    /// </summary>
    public static bool Valid(float factor) =>
        !float.IsNaN(factor) && !float.IsInfinity(factor) &&
        factor > 0f && factor <= MaximumFactor;

    public static bool TryRead(Func<float>? provider, out float factor)
    {
        // On any failure the out value is the neutral 1, so a caller that ignores the return still
        // applies no change.
        factor = NeutralFactor;
        if (provider is null)
            return false;

        float raw;
        try { raw = provider(); }
        catch { return false; }
        if (!Valid(raw))
            return false;
        factor = raw;
        return true;
    }

    /// <summary>
    /// Use this when a missing or bad provider should simply mean "no change".
    /// </summary>
    public static float ReadFactor(Func<float>? provider) => TryRead(provider, out float factor) ? factor : NeutralFactor;

    public static readonly Version ContractVersion = new(1, 0);
}
