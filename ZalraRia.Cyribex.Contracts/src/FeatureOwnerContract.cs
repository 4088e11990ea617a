namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.owns.{feature}` is a server-authored ownership boolean. It exposes no
/// transport topology or peer identifiers.
/// </summary>
public static class FeatureOwnerContract
{
    public const string Prefix = "cyribex.owns.";

    public const string Inventory = "inventory";
    public const string StowRow = "stow_row";
    public const string Stacks = "stacks";
    public const string ExploreRadius = "explore_radius";
    public const string EliteCreatures = "elite_creatures";
    public const string DebugBuild = "debug_build";

    public static Type DelegateType => typeof(Func<bool>);

    /// <summary>
    /// Throws on a bad name instead of building an id no validated feature could match; e.g.
    /// "stacks" gives "cyribex.owns.stacks".
    /// </summary>
    public static string Id(string feature)
    {
        if (!ValidFeature(feature))
            throw new ArgumentException("Expected a lowercase feature name.", nameof(feature));
        return Prefix + feature;
    }

    public static bool ValidFeature(string feature)
    {
        // The name must start with a lowercase letter, then use only a–z, 0–9 and underscore, up
        // to 64 characters.
        if (string.IsNullOrEmpty(feature) || feature.Length > 64 || feature[0] is < 'a' or > 'z')
            return false;
        foreach (char ch in feature)
        {
            if (ch is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '_'))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true whenever the provider answered, so a true return with on == false means
    /// "present but not owner".
    /// </summary>
    public static bool TryRead(Func<bool>? provider, out bool on)
    {
        on = false;
        if (provider is null)
            return false;
        try
        {
            on = provider();
            return true;
        }
        catch
        {
            // Reset in case the out value was partly set before the throw; a failed read never
            // reports ownership.
            on = false;
            return false;
        }
    }

    public static readonly Version ContractVersion = new(1, 0);
}
