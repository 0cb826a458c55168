using Microsoft.Data.Sqlite;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Locates the session database's directory through host configuration and the shared data
/// store, which restoration may switch between per-user data and a restored location without
/// rebuilding the host. The directory is owned and watched once, when the database is opened;
/// switching keeps both locations owned, because sessions belong to every operation and one of
/// them may still be serving.
/// </summary>
internal sealed class SessionDatabase : IDisposable, IDataStoreHolder {
    public SessionDatabase(
        SessionStoreOptions options,
        SessionStoreOwnership ownership,
        ISessionStore store,
        DataStoreLocations dataStore,
        SessionContextFactory contexts) {
        this.options = options;
        this.ownership = ownership;
        this.store = store;
        this.dataStore = dataStore;
        this.contexts = contexts;
    }

    /// <summary>
    /// Starts locating the directory, once, and returns the same directory to every caller.
    /// A location given in configuration wins over <paramref name="returningTo"/> — restoration
    /// backing out must not undo an explicit override, and such an override is never switched
    /// away.
    /// </summary>
    internal Task<string> LocateAsync(string? returningTo, CancellationToken cancellationToken) {
        // The first caller's returningTo and cancellation token decide the location for everyone;
        // later arguments are ignored.
        lock (gate)
            return located ??= LocateOnceAsync(returningTo, cancellationToken);
    }

    /// <summary>
    /// The main database file. Only after the location has been resolved.
    /// </summary>
    internal string File => SqliteSessionStoreRegistration.FileFor(Located);

    /// <summary>
    /// Locates, takes ownership of and initializes the database, once.
    /// </summary>
    internal Task OpenAsync(CancellationToken cancellationToken) {
        lock (gate)
            return opened ??= OpenOnceAsync(cancellationToken);
    }

    public void Dispose() {
        // Read once so the check and the file name refer to the same located task.
        var location = located;
        if (location is { IsCompletedSuccessfully: true }) {
            // Clearing the pool for this connection string closes idle pooled handles to the file;
            // a database never located has none.
            using var connection = new SqliteConnection(SqliteSessionStoreRegistration.ConnectionString(options, File));
            SqliteConnection.ClearPool(connection);
        }

        ownership.Dispose();
    }

    /// <summary>
    /// Replaces the process's handles: waits for the host's own borrowings to end, closes the
    /// pooled connections and disposes every owned watcher. Already-served responses remain
    /// readable through their open streams, which hold their own file handles; further host
    /// reads wait at the context factory.
    /// </summary>
    public async ValueTask ReleaseAsync(CancellationToken cancellationToken) {
        // Borrowings end before the pool is cleared, otherwise a live context could return a
        // connection to the pool afterwards.
        await contexts.CloseAsync(cancellationToken).ConfigureAwait(false);
        var location = located;
        if (location is { IsCompletedSuccessfully: true }) {
            using var connection = new SqliteConnection(SqliteSessionStoreRegistration.ConnectionString(options, File));
            SqliteConnection.ClearPool(connection);
        }

        // Releases every owned location, since one operation may still have been serving from the
        // other.
        ownership.ReleaseAll();
    }

    /// <summary>
    /// Points at the currently resolved location, watches it and releases the handles of every
    /// location that is no longer needed.
    /// </summary>
    public async ValueTask ReopenAsync(CancellationToken cancellationToken) {
        if (located is { IsCompletedSuccessfully: true }) {
            // An isolated location came from configuration and is kept; otherwise the data store
            // is asked again, since restoration may have switched it.
            var current = isolated
                ? directory
                : await HostDataStore.GetUserDirectoryAsync(dataStore, Feature, cancellationToken).ConfigureAwait(false);
            // The first acquired directory is the one used from here on.
            directory = ownership.AcquireDirectories(current)[0];
            options.Location = directory;
            // Replaces the located task, so File and Located name the new directory.
            lock (gate)
                located = Task.FromResult(directory);
        }

        // Runs even when nothing was located, so a close is always undone.
        contexts.Open();
    }

    private string Located =>
        located is { IsCompletedSuccessfully: true }
            ? directory!
            : throw new InvalidOperationException("The session database is not located yet.");

    private async Task<string> LocateOnceAsync(string? returningTo, CancellationToken cancellationToken) {
        // Continues outside the caller's lock.
        await Task.Yield();
        // Decided from configuration before options.Location is overwritten below, so later
        // lookups treat only an explicit setting as isolated.
        isolated = !string.IsNullOrWhiteSpace(options.Location);
        var current = isolated
            ? options.Location!
            : returningTo ?? await HostDataStore.GetUserDirectoryAsync(dataStore, Feature, cancellationToken).ConfigureAwait(false);
        directory = ownership.AcquireDirectories(current)[0];
        options.Location = directory;
        return directory;
    }

    private async Task OpenOnceAsync(CancellationToken cancellationToken) {
        // Locates with no return location, so a restore that locates first decides where the
        // database opens.
        await LocateAsync(null, cancellationToken).ConfigureAwait(false);
        await store.InitializeAsync(cancellationToken).ConfigureAwait(false);
    }

    internal const string Feature = "sessions";

    private readonly Lock gate = new();
    private readonly SessionStoreOptions options;
    private readonly SessionStoreOwnership ownership;
    private readonly ISessionStore store;
    private readonly DataStoreLocations dataStore;
    private readonly SessionContextFactory contexts;
    private Task<string>? located;
    private Task? opened;
    private string? directory;
    private bool isolated;
}
