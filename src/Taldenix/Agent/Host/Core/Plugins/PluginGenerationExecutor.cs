/*
 * Builds a plugin generation, registers it and binds lifecycle callbacks, then returns an
 * activation that runs the single load attempt. That attempt opens a journal record, publishes any
 * startup layout, initializes, publishes the result and enables events. If registration fails, or
 * the activation is disposed before publication, the generation is retired without waiting for
 * quiescence. On disposal before publication the startup layout is also withdrawn. Phase tracks
 * how far the attempt got.
 */
namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Owns one physical plugin context's complete create/load/initialize/publish lifetime.</summary>
public sealed class PluginGenerationExecutor
{
    private PluginGenerationRegistry generations;
    private PluginPublicationState publication;
    private PluginJournal journal;
    private PluginLifecycleCallbacks callbacks;

    public PluginGenerationExecutor(
        PluginGenerationRegistry generations,
        PluginPublicationState publication,
        PluginJournal journal,
        PluginLifecycleCallbacks callbacks)
    {
        this.generations = generations;
        this.publication = publication;
        this.journal = journal;
        this.callbacks = callbacks;
    }

    /// <summary>Creates and owns one generation before any plugin callback can run.</summary>
    internal async Task<PluginGenerationActivation> PrepareAsync(
        PluginGenerationFactory factory,
        PluginPreparedCandidate package,
        CancellationToken cancellationToken,
        CoreInitializationGroup? coreInitialization = null)
    {
        var runtime = await factory.PrepareAsync(package, cancellationToken).ConfigureAwait(false);
        try
        {
            this.generations.Own(runtime, coreInitialization);
            this.callbacks.Bind(runtime);
            return new(runtime, this.generations, this.publication, this.journal, this.callbacks);
        }
        catch
        {
            // The runtime already exists here, so it is kept as a failed preparation and retired
            // before the exception is rethrown.
            this.generations.RetainFailedPreparation(runtime);
            this.generations.RetireAsync(runtime, completeAfterQuiescence: false);
            throw;
        }
    }
}

/// <summary>One load attempt of a physical generation.</summary>
internal sealed class PluginGenerationActivation : IAsyncDisposable
{
    private PluginHostedGeneration runtime;
    private PluginGenerationRegistry generations;
    private PluginPublicationState publication;
    private PluginJournal journal;
    private PluginLifecycleCallbacks callbacks;
    private PluginLoadAttempt? attempt;
    private bool initialized;
    private bool disposed;

    public PluginGenerationActivation(
        PluginHostedGeneration runtime,
        PluginGenerationRegistry generations,
        PluginPublicationState publication,
        PluginJournal journal,
        PluginLifecycleCallbacks callbacks)
    {
        this.runtime = runtime;
        this.generations = generations;
        this.publication = publication;
        this.journal = journal;
        this.callbacks = callbacks;
        this.Phase = "Preflight";
    }

    internal PluginHostedGeneration Runtime => this.runtime;
    internal string Phase { get; private set; }
    internal bool Published { get; private set; }

    /// <summary>
    /// Starts the load attempt at most once, initializes the generation and publishes it.
    /// </summary>
    internal async Task<PublishedPluginGeneration?> InitializeAsync(
        bool retry,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        if (this.initialized)
            throw new InvalidOperationException("This physical generation already has a load attempt.");
        // This is set before any await, so a second call throws even if the first attempt failed.
        this.initialized = true;
        this.callbacks.BindCrash(this.runtime);

        // Phase is advanced ahead of each step, so after a failure it names the step that was
        // running.
        this.Phase = "LoadingRecord";
        var attempt = this.attempt = await this.journal.BeginLoadAsync(this.runtime.Candidate, this.generations.RunId,
                this.runtime.Lifetime.GenerationId, retry, cancellationToken)
            .ConfigureAwait(false);
        // With no load record nothing is initialized and Published stays false, so disposal
        // retires the generation.
        if (attempt is null)
            return null;

        var layout = this.runtime.Layout;
        if (layout is not null)
            this.publication.PublishStartupLayout(this.runtime.Candidate, layout);

        this.Phase = "Initialize";
        var result = await this.runtime.InitializeAsync(cancellationToken).ConfigureAwait(false);
        // This is checked after initialization, so a cancellation that arrives while initializing
        // prevents publication.
        cancellationToken.ThrowIfCancellationRequested();
        this.Phase = "Publish";
        this.publication.Publish(result);
        // This is set only after Publish returns, so if Publish throws, disposal treats the
        // candidate as unpublished.
        this.Published = true;
        // Core providers open together once promoted; any other generation opens on publication.
        if (this.runtime.CoreInitialization is null)
            this.runtime.Lifetime.EnableEvents();
        return result;
    }

    internal Task CompleteEvidenceAsync() =>
        this.attempt?.CompleteAsync(CancellationToken.None) ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        if (this.disposed)
            return;
        this.disposed = true;
        try
        {
            if (this.attempt is not null)
                await this.attempt.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Because this runs in finally, withdrawal and retirement happen even when disposing
            // the attempt throws.
            if (!this.Published)
            {
                // An unpublished candidate withdraws its startup layout and retires.
                this.publication.WithdrawStartupLayout(this.runtime.Candidate);
                this.generations.RetireAsync(this.runtime, completeAfterQuiescence: false);
            }
        }
    }
}
