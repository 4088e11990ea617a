/*
 * Runs Crucible inside a game install host. It checks that stats counted before achievements were
 * tracked are copied into achievements when the character spawns and when the configured resync
 * key is pressed. Once the character has used devcommands, they are no longer copied.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

[Collection(PluginCollection.Name)]
public sealed class AchievementTests
{
    /// <summary>
    /// The profile stores stats as floats, but the reports carry whole counts.
    /// </summary>
    private static KeyValuePair<PlayerStatType, uint> Jumps(uint count) => new(PlayerStatType.Jumps, count);

    [Fact]
    public void StatResync_OnSpawn_ByTheResyncKey_AndRefusedAfterDevcommands()
    {
        using var install = new InstallHost();
        install.SetConfig(CruciblePlugin.Guid, "Achievements", "ResyncKey", "F9");
        // Jumps the game counted while achievements were not tracked, saved with the character.
        Game.instance.GetPlayerProfile().m_playerStats[0].m_stats[PlayerStatType.Jumps] = 3f;
        Game.instance.SavePlayerProfile();

        // The restart spawns the character again, and that copies the saved 3 jumps.
        install.Host.Restart();
        Assert.Contains(Jumps(3), Achievements.s_reportedStats);

        Game.instance.GetPlayerProfile().m_playerStats[0].m_stats[PlayerStatType.Jumps] = 5f;
        InstallHost.Press(KeyCode.F9);
        Assert.Contains(Jumps(5), Achievements.s_reportedStats);

        install.Host.Run("devcommands");
        Game.instance.GetPlayerProfile().m_playerStats[0].m_stats[PlayerStatType.Jumps] = 7f;
        InstallHost.Press(KeyCode.F9);
        // After devcommands, pressing the key copies nothing and logs the reason instead.
        Assert.DoesNotContain(Jumps(7), Achievements.s_reportedStats);
        Assert.Contains(install.Host.Log, e => (string)e.Data == "[Cyribex:Crucible] This character has used cheats, so past stats are not copied to achievements.");
    }
}
