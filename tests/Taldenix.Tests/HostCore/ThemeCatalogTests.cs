using System.IO;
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

        var partial = ThemeDocumentReader.Read(
            """{"schemaVersion":1,"theme":{"id":"mine","name":"Mine","colours":{"accent":"#ff0000"}}}""");
        var theme = ThemeResolver.Resolve(BundledThemeCatalog.Default, partial);
        Assert.Equal("#ff0000", theme.ResolvedColours()["color-primary"]);
        Assert.Equal(BundledThemeCatalog.Default.Colours["bg"], theme.ResolvedColours()["color-background"]);
        Assert.Equal(BundledThemeCatalog.Default.Dark, theme.Dark);
    }

    [Fact]
    public void ReaderRejectsUnsafeColours() =>
        Assert.Throws<InvalidDataException>(() => ThemeDocumentReader.Read(
            """{"schemaVersion":1,"theme":{"id":"x","name":"X","colours":{"bg":"red;}"}}}"""));
}
