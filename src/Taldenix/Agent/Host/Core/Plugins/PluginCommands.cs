/*
 * Holds one plugin generation's command handlers, keyed by the command ids its manifest declares,
 * and routes command invocations through the current publication snapshot. Registration goes to a
 * declared-bindings set, and PreparePublication turns the bound handlers into
 * PublishedPluginCommand entries joined with their declarations. InvokeAsync enters an operation
 * owned by the calling generation, then resolves the target by plugin id and local id in the
 * snapshot, so the handler reached belongs to whichever generation the snapshot publishes for that
 * plugin id. PublishedPluginCommand leases the handler, ties cancellation to the provider
 * generation's lifetime, records enter and exit events, and copies argument and result data across
 * the call.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Registers a plugin generation's declared command handlers and invokes published commands.</summary>
public sealed class PluginCommands : IPluginCommands
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginPublicationState publication;
    private readonly ImmutableDictionary<string, PluginCommandDeclaration> declarations;
    private readonly PluginDeclaredBindings<IPluginCommandHandler> bindings;

    internal PluginCommands(PluginManifest manifest, PluginGenerationLifetime generation,
        PluginPublicationState publication)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A manifest with another id or version is rejected, so one generation never binds another
        // version's declarations.
        if (manifest.Id != generation.PluginId || manifest.Version != generation.Version)
            throw new ArgumentException("Command declarations must belong to this plugin generation.", nameof(manifest));
        this.generation = generation;
        this.publication = publication;
        // Ordinal keys make command ids case-sensitive.
        declarations = manifest.Commands.ToImmutableDictionary(command => command.Id, StringComparer.Ordinal);
        // Only the declared ids can be bound; the bindings receive a callback that withdraws one
        // command by plugin id, generation id and command id.
        bindings = new PluginDeclaredBindings<IPluginCommandHandler>(declarations.Keys, generation, publication,
            id => publication.WithdrawCommand(generation.PluginId, generation.GenerationId, id));
    }

    public ValueTask<IPluginRegistration> RegisterAsync(string commandId, IPluginCommandHandler handler,
                                                        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Binding completes synchronously, and the token is checked only before it.
        return ValueTask.FromResult<IPluginRegistration>(bindings.Register(commandId, handler));
    }

    internal ImmutableDictionary<string, PublishedPluginCommand> PreparePublication()
    {
        // The declarations indexer relies on every prepared key being a declared id, which holds
        // because the bindings were built from declarations.Keys.
        return bindings.PreparePublication().ToImmutableDictionary(pair => pair.Key, pair =>
            new PublishedPluginCommand(declarations[pair.Key], generation, pair.Value), StringComparer.Ordinal);
    }

    public async Task<CommandResult> InvokeAsync(CommandInvocation request, CancellationToken cancellationToken = default)
    {
        // A generation that cannot enter an owned operation gets a failed result instead of an
        // exception.
        if (!generation.TryEnterOwnedOperation(out PluginGenerationLifetime.Invocation invocation, out bool discarded))
            return new CommandResult(false, "The calling plugin generation is unavailable.");
        // When discarded is true, no linked source is made and only the caller's token can cancel;
        // otherwise the call also stops when this generation's lifetime ends. The invocation is
        // released only after the awaited call finishes.
        using (invocation)
        using (CancellationTokenSource? linked = discarded
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime))
            return await InvokePublishedAsync(publication, request, linked?.Token ?? cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves and invokes a command by its post-conflict-resolution provider identity. The published
    /// routing facade and a provider generation being in the process of disposing both use this.
    /// </summary>
    internal static Task<CommandResult> InvokePublishedAsync(PluginPublicationState publication, CommandInvocation request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Target);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Target.PluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Target.LocalId);
        // Null project and session ids pass; only a present Guid.Empty is rejected, because &&
        // binds tighter than ||.
        if (request.ProjectId is Guid && request.ProjectId == Guid.Empty ||
            request.SessionId is Guid && request.SessionId == Guid.Empty)
            throw new ArgumentException("Optional app identities cannot be empty GUIDs.", nameof(request));
        // Argument errors and an already-cancelled token throw synchronously, before any task
        // exists.
        cancellationToken.ThrowIfCancellationRequested();
        return InvokeCoreAsync(publication, request, cancellationToken);
    }

    private static async Task<CommandResult> InvokeCoreAsync(PluginPublicationState publication, CommandInvocation request,
        CancellationToken cancellationToken)
    {
        // A missing plugin id or a missing local id in the snapshot both produce the same failed
        // result.
        PluginPublication snapshot = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (!snapshot.Generations.TryGetValue(request.Target.PluginId, out PublishedPluginGeneration? generation) ||
            !generation.Commands.TryGetValue(request.Target.LocalId, out PublishedPluginCommand? binding))
            return new CommandResult(false, "The requested command is unavailable.");
        // The handler receives a clone of Arguments rather than the caller's object.
        var copied = request with { Arguments = request.Arguments.Clone() };
        // Task.Run starts the handler on the thread pool, so work it does before its first await
        // does not run on the caller's thread.
        return await Task.Run(() => binding.InvokeAsync(copied, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Published, handler-specific command retirement state joined to its declaration.</summary>
internal sealed class PublishedPluginCommand
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginBinding<IPluginCommandHandler> binding;

    public PublishedPluginCommand(PluginCommandDeclaration declaration, PluginGenerationLifetime generation,
        PluginBinding<IPluginCommandHandler> binding)
    {
        this.generation = generation;
        this.binding = binding;
        Declaration = declaration;
    }

    internal PluginCommandDeclaration Declaration { get; }
    internal string PluginId => generation.PluginId;
    internal Guid GenerationId => generation.GenerationId;
    internal bool IsRegistered => binding.IsRegistered;

    internal async Task<CommandResult> InvokeAsync(CommandInvocation request, CancellationToken cancellationToken)
    {
        using PluginBinding<IPluginCommandHandler>.Lease? lease = binding.Acquire(PluginInvocationKind.Callback);
        // A null lease means the binding cannot be used, and the handler is not called; a lease
        // that is acquired is disposed when the method returns.
        if (lease == null) return new CommandResult(false, "The requested command binding is unavailable.");
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
            generation.Lifetime);
        using (linked)
        {
            long started = Stopwatch.GetTimestamp();
            generation.Record(Serilog.Events.LogEventLevel.Verbose, Declaration.Id, "Commands",
                "Enter", "Entered", lease.InvocationId);
            try
            {
                // Cancellation that arrived before the handler starts goes to the cancellation
                // catch below.
                linked.Token.ThrowIfCancellationRequested();
                CommandResult result = await lease.Handler.ExecuteAsync(request, linked.Token).ConfigureAwait(false);
                // The result is rebuilt with cloned Data, so the caller does not receive the
                // handler's own object.
                CommandResult published = new(result.Succeeded, result.Message, result.Data?.Clone());
                generation.Record(Serilog.Events.LogEventLevel.Verbose, Declaration.Id, "Commands",
                    "Exit", "Completed", lease.InvocationId,
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                return published;
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                // Only cancellation of the linked token lands here; an OperationCanceledException
                // raised while neither token is cancelled falls to the general catch and becomes a
                // failed result.
                generation.Record(Serilog.Events.LogEventLevel.Debug, Declaration.Id,
                    "Commands", "Exit", "Cancelled", lease.InvocationId);
                // The rethrown exception names the caller's token when the caller cancelled,
                // otherwise the generation lifetime, e.g. a provider shutting down while the
                // caller is still waiting.
                throw new OperationCanceledException(cancellationToken.IsCancellationRequested ? cancellationToken :
                    generation.Lifetime);
            }
            catch (Exception exception)
            {
                // Every other exception is logged with elapsed time and turned into a failed
                // result, not rethrown.
                generation.Record(Serilog.Events.LogEventLevel.Error, Declaration.Id, "Commands",
                    "Exit", "Failed", lease.InvocationId,
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds, exception);
                return new CommandResult(false,
                    $"Command '{generation.PluginId}/{Declaration.Id}' failed {ExceptionLogText.Cause(exception)}");
            }
        }
    }
}
