namespace ZalraRia.Cyribex.Crucible;

using System;

/// <summary>Deterministic names that distinguish Crucible-owned children from neighbouring UI.</summary>
public static class KitChildNames
{
    /// <summary>The prefix that marks a child as retired.</summary>
    public const string RetiredPrefix = "Crucible_retired_";

    /// <summary>The retired name for a child; a name already retired is returned as it is.</summary>
    public static string Retired(string name)
        => IsRetired(name) ? name : RetiredPrefix + name;

    /// <summary>Whether this exact object was vacated by the library.</summary>
    public static bool IsRetired(string name)
        => name?.StartsWith(RetiredPrefix, StringComparison.Ordinal) == true;

    /// <summary>A retired object can no longer satisfy its former key.</summary>
    public static bool Reusable(string child, string wanted)
        => !string.IsNullOrEmpty(wanted) && string.Equals(child, wanted, StringComparison.Ordinal) && !IsRetired(child);
}
