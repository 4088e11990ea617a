/*
 * Checks hotkey chords end to end: parsing text into a main key plus modifiers, the press rules
 * that decide from key-down and key-held predicates whether a chord fires, and the short labels
 * shown for a chord. Every chord comes through the Chord helper, so a parse failure stops the test
 * at once.
 */
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using Xunit;

namespace ZalraRia.Cyribex.Tests.Core;

public class HotkeyTests
{
    /// <summary>
    /// The assert sits inside the helper, so a bad chord text fails right here and never yields a
    /// default chord.
    /// </summary>
    static HotkeyChord Chord(string text) { Assert.True(HotkeyChord.TryParse(text, out var chord)); return chord; }

    static readonly HotkeyChord AltCtrlF = Chord("F + LeftAlt + LeftControl");

    [Fact]
    public void TryParse_FirstKeyIsMainAndTheRestAreModifiers()
    {
        Assert.Equal("F", AltCtrlF.Main);
        // The modifiers come back in the order they were written after the main key.
        Assert.Equal(new[] { "LeftAlt", "LeftControl" }, AltCtrlF.Modifiers);
    }

    [Fact]
    public void TryParse_NoneIsTheEmptyChord()
    {
        Assert.Same(HotkeyChord.None, Chord("None"));
        Assert.True(HotkeyChord.None.IsNone);
    }

    [Theory]
    [InlineData("F + Hyper")]
    [InlineData("F + F")]
    [InlineData(" ")]
    public void TryParse_RefusesUnknownRepeatedOrMissingKeys(string text)
    {
        Assert.False(HotkeyChord.TryParse(text, out _));
    }

    /// <summary>
    /// Only the single key named by down counts as pressed this frame. Held is a comma list, so
    /// "LeftAlt,LeftControl" holds exactly those two keys.
    /// </summary>
    static bool Pressed(HotkeyChord chord, bool typing, string down, string held)
        => HotkeyRules.Pressed(chord, typing, key => key == down, key => held.Split(',').Contains(key));

    [Theory]
    [InlineData(false, "F", "LeftAlt,LeftControl", true)]
    [InlineData(true, "F", "LeftAlt,LeftControl", false)]
    [InlineData(false, "G", "LeftAlt,LeftControl", false)]
    [InlineData(false, "F", "LeftAlt", false)]
    [InlineData(false, "F", "LeftAlt,LeftControl,RightShift", false)]
    public void Pressed_NeedsMainDownExactlyItsModifiersHeldAndNoTyping(bool typing, string down, string held, bool expected)
    {
        // Row by row: typing blocks the chord, another main key fails, a missing modifier fails,
        // and an extra held RightShift fails. The held modifier set must therefore match exactly.
        Assert.Equal(expected, Pressed(AltCtrlF, typing, down, held));
    }

    [Fact]
    public void Pressed_AModifierMainKeyDoesNotVetoItself()
    {
        Assert.True(Pressed(Chord("LeftShift"), false, "LeftShift", "LeftShift"));
    }

    [Fact]
    public void Held_IgnoresExtraModifiers()
    {
        // Every key except Space reads as held, so both modifiers and all extras are down, and
        // Held still answers true.
        Assert.True(HotkeyRules.Held(AltCtrlF, false, key => key != "Space"));
    }

    [Theory]
    [InlineData("F + LeftAlt + LeftControl", "Alt+Ctrl+F")]
    [InlineData("Alpha1 + RightShift", "Shift+1")]
    [InlineData("LeftArrow + LeftCommand", "Command+LeftArrow")]
    [InlineData("None", "")]
    public void KeyLabels_ShortensModifiersAndDigitNames(string text, string label)
    {
        Assert.Equal(label, KeyLabels.Short(Chord(text)));
    }
}
