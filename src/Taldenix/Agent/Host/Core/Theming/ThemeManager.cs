/*
 * Stores theme choices in the core settings and delegates the theme catalog (listing, refresh,
 * import, delete) to the theme store. The selected theme key lives under "theme-id" and typography
 * overrides live as serialized text under "appearance.typography". Each read loads the whole
 * settings object, and each write loads it, replaces one key and saves it back. GetAppearanceAsync
 * combines the resolved theme with the stored typography into one style. Change subscriptions
 * merge catalog events and settings changes to those two keys into a single callback behind one
 * disposable handle.
 */
using Taldenix.Agent.Host.Core.Settings;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Theming;

public sealed class ThemeManager(CoreSettings settings, ThemeStore themes) : IThemeManagement, IChangeNotifier
{
    public async Task<TypographyOverrides> GetTypographyAsync(CancellationToken cancellationToken = default)
    {
        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // Whatever Get returns for an unset key is passed to Read unchanged, so Read decides the
        // defaults for a fresh install.
        return TypographyOverrides.Read(values.Get<string>("appearance.typography"));
    }

    public async Task SetTypographyAsync(
        TypographyOverrides typography,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(typography);

        // Serializing before loading settings means a failing Write throws before any settings
        // round trip starts.
        var json = typography.Write();
        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        values.Set("appearance.typography", json);
        // The whole settings object goes back with only this key replaced.
        await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AppearanceStyle> GetAppearanceAsync(CancellationToken cancellationToken = default)
    {
        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var resolution = await themes.ResolveAsync(values.Get<string>("theme-id"), cancellationToken)
            .ConfigureAwait(false);
        var typography = TypographyOverrides.Read(values.Get<string>("appearance.typography"));
        // Error is null here; ThemePresentation builds a style with an error text only when
        // loading the appearance throws.
        return new AppearanceStyle(
            ThemeResources.Build(resolution.Theme, typography),
            resolution.Theme.Dark,
            resolution.Theme.Brand,
            Error: null,
            resolution.Theme.Name);
    }

    public async Task<ThemeResolution> GetThemeAsync(CancellationToken cancellationToken = default)
    {
        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        return await themes.ResolveAsync(values.Get<string>("theme-id"), cancellationToken)
            .ConfigureAwait(false);
    }

    public Task<IReadOnlyList<ThemeCatalogEntry>> ListThemesAsync(CancellationToken cancellationToken = default) =>
        themes.AllAsync(cancellationToken);

    public Task RefreshThemesAsync(CancellationToken cancellationToken = default) =>
        themes.RefreshAsync(cancellationToken);

    public Task<ThemeImportResult> ImportThemeAsync(string path, CancellationToken cancellationToken = default) =>
        themes.ImportAsync(path, cancellationToken);

    public async Task<ThemeDeleteResult> DeleteThemeAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var result = await themes.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
        // A delete the store did not perform returns its result unchanged and leaves settings
        // alone.
        if (!result.Deleted)
            return result;

        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // If the deleted key was the active selection, the selection falls back to
        // ThemeKeys.Default so the setting stops naming the removed theme; the comparison is
        // ordinal, so a key differing only in case is not reset.
        if (string.Equals(values.Get<string>("theme-id"), key, StringComparison.Ordinal))
        {
            values.Set("theme-id", ThemeKeys.Default);
            await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    public async Task UseThemeAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // The key is stored without checking it against the catalog; the store resolves it, known
        // or not, on the next read.
        values.Set("theme-id", key);
        await settings.SaveAsync(values, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);

        // The catalog subscription is taken first, so if the settings subscription then throws,
        // the catch disposes it and no half-built subscription is left behind.
        var catalog = await themes.SubscribeChangesAsync(callback, cancellationToken).ConfigureAwait(false);
        try
        {
            // Changes to any other setting are dropped, and the callback gets only the token, not
            // which key changed.
            var selection = await settings.SubscribeAsync(
                    (change, token) => change.Key is "theme-id" or "appearance.typography"
                        ? callback(token)
                        : ValueTask.CompletedTask,
                    cancellationToken)
                .ConfigureAwait(false);
            return new Observation(selection, catalog);
        }
        catch
        {
            await catalog.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Owns both subscriptions. DisposeAsync caches the first disposal task under the lock, so
    /// repeated or concurrent calls await the same work and each subscription is disposed once.
    /// </summary>
    private sealed class Observation(
        IAsyncDisposable selection,
        IAsyncDisposable files) : IAsyncDisposable
    {
        private readonly object gate = new();
        private Task? disposal;

        public ValueTask DisposeAsync()
        {
            lock (gate)
                return new ValueTask(disposal ??= DisposeCoreAsync());
        }

        private async Task DisposeCoreAsync()
        {
            try
            {
                // The settings subscription goes first; the finally still disposes the catalog
                // subscription if this throws.
                await selection.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                await files.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
