using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Resolves a plugin's storage through the owning session and its worktree: temporary work, conversation-owned data, and project
/// persistence.
/// </summary>
/// <remarks>
/// Attaches to a saved project only by the ID supplied at acquisition. User state does not depend on a current project.
/// </remarks>
/// <param name="manager">The session graph owning projects and conversations.</param>
/// <param name="generation">Bounds the operations this handle performs.</param>
/// <param name="settings">Supplies the configured temporary-storage location.</param>
/// <param name="locations">The recorded location descriptor, whose update lock makes acquisition and relocation mutually atomic.</param>
internal sealed class PluginDataStore(
    ICoreSessions manager,
    PluginGenerationLifetime generation,
    CoreSettings settings,
    DataStoreLocations locations) : IDataStore
{
    /// <inheritdoc />
    public async Task<string> GetSharedTemporaryDirectoryAsync(CancellationToken cancellationToken = default)
    {
        // Temporary storage depends on the configured location rather than on any project, so no
        // location lock is taken.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        string root = await settings.ReadDefaultTempLocationAsync(operation.Token).ConfigureAwait(false);
        return PluginTemporaryStore.Ensure(root, generation.PluginId, null);
    }

    /// <inheritdoc />
    public async Task<string> GetDirectoryAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // An empty GUID is rejected here because it would never match a worker and would fall
        // through to a session lookup that cannot succeed.
        if (owner.Id == Guid.Empty)
        {
            throw new ArgumentException("A data store needs an actual owner.", nameof(owner));
        }

        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // A null authority resolves the owner without plugin scoping; a non-null worker selects
        // the worker's workspace, and otherwise the owner is read as a session.
        var worker = await manager.GetBackgroundWorkerAsync(owner.Id, null, operation.Token).ConfigureAwait(false);
        string workspace = worker is null
            ? (await manager.ReadSessionSnapshotAsync(owner.Id, operation.Token).ConfigureAwait(false)).WorkingDirectory
            : WorkerFolder(worker);

        return FeatureDataStore.Ensure(workspace, generation.PluginId);
    }

    /// <inheritdoc />
    public async Task<string> GetProjectDirectoryAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A data store needs a project ID.", nameof(projectId));
        }

        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // An archived project counts as missing, as the message says, so no store is created for
        // it.
        var project = await manager.GetProjectAsync(projectId, operation.Token).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The project does not exist or is archived.");

        // Recorded under the update lock and re-read inside it, so the folder resolves from the location this call recorded or from one
        // whose relocation move already carried this one — never half of a move.
        using var scope = await locations.EnterAsync(generation, operation.Token).ConfigureAwait(false);
        // The project store is recorded before the location is read, so a relocation that runs
        // after this lock is released moves this store as well.
        await locations
            .RecordProjectStoreAsync(project.Id, generation.PluginId, project.WorkingDirectory, operation.Token)
            .ConfigureAwait(false);
        string? location = await locations.ReadLocationAsync(operation.Token).ConfigureAwait(false);
        // With no recorded location, the store lives inside the project's working directory
        // instead of under the stored location.
        return location is not null
            ? FeatureDataStore.EnsureProject(location, project.Id, generation.PluginId)
            : FeatureDataStore.Ensure(project.WorkingDirectory, generation.PluginId);
    }

    /// <inheritdoc />
    public async Task<string> GetUserDirectoryAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // The lock keeps the root from being read partway through a relocation.
        using var scope = await locations.EnterAsync(generation, operation.Token).ConfigureAwait(false);
        string root = await locations.ReadRootAsync(operation.Token).ConfigureAwait(false);
        return FeatureDataStore.EnsureUser(root, generation.PluginId);
    }

    /// <inheritdoc />
    public async ValueTask<IPluginRegistration> HoldAsync(
        IDataStoreHolder holder,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(holder);

        // Fails early when the generation is already fenced, before any lock is waited on.
        generation.ThrowIfFenced();
        // The hold is abandoned if either the caller cancels or the generation's lifetime ends
        // during acquisition.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime);
        var registration = await locations.HoldAsync(
                generation,
                generation.PluginId,
                holder,
                reason => generation.DisableSelfAsync(reason, CancellationToken.None),
                linked.Token)
            .ConfigureAwait(false);
        // If the generation retires between acquiring and owning the hold, the registration is
        // disposed here so it is not left outstanding.
        if (!generation.TryOwnResource(registration))
        {
            await registration.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException("The plugin generation is retiring.");
        }

        return registration;
    }

    private static string WorkerFolder(BackgroundWorkerSnapshot worker)
    {
        // Only a workspace that is Ready and has a canonical path can be used; every other
        // acquisition state throws.
        if (worker.Workspace is { Acquisition: WorkerWorkspaceAcquisitionState.Ready, CanonicalPath: { } path })
        {
            return path;
        }

        throw new InvalidOperationException("The worker's workspace is not ready.");
    }
}
