/*
 * Resolves capabilities that Crucible registers and reads them through the public contract
 * helpers. It also runs a resource provider from a test plugin through those contracts.
 */
using System;
using BepInEx.Bootstrap;
using Xunit;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Tests.Plugin;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

[Collection(PluginCollection.Name)]
public sealed class ContractTests
{
    [Fact]
    public void ContractReaders_ReadTheCapabilitiesCruciblePublishes()
    {
        using var host = new PluginHost();
        var capabilities = CruciblePlugin.Services.Capabilities;

        Assert.True(capabilities.TryResolve(VanillaSupportContract.Id, VanillaSupportContract.ContractVersion, out Func<int> support));
        Assert.True(VanillaSupportContract.TryRead(support, out int demand));
        // In this bare host the support demand reads as Mixed, and no vanilla peer is reported.
        Assert.Equal(VanillaSupportContract.Mixed, demand);

        Assert.True(capabilities.TryResolve(VanillaPeersContract.Id, VanillaPeersContract.ContractVersion, out Func<int> vanilla));
        Assert.True(VanillaPeersContract.TryReadAny(vanilla, out bool any));
        Assert.False(any);

        Assert.True(capabilities.TryResolve(PeerKindContract.Id, PeerKindContract.ContractVersion, out Func<long, int> kind));
        // A peer id unknown to the host reads as Unknown rather than failing.
        Assert.Equal(PeerKindContract.Unknown, PeerKindContract.Read(kind, 424242L));
    }

    [Fact]
    public void ResourceReservation_ThroughAnotherModsProvider_CommitsRollsBackAndRefusesTooMuch()
    {
        using var host = new PluginHost();
        // Loading the test plugin registers the stock capability that it provides.
        Chainloader.LoadPlugin<CrucibleLocalTestPlugin>();
        Assert.True(CruciblePlugin.Services.Capabilities.TryResolve(CrucibleLocalTestPlugin.StockCapability, new Version(1, 0),
            out IResourceProvider stock));
        var context = new ResourceContext("player", "world", "build-1");
        // The contract's own rules: a cost is a positive amount of a named item, a context names all three parts.
        Assert.Throws<ArgumentException>(() => new ResourceCost("Wood", 0));
        Assert.Throws<ArgumentException>(() => new ResourceContext("player", " ", "build-1"));

        Assert.True(stock.TryReserve(context, new[] { new ResourceCost("Wood", 6) }, out IResourceReservation held));
        // Reserving 6 leaves 4, so the stock started at 10. A further 5 is more than 4 and is
        // refused, with no reservation handed out.
        Assert.Equal(4, stock.GetAvailable(context, "Wood"));
        Assert.False(stock.TryReserve(context, new[] { new ResourceCost("Wood", 5) }, out IResourceReservation refused));
        Assert.Null(refused);
        held.Rollback();
        Assert.Equal(ReservationState.RolledBack, held.State);
        // Rollback returns the 6 reserved, so availability is back to 10.
        Assert.Equal(10, stock.GetAvailable(context, "Wood"));

        Assert.True(stock.TryReserve(context, new[] { new ResourceCost("Wood", 6) }, out IResourceReservation taken));
        taken.Commit();
        Assert.Equal(ReservationState.Committed, taken.State);
        // Commit keeps the 6 taken, so 4 stays available.
        Assert.Equal(4, stock.GetAvailable(context, "Wood"));
    }
}
