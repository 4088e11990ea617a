/*
 * Checks an admin command's arguments and passes a copy of them to a game-supplied delegate. A
 * null provider, an empty array, a null argument or a thrown exception all give false.
 */
namespace ZalraRia.Cyribex.Contracts;

using System;

/// <summary>
/// Capability `cyribex.admin.command` exposes only the game-side admin command rendezvous.
/// </summary>
public static class AdminCommandContract
{
    public const string Id = "cyribex.admin.command";

    public static Type DelegateType => typeof(Func<string[], bool>);

    public static bool TryRun(Func<string[], bool>? provider, params string[] args)
    {
        if (provider is null || args is null || args.Length == 0)
            return false;
        foreach (string? arg in args)
        {
            if (arg is null)
                return false;
        }

        // The provider gets a clone, so writes to it never reach the caller's array. Any exception
        // it throws reads as a refused command.
        try { return provider((string[])args.Clone()); }
        catch { return false; }
    }

    public static readonly Version ContractVersion = new(1, 0);
}
