/*
 * Checks custom skills registered through CyribexSkills. A raised level must be saved with the
 * player profile and come back after a host restart. A second registration of the same skill id by
 * another product must be refused with a message naming the first owner.
 */
using System;
using BepInEx;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

/// <summary>A mod with one custom skill, registered in Awake and released in OnDestroy.</summary>
[BepInPlugin(Guid, "Skill test mod", "1.0.0")]
public sealed class SkillMod : BaseUnityPlugin
{
    public const string Guid = "cyribex.tests.skills";
    /// <summary>
    /// Static, so the test reaches the skill of the plugin instance that exists after a restart.
    /// OnDestroy disposes it, and the new Awake registers it again.
    /// </summary>
    internal static CyribexSkill Skill;

    private void Awake() => Skill = CyribexSkills.Register(new SkillDefinition(Guid, "cyribex_tinkering", "Tinkering", "Making small things."));

    private void OnDestroy() => Skill?.Dispose();
}

[Collection(PluginCollection.Name)]
public sealed class SkillTests
{
    [Fact]
    public void CustomSkill_RaisedLevelIsSavedWithTheCharacter_AndLoadedAfterARestart()
    {
        using var install = new InstallHost(typeof(SkillMod));
        // Three raises of 2 leave a local level of 2, so the level is not the plain sum of the
        // raises.
        for (int i = 0; i < 3; i++) SkillMod.Skill.Raise(2f);
        float raised = SkillMod.Skill.Local();
        Assert.Equal(2f, raised);

        // The profile is saved before the restart, so the level read afterwards comes from the
        // saved character.
        Game.instance.SavePlayerProfile();
        install.Host.Restart();

        Assert.Equal(raised, SkillMod.Skill.Local());
    }

    [Fact]
    public void CustomSkill_ASecondRegistrationOfTheSameIdIsRefused()
    {
        using var install = new InstallHost(typeof(SkillMod));

        // Only the skill id matches the first registration; the product id and texts differ, and
        // the call is still refused.
        var refused = Assert.Throws<InvalidOperationException>(() =>
            CyribexSkills.Register(new SkillDefinition("cyribex.tests.other", "cyribex_tinkering", "Tinkerer", "")));

        Assert.Equal("The skill cyribex_tinkering is already registered by cyribex.tests.skills.", refused.Message);
    }
}
