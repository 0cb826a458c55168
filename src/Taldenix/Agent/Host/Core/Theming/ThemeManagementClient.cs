/*
 * Forwards theme management calls through a core service handle to the themes plugin and keeps the
 * host usable when that service is unavailable. Reads go through ReadAsync and fall back to
 * bundled defaults. Import and delete return a failure result with a message, and refresh does
 * nothing. UseThemeAsync and SetTypographyAsync have no fallback, so the unavailable exception
 * reaches their callers. Change subscriptions go straight to ThemeNotifications, not through the
 * handle.
 */
namespace Taldenix.Agent.Host.Core.Theming;
public sealed class ThemeManagementClient(
    Taldenix.Agent.Host.Core.Plugins.CoreServiceHandle<IThemeManagement> themes,
    ThemeNotifications notifications) : IThemeManagement, IChangeNotifier
{
    public ValueTask<System.IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default) => notifications.SubscribeChangesAsync(callback, cancellationToken);
    /// <summary>
    /// When the service is absent, the bundled default theme is reported under the builtin default
    /// key.
    /// </summary>
    public Task<ThemeResolution> GetThemeAsync(CancellationToken cancellationToken = default) => ReadAsync(static (service, token) => new ValueTask<ThemeResolution>(service.GetThemeAsync(token)), new ThemeResolution(BundledThemeCatalog.Default, ThemeKeys.Default), cancellationToken);
    /// <summary>
    /// The fallback catalog holds a single entry, the bundled default.
    /// </summary>
    public Task<IReadOnlyList<ThemeCatalogEntry>> ListThemesAsync(CancellationToken cancellationToken = default) => ReadAsync(static (service, token) => new ValueTask<IReadOnlyList<ThemeCatalogEntry>>(service.ListThemesAsync(token)), [new(ThemeKeys.Default, BundledThemeCatalog.Default, null)], cancellationToken);
    public async Task RefreshThemesAsync(CancellationToken cancellationToken = default)
    {
        // An unavailable service makes refresh a silent no-op, while other failures still
        // propagate.
        try { await themes.InvokeAsync(static (service, token) => new ValueTask(service.RefreshThemesAsync(token)), cancellationToken).ConfigureAwait(false); }
        catch (Taldenix.Agent.Host.Core.Plugins.CoreServiceUnavailableException) { }
    }
    /// <summary>
    /// Without the service, typography reads as TypographyOverrides.Empty and appearance as the
    /// bundled default style.
    /// </summary>
    public Task<TypographyOverrides> GetTypographyAsync(CancellationToken cancellationToken = default) => ReadAsync(static (service, token) => new ValueTask<TypographyOverrides>(service.GetTypographyAsync(token)), TypographyOverrides.Empty, cancellationToken);
    public Task<AppearanceStyle> GetAppearanceAsync(CancellationToken cancellationToken = default) => ReadAsync(static (service, token) => new ValueTask<AppearanceStyle>(service.GetAppearanceAsync(token)), BundledThemeCatalog.DefaultStyle, cancellationToken);
    /// <summary>
    /// This lambda captures key, so unlike the read delegates it cannot be static.
    /// </summary>
    public Task UseThemeAsync(string key, CancellationToken cancellationToken = default) => themes.InvokeAsync((service, token) => new ValueTask(service.UseThemeAsync(key, token)), cancellationToken).AsTask();
    public async Task<ThemeImportResult> ImportThemeAsync(string path, CancellationToken cancellationToken = default)
    {
        try { return await themes.InvokeAsync((service, token) => new ValueTask<ThemeImportResult>(service.ImportThemeAsync(path, token)), cancellationToken).ConfigureAwait(false); }
        catch (Taldenix.Agent.Host.Core.Plugins.CoreServiceUnavailableException) { return new ThemeImportResult(null, "Themes is not available, so the theme was not imported."); }
    }
    public async Task<ThemeDeleteResult> DeleteThemeAsync(string key, CancellationToken cancellationToken = default)
    {
        try { return await themes.InvokeAsync((service, token) => new ValueTask<ThemeDeleteResult>(service.DeleteThemeAsync(key, token)), cancellationToken).ConfigureAwait(false); }
        catch (Taldenix.Agent.Host.Core.Plugins.CoreServiceUnavailableException) { return new ThemeDeleteResult(false, "Themes is not available, so the theme was not deleted."); }
    }
    public Task SetTypographyAsync(TypographyOverrides typography, CancellationToken cancellationToken = default) => themes.InvokeAsync((service, token) => new ValueTask(service.SetTypographyAsync(typography, token)), cancellationToken).AsTask();
    /// <summary>
    /// Only CoreServiceUnavailableException becomes the absent value. Cancellation and any other
    /// exception from the service reach the caller.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<IThemeManagement, CancellationToken, ValueTask<T>> read, T absent, CancellationToken cancellationToken)
    {
        try { return await themes.InvokeAsync(read, cancellationToken).ConfigureAwait(false); }
        catch (Taldenix.Agent.Host.Core.Plugins.CoreServiceUnavailableException) { return absent; }
    }
}
