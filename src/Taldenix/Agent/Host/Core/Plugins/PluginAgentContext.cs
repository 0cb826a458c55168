/*
 * Lets one plugin generation register turn-context handlers under IDs declared in its manifest,
 * then turns those bindings into published instruction entries. At turn time, Capture flattens a
 * publication into a fixed order, and ComposeAsync runs each handler in sequence. Each handler
 * receives the instructions produced by the one before it, and prompt suffixes are collected along
 * the way. Every handler call goes through PublishedPluginInstruction.ApplyAsync, which leases the
 * binding, links cancellation to the generation lifetime, records enter and exit events, and wraps
 * failures in PluginTurnContextException. Failures without FailsTurn are recorded as skipped and
 * the turn continues; failures with FailsTurn and cancellations propagate out of composition.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Taldenix.Agent.Sdk;
using Serilog;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Instruction-handler registry for one plugin generation: handlers may register only IDs declared in
/// that generation's manifest, and withdrawing a binding withdraws its published instruction.
/// </summary>
public sealed class PluginAgentContext : IAgentContextRegistry
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginDeclaredBindings<IAgentTurnContextHandler> bindings;

    internal PluginAgentContext(PluginManifest manifest, PluginGenerationLifetime generation,
        PluginPublicationState publication)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The manifest must match this generation's plugin ID and version, so the declared handler
        // IDs can never come from another generation.
        if (manifest.Id != generation.PluginId || manifest.Version != generation.Version)
            throw new ArgumentException(
                "Instruction declarations must belong to this plugin generation.", nameof(manifest));
        this.generation = generation;
        // The withdraw callback is scoped to this generation's plugin and generation IDs, so a
        // withdrawn binding removes only its own published instruction.
        bindings = new PluginDeclaredBindings<IAgentTurnContextHandler>(manifest.InstructionHandlers,
            generation, publication, id => publication.WithdrawInstruction(
                generation.PluginId, generation.GenerationId, id));
    }

    public ValueTask<IPluginRegistration> RegisterAsync(
        string handlerId, IAgentTurnContextHandler handler, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before registering; the registration itself completes
        // synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IPluginRegistration>(Bind(handlerId, handler));
    }

    internal PluginBinding<IAgentTurnContextHandler> Bind(string handlerId, IAgentTurnContextHandler handler)
        => bindings.Register(handlerId, handler);

    /// <summary>
    /// Published entries are keyed by handler ID with an ordinal comparer, and each entry carries
    /// this generation so later calls can reach its plugin ID and lifetime.
    /// </summary>
    internal ImmutableDictionary<string, PublishedPluginInstruction> PreparePublication()
        => bindings.PreparePublication().ToImmutableDictionary(pair => pair.Key,
            pair => new PublishedPluginInstruction(pair.Key, generation, pair.Value), StringComparer.Ordinal);

    /// <summary>
    /// Captures the published instruction handlers for one turn, ordered by plugin key and then by handler ID
    /// with ordinal comparison, so composition order does not depend on registration order.
    /// </summary>
    internal static ImmutableArray<PublishedPluginInstruction> Capture(PluginPublication publication)
    {
        ArgumentNullException.ThrowIfNull(publication);
        // Plugins are ordered by key, and handlers are ordered by ID within each plugin. For
        // example, plugin keys "b" and "a", where "a" has handlers "z" and "y", give a/y, a/z,
        // then b's handlers. Ordinal order places "Z" before "a".
        return [.. publication.Generations.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .SelectMany(pair => pair.Value.Instructions.OrderBy(handler => handler.Key, StringComparer.Ordinal)
                .Select(handler => handler.Value))];
    }

    internal static Task<ComposedAgentTurnContext> ComposeAsync(
        ImmutableArray<PublishedPluginInstruction> handlers, AgentTurnContext turn,
        CancellationToken cancellationToken = default)
    {
        // A default ImmutableArray would throw when enumerated, so an uncaptured array is rejected
        // here instead.
        if (handlers.IsDefault)
            throw new ArgumentException("Instruction bindings must be captured before composition.", nameof(handlers));
        ArgumentNullException.ThrowIfNull(turn);
        ArgumentNullException.ThrowIfNull(turn.Prompt);
        ArgumentNullException.ThrowIfNull(turn.BaseInstructions);
        // Exactly one of Session or Worker must be set, its ID must be non-empty, and it must be
        // in turn.ProjectId. Owner must wrap that ID: with only Session set, Owner must equal new
        // ConversationOwner(Session.Id).
        if (turn.ProjectId == Guid.Empty || (turn.Session is null) == (turn.Worker is null) ||
            turn.Session is not null && (turn.Session.Id == Guid.Empty || turn.Session.ProjectId != turn.ProjectId) ||
            turn.Worker is not null && (turn.Worker.Id == Guid.Empty || turn.Worker.ProjectId != turn.ProjectId) ||
            turn.Owner != (turn.Session is null ? new ConversationOwner(turn.Worker!.Id)
                : new ConversationOwner(turn.Session.Id)))
            throw new ArgumentException(
                "Instruction composition requires exactly one app owner in the specified project.", nameof(turn));

        cancellationToken.ThrowIfCancellationRequested();
        // Handlers run on the thread pool; if the token is already cancelled when the task would
        // start, the returned task is cancelled.
        return Task.Run(async () =>
        {
            var instructions = turn.BaseInstructions;
            var suffixes = new List<string>();
            var failures = new List<PluginTurnContextFailure>();
            foreach (var handler in handlers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                AgentTurnContextResult? result;
                try
                {
                    // The with-expression gives each handler the instructions accumulated so far
                    // and leaves the caller's turn unchanged.
                    result = await handler.ApplyAsync(turn with { Instructions = instructions },
                        cancellationToken).ConfigureAwait(false);
                }
                catch (PluginTurnContextException contextException) when (!contextException.FailsTurn)
                {
                    failures.Add(Skip(handler, contextException.Message));
                    continue;
                }
                // A null result or null Instructions keeps the current instructions; null or empty
                // suffixes are dropped.
                if (result?.Instructions is { } nextInstructions) instructions = nextInstructions;
                if (result?.PromptSuffix is { Length: > 0 } suffix) suffixes.Add(suffix);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Suffixes are joined with a blank line, so "A" and "B" give "A\n\nB"; with no
            // suffixes the value is null.
            return new ComposedAgentTurnContext(instructions,
                suffixes.Count == 0 ? null : string.Join("\n\n", suffixes))
            { Failures = [.. failures] };
        }, cancellationToken);
    }

    /// <summary>
    /// Only the plugin and handler IDs are logged. The diagnostic goes only into the returned
    /// failure.
    /// </summary>
    internal static PluginTurnContextFailure Skip(PublishedPluginInstruction handler, string diagnostic)
    {
        // Turn prompts and memory can be arbitrary user data and never become part of this message.
        Log.Warning("Turn-context handler {PluginId}/{HandlerId} failed; the turn continues " +
            "without its context; its message is not logged", handler.PluginId, handler.Id);
        return new PluginTurnContextFailure(handler.PluginId, handler.Id, diagnostic);
    }
}

/// <summary>
/// Wraps one registered handler of a generation and runs it under a lease with lifetime-linked
/// cancellation and event recording.
/// </summary>
internal sealed class PublishedPluginInstruction
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginBinding<IAgentTurnContextHandler> binding;

    public PublishedPluginInstruction(string id, PluginGenerationLifetime generation,
        PluginBinding<IAgentTurnContextHandler> binding)
    {
        this.generation = generation;
        this.binding = binding;
        Id = id;
    }
    internal string Id { get; }
    internal string PluginId => generation.PluginId;
    internal Guid GenerationId => generation.GenerationId;
    internal bool IsRegistered => binding.IsRegistered;

    internal async Task<AgentTurnContextResult?> ApplyAsync(AgentTurnContext turn,
        CancellationToken cancellationToken)
    {
        // When no lease can be acquired, the exception has FailsTurn false, so composition skips
        // this handler rather than failing the turn.
        using var lease = binding.Acquire(PluginInvocationKind.Callback)
            ?? throw new PluginTurnContextException(generation.PluginId, Id,
                "because its binding is unavailable.");
        // The handler is cancelled when either the turn's token fires or the generation's lifetime
        // ends.
        using var invocation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime);
        var start = Stopwatch.GetTimestamp();
        generation.Record(LogEventLevel.Verbose, Id, "TurnContext", "Enter", "Entered", lease.InvocationId,
            projectId: turn.ProjectId);
        try
        {
            // An already-ended lifetime stops the call before the handler is invoked.
            invocation.Token.ThrowIfCancellationRequested();
            var result = await lease.Handler.ApplyAsync(turn, invocation.Token).ConfigureAwait(false);
            generation.Record(LogEventLevel.Verbose, Id, "TurnContext", "Exit", "Completed", lease.InvocationId,
                Stopwatch.GetElapsedTime(start).TotalMilliseconds, projectId: turn.ProjectId);
            // The result is rebuilt from Instructions and PromptSuffix, and a null result stays
            // null.
            return result is null ? null : new AgentTurnContextResult(result.Instructions)
            {
                PromptSuffix = result.PromptSuffix
            };
        }
        catch (OperationCanceledException) when (invocation.IsCancellationRequested)
        {
            // This branch is reached only when the linked token fired; the new exception names the
            // turn token if it was cancelled, otherwise the lifetime. A cancellation not from the
            // linked token falls through to the general catch and becomes a skippable failure.
            generation.Record(LogEventLevel.Debug, Id, "TurnContext", "Exit", "Cancelled", lease.InvocationId,
                projectId: turn.ProjectId);
            throw new OperationCanceledException(cancellationToken.IsCancellationRequested
                ? cancellationToken : generation.Lifetime);
        }
        catch (Exception exception)
        {
            generation.Record(LogEventLevel.Error, Id, "TurnContext", "Exit", "Failed",
                lease.InvocationId, Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                exception, turn.ProjectId);
            // TurnContextRequiredException is the only exception marked FailsTurn. Every other
            // exception becomes a skippable failure carrying text from ExceptionLogText.Cause.
            if (exception is TurnContextRequiredException required)
                throw new PluginTurnContextException(generation.PluginId, Id, required.Cause) { FailsTurn = true };
            throw new PluginTurnContextException(generation.PluginId, Id, ExceptionLogText.Cause(exception));
        }
    }
}

/// <summary>Instructions and prompt suffix composed from the plugin handlers of one turn, with the handlers that were skipped.</summary>
internal sealed record ComposedAgentTurnContext(string Instructions, string? PromptSuffix)
{
    /// <summary>
    /// Defaults to an empty array, so Failures is never a default array.
    /// </summary>
    internal ImmutableArray<PluginTurnContextFailure> Failures { get; init; } = [];
    /// <summary>
    /// With text "hi" and suffix "S", the result is "hi\n\nS".
    /// </summary>
    internal string PromptFor(string text) => PromptSuffix is null ? text : $"{text}\n\n{PromptSuffix}";
}

internal sealed record PluginTurnContextFailure(string PluginId, string HandlerId, string Diagnostic)
{
    internal string Notice => $"Plugin {PluginId} could not add its context to this turn, so the turn continues " +
        $"without it. {Diagnostic}";
}

/// <summary>
/// The message prefixes the diagnostic with "Plugin {pluginId}", and composition passes that whole
/// message to Skip as the diagnostic.
/// </summary>
internal sealed class PluginTurnContextException(string pluginId, string handlerId, string diagnostic)
    : Exception($"Plugin {pluginId} {diagnostic}")
{
    internal string PluginId { get; } = pluginId;
    internal string HandlerId { get; } = handlerId;
    /// <summary>
    /// False unless set, so wrapped failures are skippable by default.
    /// </summary>
    internal bool FailsTurn { get; init; }
}

/// <summary>
/// Thrown by a handler to stop the turn; its Cause becomes the diagnostic of the turn-failing
/// exception.
/// </summary>
internal sealed class TurnContextRequiredException(string cause) : Exception
{
    internal string Cause { get; } = cause;
}
