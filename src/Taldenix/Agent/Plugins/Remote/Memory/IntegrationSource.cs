/*
 * Serves a remote peer's Memory requests by turning link messages into calls on an imported
 * memory-sources administration service and sending back remote view objects. Integration builds
 * one MemoryHandler per Create call. HandleAsync dispatches on the message type, and every reply
 * goes through ReplyAsync, which carries the request's Id. A watch request lazily creates one
 * shared change subscription whose callback notifies the change watch holding the watching peers.
 * DisposeAsync tears down the watch and then that subscription.
 */
namespace Taldenix.Agent.Plugins.Remote.Memory;

using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Remote;
using Taldenix.Agent.Remote;
using Taldenix.Memory.Contracts;
using Taldenix.Search.Contracts;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

public sealed class Integration : IRemoteIntegration
    {
    public IRemoteParentHandler Create(PluginContext context, RemoteLink link, IRemoteLinkedFiles linkedFiles,
        IRemoteSignIns signIns, IRemoteTransfers transfers, ILogger logger)
        {
        ArgumentNullException.ThrowIfNull(context);
        // Each handler gets its own watch, semaphore and subscription; TimeProvider.System gives
        // the watch real clock time.
        return new MemoryHandler(context.Services.Import<IMemorySourcesAdministration>(
            "taldenix.memory", "memory.sources"),
            link, TimeProvider.System, logger);
        }
    }

sealed class MemoryHandler(IMemorySourcesAdministration memory, RemoteLink link,
    TimeProvider time, ILogger logger): IRemoteParentHandler, System.IAsyncDisposable
    {
    /// <summary>
    /// Holds the peers added by memory.watch and is told of every change through Changed.
    /// </summary>
    readonly RemoteChangeWatch watch = new(link, "memory.changed", time, logger);
    /// <summary>
    /// Lets only one caller run SubscribeAsync at a time, so concurrent watch requests create a
    /// single subscription.
    /// </summary>
    readonly SemaphoreSlim subscribing = new(1, 1);
    /// <summary>
    /// Null until the first watch request, and set back to null by DisposeAsync.
    /// </summary>
    System.IAsyncDisposable? subscription;

   public async System.Threading.Tasks.Task HandleAsync(string from, RemoteMessage message,
        CancellationToken cancellationToken)
        {
        switch(message.Type)
            {
            case "memory.list":
                IReadOnlyList<MemorySourceView> views = await memory.ListAsync(cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "memory",
                    new RemoteMemorySources([.. views.Select(Source)]), cancellationToken).ConfigureAwait(false);
                break;

            case "memory.watch":
                // Subscribing comes before adding the peer, so if it throws, the peer is not
                // recorded and no ok is sent.
                await SubscribeAsync(cancellationToken).ConfigureAwait(false);
                watch.Add(from);
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                break;

            case "memory.unwatch":
                // The subscription is kept even when no watchers remain; only DisposeAsync
                // releases it.
                watch.Remove(from);
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                break;

            case "memory.draft":
                // The new draft's id and revision are returned as a memory.source reply.
                await RevisionAsync(from, message, await memory.AddDraftAsync(cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);
                break;

            case "memory.save":
                RemoteMemorySave save = message.Read<RemoteMemorySave>();
                // A whitespace-only name is rejected; otherwise the name is trimmed, so "  Notes "
                // is saved as "Notes".
                if(string.IsNullOrWhiteSpace(save.Name))
                    throw new System.ArgumentException("A source needs a name.");
                SourceRevision saved = await memory.SaveAsync(new MemorySourceEdit(save.SourceId, save.ExpectedRevision,
                    save.Name.Trim(), save.RootPath, Exclusions(save.Exclusions),
                    Exclusions(save.RemoveExclusions)), cancellationToken).ConfigureAwait(false);
                await RevisionAsync(from, message, saved, cancellationToken).ConfigureAwait(false);
                break;

            case "memory.remove":
                RemoteMemoryRemove remove = message.Read<RemoteMemoryRemove>();
                await memory.RemoveAsync(new SourceRemoval(remove.SourceId,
                    remove.Revision), cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "ok", RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
                break;

            case "memory.processing":
                MemoryProcessingView processing = await memory.ReadProcessingAsync(cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "memory.processing",
                    new RemoteMemoryProcessing(Configuration(processing.Configuration), [.. processing.Engines.Select(Engine)]),
                    cancellationToken).ConfigureAwait(false);
                break;

            case "memory.languages":
                await ReplyAsync(from, message, "memory.languages",
                    new RemoteMemoryLanguages(await memory.ListLanguagesAsync(cancellationToken).ConfigureAwait(false)),
                    cancellationToken).ConfigureAwait(false);
                break;

            case "memory.languages.save":
                RemoteMemoryLanguagesSave languages = message.Read<RemoteMemoryLanguagesSave>();
                // Null Add or Remove lists become empty, and the reply is the updated
                // configuration rather than the language list.
                await ReplyAsync(from, message, "memory.processing.configuration", Configuration(await memory.SaveLanguagesAsync(
                    languages.ExpectedRevision, languages.Add ?? [], languages.Remove ?? [],
                    cancellationToken).ConfigureAwait(false)), cancellationToken).ConfigureAwait(false);
                break;

            case "memory.engine":
                RemoteMemoryEngineAct act = message.Read<RemoteMemoryEngineAct>();
                // ignoreCase is false, so "embedding" fails while "Embedding" passes. IsDefined is
                // needed because TryParse also accepts numeric text: "42" parses to an undefined
                // value and is rejected here.
                if(!System.Enum.TryParse(act.Kind, false, out ProcessingEngineKind kind) ||
                    !System.Enum.IsDefined(kind))
                    throw new System.ArgumentException(act.Kind + " is not an engine: use TextRecognition," +
                        " MediaDecoding or Embedding.");
                await ReplyAsync(from, message, "memory.engine", Engine(await memory.ActOnEngineAsync(kind,
                    act.Action, cancellationToken).ConfigureAwait(false)), cancellationToken).ConfigureAwait(false);
                break;

            default:
                // Unknown request types throw rather than being ignored.
                throw new System.ArgumentException("The request type " + message.Type +
                    " is not a Memory request.");
            }
        }

    public async System.Threading.Tasks.ValueTask DisposeAsync()
        {
        // The watch is disposed before the subscription is released.
        watch.Dispose();
        // The exchange takes the subscription and leaves null, so a second or concurrent
        // DisposeAsync finds nothing left to dispose.
        System.IAsyncDisposable? current = System.Threading.Interlocked.Exchange(ref subscription, null);
        if(current is not null)
            await current.DisposeAsync().ConfigureAwait(false);
        }

    async System.Threading.Tasks.Task SubscribeAsync(CancellationToken cancellationToken)
        {
        // If the wait is cancelled it throws before the try, so Release is not called for a
        // semaphore that was never taken.
        await subscribing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
            {
            // This is checked under the semaphore, so a caller that waited behind the first one
            // reuses the subscription it created.
            if(subscription is null)
                subscription = await memory.SubscribeAsync(_ =>
                    {
                    watch.Changed();
                    return System.Threading.Tasks.ValueTask.CompletedTask;
                    }, cancellationToken).ConfigureAwait(false);
            }
        finally
            {
            subscribing.Release();
            }
        }

    static RemoteMemorySource Source(MemorySourceView view)
        {
        // Registration fields, revision and coverage are flattened into one remote record; the
        // revision comes from the snapshot and the coverage from the view.
        SourceRegistration registration = view.Snapshot.Registration;
        return new RemoteMemorySource(registration.SourceId, registration.Name, registration.Kind.ToString(),
            registration.RootPath, registration.Application,
            new RemoteMemoryExclusions(registration.Exclusions.Directories, registration.Exclusions.FileExtensions),
            view.Snapshot.Revision, view.Coverage);
        }

    static SourceExclusions Exclusions(RemoteMemoryExclusions? exclusions) =>
        new(exclusions?.Directories ?? System.Array.Empty<string>(),
            exclusions?.FileExtensions ?? System.Array.Empty<string>());

    static RemoteMemoryConfiguration Configuration(ProcessingConfiguration configuration) =>
        new(configuration.Revision, configuration.OcrLanguages);

    static RemoteMemoryEngine Engine(ProcessingEngineStatus engine) =>
        new(engine.Kind.ToString(), engine.Name, engine.State.ToString(), engine.Location,
            engine.FileCount, engine.Size, engine.License, engine.MissingFile,
            engine.Progress is null ? null : new RemoteMemoryEngineProgress(engine.Progress.Stage,
                engine.Progress.Item, engine.Progress.Completed, engine.Progress.Total), engine.Failure);

    System.Threading.Tasks.Task RevisionAsync(string to, RemoteMessage request, SourceRevision revision,
        CancellationToken cancellationToken) => ReplyAsync(to, request, "memory.source",
            new RemoteMemorySourceRevision(revision.SourceId, revision.Revision), cancellationToken);

    System.Threading.Tasks.Task ReplyAsync(string to, RemoteMessage request, string type, object body,
        CancellationToken cancellationToken) => link.SendAsync(to, type, body, request.Id, cancellationToken);
    }
