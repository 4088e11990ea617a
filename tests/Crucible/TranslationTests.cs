/*
 * Checks translation overrides read from a JSON file under the product's config folder. A valid
 * override changes the text while the game runs. An override that names an unknown key is refused
 * as a whole with a warning, keeping the last text that loaded.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Tests.Plugin;

namespace ZalraRia.Cyribex.Tests.Crucible;

[Collection(PluginCollection.Name)]
public sealed class TranslationTests
{
    private const string Token = "$cyribex_crucible_blocked_not_admin";

    [Fact]
    public void TranslationOverride_ChangesAText_AndOneWithAnUnknownKeyIsRefusedKeepingTheLastGoodText()
    {
        using var host = new PluginHost();
        // Overrides live under Cyribex, then the product, then localization, one file per language
        // name.
        string folder = Path.Combine(Paths.ConfigPath, "Cyribex", BlockedOptionText.Product, "localization");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "English.json");
        // The built-in text is checked first, so the change below is known to come from the
        // override.
        Assert.Equal("Only a server admin can change this.", Localization.instance.Localize(Token));

        File.WriteAllText(file, "{ \"schema\": 1, \"strings\": { \"blocked_not_admin\": \"Admins only.\" } }");
        // The file is picked up without a restart; the test polls with a limit of 10.
        Assert.True(InstallHost.RunUntil(() => Localization.instance.Localize(Token) == "Admins only.", 10f));

        // The bad file also changes blocked_not_admin to "Nobody." That text must not appear,
        // because one unknown key rejects the whole file.
        File.WriteAllText(file, "{ \"schema\": 1, \"strings\": { \"blocked_not_admin\": \"Nobody.\", \"no_such_text\": \"x\" } }");
        Assert.True(InstallHost.RunUntil(() => host.Log.Exists(e => e.Level == LogLevel.Warning && e.Data.ToString() ==
            "[Cyribex:crucible] translation override English: Unknown translation key in override English: no_such_text"), 10f));
        Assert.Equal("Admins only.", Localization.instance.Localize(Token));
    }
}
