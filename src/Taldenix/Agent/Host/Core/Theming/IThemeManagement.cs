/*
 * Declares the host's asynchronous theme operations: reading the resolved current theme and
 * appearance, listing and refreshing the catalogue, selecting, importing or deleting a theme, and
 * reading or replacing typography overrides. A theme is selected or deleted by its key and
 * imported from a file path, and change notification comes through the inherited IChangeNotifier.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>
/// The host's theme port.
/// </summary>
public interface IThemeManagement : IChangeNotifier
{
    Task<ThemeResolution> GetThemeAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ThemeCatalogEntry>> ListThemesAsync(CancellationToken cancellationToken = default);

    Task RefreshThemesAsync(CancellationToken cancellationToken = default);

    Task UseThemeAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Import and delete return result objects describing their outcome, while selecting a theme
    /// returns no value.
    /// </summary>
    Task<ThemeImportResult> ImportThemeAsync(string path, CancellationToken cancellationToken = default);

    Task<ThemeDeleteResult> DeleteThemeAsync(string key, CancellationToken cancellationToken = default);

    Task<TypographyOverrides> GetTypographyAsync(CancellationToken cancellationToken = default);

    Task SetTypographyAsync(TypographyOverrides typography, CancellationToken cancellationToken = default);

    Task<AppearanceStyle> GetAppearanceAsync(CancellationToken cancellationToken = default);
}
