/*
 * Wraps an embedding engine and its model pack manager so the service can install, load and later
 * tear down one model. The constructor starts initialization at once and keeps its task, so every
 * caller awaits the same install and load. That task returns false instead of throwing and records
 * a readable failure message. Status queries read pack state through the injected installation
 * delegate and never install. Disposal cancels the shared stopping token, waits for initialization
 * to settle, then disposes the engine, the pack manager and the token, in that order.
 */
using Taldenix.Search.Contracts;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Embedding;
using Taldenix.Inference.Tensor.Embedding.Gemma;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing;

/// <summary>
/// Owns the service's embedding runtime, model pool, and lifecycle. The model
/// downloads and loads asynchronously once; callers await the same
/// initialization instead of racing duplicate installs or loads.
/// </summary>
internal sealed class SearchInference : IAsyncDisposable
{
    /// <summary>
    /// Cancelled on disposal and passed to install, load and the ready wait, so a pending
    /// initialization ends early.
    /// </summary>
    readonly CancellationTokenSource stopping = new();
    readonly IDisposable packs;
    readonly Func<CancellationToken, Task<EngineInstallation>> installation;
    /// <summary>
    /// Holds the first disposal task, so repeated DisposeAsync calls await the same shutdown.
    /// </summary>
    Task? disposal;

    internal SearchInference(ITensorEmbeddingInference engine, IDisposable packs,
                             TensorModelKey model, Func<CancellationToken, Task> install,
                             Func<CancellationToken, Task<EngineInstallation>> installation)
    {
        Engine = engine;
        this.packs = packs;
        this.installation = installation;
        Model = model;
        Initialization = InitializeAsync(install);
    }

    internal ITensorEmbeddingInference Engine { get; }
    internal TensorModelKey Model { get; }
    internal Task<bool> Initialization { get; }
    internal string? Failure { get; private set; }

    internal static SearchInference Create(string modelDirectory)
    {
        var definition = GemmaEmbeddingModels.EmbeddingGemma2;
        var packs    = new TensorModelPackManager(new TensorModelCatalog([definition]), modelDirectory);
        var engine   = new GemmaEmbeddingInference(packs);
        return new SearchInference(engine, packs, definition.Key,
                                   token => packs.InstallAsync(definition.Key, cancellationToken: token),
                                   Installation(packs, definition, modelDirectory));
    }

    /// <summary>Observes the shared digest-verified model pack without installing it.</summary>
    internal static Func<CancellationToken, Task<EngineInstallation>> Installation(TensorModelPackManager packs, TensorModelPackDefinition definition, string modelDirectory) =>
        async token =>
        {
            var status = (await packs.GetStatusAsync(definition.Key, token).ConfigureAwait(false)).State;
            // Only Installed and NotInstalled map directly. Every other pack state is reported as
            // FilesMissing with a generic missing-file label.
            var state = status is TensorModelPackState.Installed ? EngineInstallState.Installed
                        : status is TensorModelPackState.NotInstalled
                            ? EngineInstallState.NotDownloaded
                            : EngineInstallState.FilesMissing;
            return new EngineInstallation(
                definition.Key.ModelId, state, modelDirectory, null,
                definition.Artifacts.Count, definition.Artifacts.Sum(artifact => artifact.Length),
                definition.License, state == EngineInstallState.FilesMissing ? "A model file" : null);
        };

    internal async Task<bool> InstalledAsync(CancellationToken token) =>
        (await installation(token).ConfigureAwait(false)).State == EngineInstallState.Installed;

    internal async Task<ProcessingEngineStatus> StatusAsync(CancellationToken token)
    {
        var installation = await this.installation(token).ConfigureAwait(false);
        // The install state is converted by name, so each EngineInstallState name must also exist
        // in ProcessingEngineState, or Enum.Parse throws.
        return new ProcessingEngineStatus(
            Taldenix.Search.Contracts.ProcessingEngineKind.Embedding,
            installation.Name,
            Enum.Parse<Taldenix.Search.Contracts.ProcessingEngineState>(installation.State.ToString()),
            installation.Location,
            installation.ModelLocation, installation.FileCount, installation.Size,
            installation.License, installation.MissingFile, null, Failure);
    }

    async Task<bool> InitializeAsync(Func<CancellationToken, Task> install)
    {
        // Completed from the status event. Asynchronous continuations keep the awaiting
        // initialization off the thread that raises the event.
        var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Observe(object? sender, TensorEngineStatus status)
        {
            if (status.State == TensorEngineState.Ready) loaded.TrySetResult();
            else if (status.State == TensorEngineState.Failed)
                loaded.TrySetException(status.Error ?? new InvalidOperationException("The embedding model could not load."));
        }
        // Subscribed before LoadAsync so a Ready or Failed status raised during the load is not
        // missed, and removed in finally.
        Engine.EngineStatusChanged += Observe;
        try
        {
            await install(stopping.Token).ConfigureAwait(false);
            await Engine.LoadAsync(Model, stopping.Token).ConfigureAwait(false);
            // LoadAsync returning is not enough: initialization also waits for the engine to
            // report Ready, and a Failed status surfaces here as its error.
            await loaded.Task.WaitAsync(stopping.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { return false; }
        catch (Exception error)
        {
            // Cancellation caused by disposal returns false with no Failure. Any other error,
            // including a cancellation not caused by stopping, is kept as text.
            Failure = Describe(error);
            return false;
        }
        finally { Engine.EngineStatusChanged -= Observe; }
    }

    /// <summary>
    /// Joins the messages of the exception and its inner exceptions and drops exact repeats: "Load
    /// failed." wrapping "Load failed." wrapping "Out of memory." gives "Load failed. Out of
    /// memory."
    /// </summary>
    static string Describe(Exception error)
    {
        var messages = new List<string>();
        for (var current = error; current is not null; current = current.InnerException)
            if (!messages.Contains(current.Message, StringComparer.Ordinal)) messages.Add(current.Message);
        return string.Join(" ", messages);
    }

    public ValueTask DisposeAsync() => new(disposal ??= DisposeCoreAsync());

    async Task DisposeCoreAsync()
    {
        // Cancel first so a pending initialization stops. Awaiting it cannot throw because
        // InitializeAsync catches every exception, so the engine is disposed only after install
        // and load have returned.
        await stopping.CancelAsync().ConfigureAwait(false);
        await Initialization.ConfigureAwait(false);
        await Engine.DisposeAsync().ConfigureAwait(false);
        packs.Dispose();
        stopping.Dispose();
    }
}
