/*
 * Checks the bundled theme catalog, the theme document reader and resolver, and the ThemeStore
 * that lists built-in and file themes. A partial theme document is resolved over the default
 * theme, so the colours it leaves out and its dark flag come from the base. The reader refuses a
 * colour value that carries extra characters such as "red;}", and the store imports a file theme
 * while leaving out a broken file in the same folder.
 */
using System.IO;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Theming;
using Xunit;

namespace Taldenix.Tests.HostCore;

public class ThemeCatalogTests
{
    [Fact]
    public void BundledCatalogLoadsAndResolvesThemesOnTheBaseline()
    {
        Assert.Equal(["liminal", "daylight"], BundledThemeCatalog.Themes.Select(theme => theme.Id));
        Assert.Equal("builtin:liminal", ThemeKeys.Default);
        Assert.True(BundledThemeCatalog.DefaultStyle.Resources.ContainsKey("color-background"));
        // Each of these names must have a matching .brush resource in the default style.
        Assert.All(["prompt-card-rule", "prompt-choice", "choice-selected", "choice-recommended"],
            name => Assert.Contains(name + ".brush", BundledThemeCatalog.DefaultStyle.Resources.Keys));

        var partial = ThemeDocumentReader.Read(
            """{"schemaVersion":1,"theme":{"id":"mine","name":"Mine","colours":{"accent":"#ff0000"}}}""");
        var theme = ThemeResolver.Resolve(BundledThemeCatalog.Default, partial);
        // The accent given in the document becomes color-primary.
        Assert.Equal("#ff0000", theme.ResolvedColours()["color-primary"]);
        // bg was not given, so color-background falls back to the default theme's bg.
        Assert.Equal(BundledThemeCatalog.Default.Colours["bg"], theme.ResolvedColours()["color-background"]);
        Assert.Equal(BundledThemeCatalog.Default.Dark, theme.Dark);
    }

    [Fact]
    public void ReaderRejectsUnsafeColours() =>
        Assert.Throws<InvalidDataException>(() => ThemeDocumentReader.Read(
            """{"schemaVersion":1,"theme":{"id":"x","name":"X","colours":{"bg":"red;}"}}}"""));

    [Fact]
    public async Task StoreImportsAThemeAndSkipsAnInvalidFile()
    {
        // Installs the probe from DriverStoreTests into RegularFile before the store touches theme
        // files.
        Taldenix.Agent.Host.Core.Agent.Tools.RegularFile.UseProbe(new DriverStoreTests.Probe());
        string home = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string themes = Path.Combine(home, "themes");
            Directory.CreateDirectory(themes);
            // An empty object has no theme, so this file must not appear in the listing.
            File.WriteAllText(Path.Combine(themes, "broken.json"), "{}");
            string source = Path.Combine(home, "Dusk.json");
            File.WriteAllText(source, """{"schemaVersion":1,"theme":{"id":"dusk","name":"Dusk","dark":true}}""");
            var locations = new SettingsLocations(home);
            using var store = new ThemeStore(new CoreSettings(new JsonSettingsProvider(locations), locations), locations, new ThemeLocations(themes));

            var imported = await store.ImportAsync(source);

            // The built-in keys come first, and the imported theme is keyed by its file name,
            // Dusk.json, not by its id dusk.
            Assert.Equal(["builtin:liminal", "builtin:daylight", "file:Dusk.json"], (await store.AllAsync()).Select(entry => entry.Key));
            Assert.Equal("Dusk", (await store.ResolveAsync("file:Dusk.json")).Theme.Name);
            // A key naming a file that does not exist resolves to the default built-in theme.
            Assert.Equal("builtin:liminal", (await store.ResolveAsync("file:gone.json")).Key);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }
}
