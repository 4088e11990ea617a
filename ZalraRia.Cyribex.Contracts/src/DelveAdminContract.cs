namespace ZalraRia.Cyribex.Contracts;

using System;
using System.Collections.Generic;

/// <summary>
/// Capability `cyribex.delve.admin` exposes Delve's existing server-authoritative administration
/// rendezvous. Operations and rows are Delve-owned; transport schemas, auth tokens and epoch selection
/// remain producer-owned and are deliberately absent from this extension contract.
/// </summary>
public static class DelveAdminContract
{
    public const string Id = "cyribex.delve.admin";
    public const string Status = "status";
    public const string Actions = "actions";
    public const string DryRun = "dry_run";
    public const string Request = "request";
    public const string Sites = "sites";
    public const string Nature = "nature";
    public const string Nearest = "nearest";
    public const string SurfaceNature = "surface_nature";
    public const string SurfaceResources = "surface_resources";

    /// <summary>Generous ceiling for a Delve-owned bounded server response.</summary>
    public const int MaximumLines = 4096;

    public static Type DelegateType =>
        typeof(Func<string, IReadOnlyList<string>, Tuple<bool, IReadOnlyList<string>>>);

    /// <summary>
    /// Only a non-empty operation and a non-null argument list reach the provider; the argument
    /// list itself is passed uncopied.
    /// </summary>
    public static bool TryRun(Func<string, IReadOnlyList<string>, Tuple<bool, IReadOnlyList<string>>>? provider,
        string operation, IReadOnlyList<string> arguments, out IReadOnlyList<string> lines)
    {
        lines = Array.Empty<string>();
        if (provider is null || string.IsNullOrEmpty(operation) || arguments is null)
            return false;
        Tuple<bool, IReadOnlyList<string>>? result;
        try { result = provider(operation, arguments); }
        catch { return false; }
        // A false success flag, a null list or more than 4096 lines all fail, and lines stays
        // empty rather than holding a partial result.
        if (result is null || !result.Item1 || result.Item2 is null || result.Item2.Count > MaximumLines)
            return false;
        // Every line is checked before any is exposed, so callers can use them without null
        // checks.
        foreach (string? line in result.Item2)
        {
            if (line is null)
                return false;
        }
        lines = result.Item2;
        return true;
    }

    public static readonly Version ContractVersion = new(1, 0);
}
