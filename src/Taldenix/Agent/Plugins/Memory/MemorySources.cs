using Taldenix.Memory.Contracts;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

/// <summary>The memory sources document ("memory.sources") over the Search service's sources and processing settings.</summary>
internal sealed class MemorySources(MemoryConnection connection) : IMemorySourcesAdministration
{
    public async Task<IReadOnlyList<MemorySourceView>> ListAsync(CancellationToken cancellationToken)
        => [.. Value(await connection.Current.ListAsync(cancellationToken).ConfigureAwait(false)).Sources
            .Select(source => new MemorySourceView(source, [.. source.Coverage.Select(item => item.Reason is null ? item.State.ToString() : $"{item.State}: {item.Reason}")]))];

    public ValueTask<IAsyncDisposable> SubscribeAsync(Func<CancellationToken, ValueTask> changed, CancellationToken cancellationToken)
    {
        var client = connection.Current;
        var watching = new CancellationTokenSource();
        var loop = WatchAsync(client, changed, watching.Token);
        return ValueTask.FromResult<IAsyncDisposable>(new Watch(watching, loop));
    }

    /// <summary>A draft folder source with a new identity, saved so the editor works on a revision the service holds.</summary>
    public async Task<SourceRevision> AddDraftAsync(CancellationToken cancellationToken)
        => Value(await connection.Current.SaveAsync(new SourceChange(Guid.NewGuid(),
            new SourceRegistration(Guid.NewGuid(), string.Empty, RegisteredSourceKind.Folder, string.Empty, null, new([], []), true),
            null, new([], [])), cancellationToken).ConfigureAwait(false));

    public async Task<SourceRevision> SaveAsync(MemorySourceEdit edit, CancellationToken cancellationToken)
    {
        var client = connection.Current;
        var current = Value(await client.ListAsync(cancellationToken).ConfigureAwait(false)).Sources
            .FirstOrDefault(source => source.Registration.SourceId == edit.SourceId)
            ?? throw new KeyNotFoundException($"The source {edit.SourceId} does not exist.");
        var registration = current.Registration with
        {
            Name = edit.Name,
            RootPath = current.Registration.Kind == RegisteredSourceKind.FileSystem ? edit.RootPath : current.Registration.RootPath,
            Exclusions = edit.Exclusions,
            Draft = false,
        };
        return Value(await client.SaveAsync(new SourceChange(Guid.NewGuid(), registration, edit.ExpectedRevision, edit.RemoveExclusions),
            cancellationToken).ConfigureAwait(false));
    }

    public async Task RemoveAsync(SourceRemoval removal, CancellationToken cancellationToken)
        => Value(await connection.Current.RemoveAsync(Guid.NewGuid(), removal, cancellationToken).ConfigureAwait(false));

    public async Task<MemoryProcessingView> ReadProcessingAsync(CancellationToken cancellationToken)
    {
        var client = connection.Current;
        return new(Value(await client.ReadAsync(cancellationToken).ConfigureAwait(false)),
            Value(await client.ListEnginesAsync(cancellationToken).ConfigureAwait(false)));
    }

    public async Task<IReadOnlyList<string>> ListLanguagesAsync(CancellationToken cancellationToken)
        => Value(await connection.Current.ListLanguagesAsync(cancellationToken).ConfigureAwait(false));

    public async Task<ProcessingConfiguration> SaveLanguagesAsync(long expectedRevision, IReadOnlyList<string> add, IReadOnlyList<string> remove, CancellationToken cancellationToken)
        => Value(await connection.Current.SaveAsync(new ProcessingChange(Guid.NewGuid(), expectedRevision, add, remove), cancellationToken).ConfigureAwait(false));

    /// <summary>install, cancel or remove, as the processing document's engine rows offer them.</summary>
    public async Task<ProcessingEngineStatus> ActOnEngineAsync(ProcessingEngineKind kind, string action, CancellationToken cancellationToken)
    {
        var client = connection.Current;
        return Value(await (action switch
        {
            "install" => client.InstallEngineAsync(kind, cancellationToken),
            "cancel" => client.CancelEngineInstallAsync(kind, cancellationToken),
            "remove" => client.RemoveEngineAsync(kind, cancellationToken),
            _ => throw new ArgumentException(action + " is not an engine action: use install, cancel or remove."),
        }).ConfigureAwait(false));
    }

    /// <summary>A refused request surfaces as an exception carrying the service's message.</summary>
    private static T Value<T>(StorageReply<T> reply) => reply.Error is { } error
        ? throw new InvalidOperationException(error.Message ?? error.Kind.ToString())
        : reply.Value!;

    private static async Task WatchAsync(SearchClient client, Func<CancellationToken, ValueTask> changed, CancellationToken token)
    {
        try
        {
            await foreach (var _ in client.WatchChangesAsync(token).ConfigureAwait(false))
            {
                await changed(token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private sealed class Watch(CancellationTokenSource watching, Task loop) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await watching.CancelAsync().ConfigureAwait(false);
            await loop.ConfigureAwait(false);
            watching.Dispose();
        }
    }
}
