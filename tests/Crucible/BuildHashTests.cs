/*
 * Checks that Crucible publishes a build-comparison capability whose entry for its own assembly
 * carries the SHA-256 of that assembly's file as read from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

[Collection(PluginCollection.Name)]
public sealed class BuildHashTests
{
    [Fact]
    public void BuildHashCapability_HashIsTheSha256OfTheLoadedAssemblyFile()
    {
        using var host = new PluginHost();
        Assert.True(CruciblePlugin.Services.Capabilities.TryResolve(BuildComparison.Capability, new Version(1, 0),
            out Func<IReadOnlyList<BuildEntry>> builds));
        var assembly = typeof(CruciblePlugin).Assembly;
        BuildEntry crucible = Assert.Single(builds(), e => e.Assembly == assembly.GetName().Name);
        // Convert.ToHexString produces uppercase hex, so the published hash must use the same case
        // to compare equal.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(assembly.Location))), crucible.Sha256);
    }
}
