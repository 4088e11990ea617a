/*
 * Drives the log command and the console filter it edits. LogCommand.Run parses the argument
 * words, changes the shared LogPolicy or ConsoleFilter, and returns the reply lines with a flag
 * saying whether anything changed. The filter then decides, per source and severity, what the
 * console shows. xUnit builds a fresh instance for each test, so every test starts with a new
 * policy and an enabled filter.
 */
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class LoggingTests
{
    readonly LogPolicy policy = new LogPolicy();
    readonly ConsoleFilter filter = new ConsoleFilter { Enabled = true };

    LogCommandResult Run(params string[] args) => LogCommand.Run(policy, filter, args);

    [Fact]
    public void LogCommand_LevelWordSetsTheGlobalLevel()
    {
        var result = Run("verbose");

        Assert.True(result.Changed);
        Assert.Equal(LogVerbosity.Verbose, policy.Level);
        Assert.Equal(new[] { "Cyribex log level is now Verbose." }, result.Lines);
    }

    [Fact]
    public void LogCommand_MistypedLevelChangesNothing()
    {
        var result = Run("verbos");

        Assert.False(result.Changed);
        // A failed parse leaves the level at its starting value, Quiet.
        Assert.Equal(LogVerbosity.Quiet, policy.Level);
        Assert.Equal(new[] { "Unknown log level 'verbos'. Use quiet, normal, verbose or debug." }, result.Lines);
    }

    [Fact]
    public void LogCommand_LevelWithProductSetsOnlyThatProductsOverride()
    {
        var result = Run("debug", "Crucible");

        Assert.True(result.Changed);
        Assert.Equal(LogVerbosity.Quiet, policy.Level);
        // The product name is matched without regard to case: the override is set as "Crucible"
        // and read back as "crucible".
        Assert.Equal(LogVerbosity.Debug, policy.LevelFor("crucible"));
    }

    [Fact]
    public void LogCommand_FilterOffDisablesTheConsoleFilter()
    {
        var result = Run("filter", "off");

        Assert.True(result.Changed);
        Assert.False(filter.Enabled);
        Assert.Equal(new[] { "Console filter is now off." }, result.Lines);
    }

    [Fact]
    public void LogCommand_FilterRuleJoinsAMultiWordSource()
    {
        var result = Run("filter", "Unity", "Log", "error");

        // Every word between "filter" and the final level word becomes the source name, so this
        // call yields "Unity Log".
        Assert.Equal(new[] { "Console shows only errors from Unity Log." }, result.Lines);
        Assert.Equal(ConsoleFilterLevel.Error, filter.LevelFor("Unity Log"));
    }

    [Fact]
    public void ConsoleFilter_DisabledFilterAllowsEverything()
    {
        filter.Set("*", ConsoleFilterLevel.None);
        // Turning the filter off overrides even a wildcard None rule.
        filter.Enabled = false;

        Assert.True(filter.Allows("Any", LogSeverity.Debug));
    }

    [Fact]
    public void ConsoleFilter_SourceRuleThenWildcardThenAll()
    {
        // Before any rule exists, Debug from any source passes. The exact rule "mod" then matches
        // "Mod" regardless of case and lets Warning and Error through but not Info. "Other" has no
        // rule of its own, falls back to the wildcard None and is blocked even at Error.
        Assert.True(filter.Allows("Mod", LogSeverity.Debug));
        filter.Set("*", ConsoleFilterLevel.None);
        filter.Set("mod", ConsoleFilterLevel.Warning);

        Assert.True(filter.Allows("Mod", LogSeverity.Error));
        Assert.True(filter.Allows("Mod", LogSeverity.Warning));
        Assert.False(filter.Allows("Mod", LogSeverity.Info));
        Assert.False(filter.Allows("Other", LogSeverity.Error));
    }

    [Fact]
    public void KnownConsoleNoise_EmbeddedListKnowsItsRule()
    {
        Assert.True(KnownConsoleNoise.Embedded.IsKnown(KnownConsoleNoise.UnitySource, NoiseSeverity.Warning, "The referenced script on this Behaviour is missing!"));
    }

    [Theory]
    [InlineData("Unity Log", NoiseSeverity.Error, "The referenced script on this Behaviour is missing!")]
    [InlineData("My Mod", NoiseSeverity.Warning, "The referenced script on this Behaviour is missing!")]
    [InlineData("Unity Log", NoiseSeverity.Warning, "The referenced script on this Behaviour is missing!\nmore")]
    [InlineData("Unity Log", NoiseSeverity.Warning, "The referenced script on this Behaviour is missing")]
    public void KnownConsoleNoise_OtherLevelSourceOrTextIsShown(string source, NoiseSeverity severity, string message)
    {
        // A match needs the source, the severity and the whole message to agree. Error instead of
        // Warning, another source, an extra line or a missing final "!" each leaves the message
        // shown.
        Assert.False(KnownConsoleNoise.Embedded.IsKnown(source, severity, message));
    }
}
