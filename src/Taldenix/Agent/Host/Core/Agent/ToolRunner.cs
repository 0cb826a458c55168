using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// The agent loop's hands: turn a call the model asked for into a result the model can read. It checks the
/// name, parses the arguments, announces the call, decides permission, and hands the tool its context. It keeps
/// none of that to itself: every announcement, denial, notice and delivered result goes through the host. So the
/// same loop serves the terminal, an SDK host, the web API, or any mix, without knowing which is watching.
///
/// <para>Permission is evaluated here, against the primary input every permission-relevant tool actually
/// declares, so "may this agent write <c>package.json</c>" is decided in one place. A tool that does its own
/// check is answering whether the work is <i>sensible</i> - a patch against a file that is not where it was
/// last read - and that is its business; whether it is allowed to happen at all is this one, because agents
/// express permission one way and a tool that decided its own would be a second way.</para>
/// </summary>
public sealed class ToolRunner(ICoreTools tools, IAgentHost host)
{
    private readonly ICoreTools tools = tools;
    private readonly IAgentHost host = host;

    public async Task<ToolExecutionResult> RunAsync(
        string name,
        string argumentsJson,
        AgentRunOptions options,
        CancellationToken cancellationToken,
        string? invocationId = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A call that was already cancelled returns NotStarted before anything else happens, so no
        // refusal reaches the model for it.
        if (cancellationToken.IsCancellationRequested)
            return ToolExecutionResult.NotStarted();

        // This checks availability before the JSON is parsed. An unknown name is refused with the
        // same message whether or not its arguments are valid.
        if (!options.UseTools || (options.BuiltInTools.Find(name) is null && options.PluginTools?.Snapshot.Find(name) is null))
            return Refused($"There is no tool named {name} available in this mode.");

        JsonElement arguments;
        try
        {
            // Empty or whitespace-only arguments are treated as an empty object. A tool that takes
            // no parameters can therefore be called with nothing at all.
            arguments = JsonElement.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
        }
        catch (JsonException exception)
        {
            return Refused($"Those arguments are not valid JSON: {exception.Message}");
        }

        return await RunAsync(name, arguments, options, cancellationToken, invocationId).ConfigureAwait(false);
    }

    /// <summary>
    /// The turn loop's one entry to a tool: the activity announcement first (the journal names the call before it
    /// runs, so a crash still says we were in one), then the single delivery step every result passes through.
    /// Announced here rather than by <see cref="RunAsync(string, JsonElement, AgentRunOptions, CancellationToken, string?)"/>,
    /// so a direct run of a tool is not announced.
    /// </summary>
    internal Task<ToolDispatch> DispatchAsync(
        string invocationId,
        string name,
        JsonElement arguments,
        string turnId,
        AgentRunOptions options,
        CancellationToken cancellationToken) => DispatchAsync(
            invocationId,
            name,
            rawArguments: arguments.GetRawText(),
            () => RunAsync(name, arguments, options, cancellationToken, invocationId),
            turnId,
            options);

    /// <summary>Hands the tool returns collected during the model call to the host under the owning turn.</summary>
    internal Task AcceptToolReturnsAsync(System.Guid runId, string turnId, IReadOnlyList<PendingToolReturn> returns)
        => ToolResultDelivery.AcceptToolReturnsAsync(host, runId, turnId, returns);

    private async Task<ToolDispatch> DispatchAsync(
        string invocationId,
        string name,
        string rawArguments,
        Func<Task<ToolExecutionResult>> run,
        string turnId,
        AgentRunOptions options)
    {
        var origin = OriginFor(name, options);
        // Started is announced with CancellationToken.None, so a cancelled run still records that
        // the call began. The plugin tool id is sent only for plugin tools, because a built-in
        // origin has a null Feature.
        await host.ActivityAsync(new AgentToolStarted(options.RunId, invocationId, name, rawArguments,
                origin.Feature is null ? null : origin.ToolId), CancellationToken.None)
            .ConfigureAwait(false);

        // The run's own outcome, including NotStarted and Refused, goes through delivery like any
        // other result. No path skips storage.
        var execution = await run().ConfigureAwait(false);
        return await DeliverAsync(invocationId, name, execution, turnId, options).ConfigureAwait(false);
    }

    /// <summary>The single delivery step every tool result passes through: the result is projected and stored
    /// through the host, and the returns it produced travel with the dispatch.</summary>
    private async Task<ToolDispatch> DeliverAsync(
        string invocationId,
        string name,
        ToolExecutionResult execution,
        string turnId,
        AgentRunOptions options)
    {
        var (stored, projection, returns) = await ToolResultDelivery.ProjectAsync(
            invocationId,
            OriginFor(name, options),
            options.BuiltInTools.Find(name)?.OutputKeep ?? options.PluginTools?.Snapshot.Find(name)?.Definition.OutputKeep ?? default,
            execution,
            turnId,
            options,
            host).ConfigureAwait(false);

        return new ToolDispatch(execution, stored, projection) { ToolReturns = returns };
    }

    /// <summary>Who owns the tool being called, read from the published plugin identity rather than from the
    /// tool's own claim.</summary>
    public static ToolOrigin OriginFor(string name, AgentRunOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(options);

        // Built-in tools take precedence over plugin tools of the same name, both here and in
        // RunAsync. As a result, the origin and the tool that actually runs always match.
        if (options.BuiltInTools.Find(name) is not null)
            return new ToolOrigin(null, name);

        if (options.PluginTools?.Snapshot.Find(name) is { } planned)
            return new ToolOrigin(planned.Identity.PluginId, planned.Identity.ToolId);

        // An unknown name is reported as a core origin under its own name rather than throwing, so
        // a refused call can still be announced and delivered.
        return new ToolOrigin(null, name);
    }

    public async Task<ToolExecutionResult> RunAsync(
        string name,
        JsonElement arguments,
        AgentRunOptions options,
        CancellationToken cancellationToken,
        string? invocationId = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (cancellationToken.IsCancellationRequested)
            return ToolExecutionResult.NotStarted();

        if (!options.UseTools)
            return Refused("Tools were not offered for this run.");

        if (options.BuiltInTools.Find(name) is CoreToolDescriptor builtIn)
            return await RunBuiltInAsync(builtIn, arguments, options, invocationId, cancellationToken)
                .ConfigureAwait(false);

        if (options.PluginTools is not { } published || published.Snapshot.Find(name) is not { } plugin)
            return Refused($"There is no tool named {name} available in this mode.");

        // The published invocation contract: a binding that never learns its actual prepared run, every
        // effective policy, and this invocation's identity must not receive arguments - it would see
        // only home/workspace roots and would have to guess the one thing that makes a delivery safe.
        if (published.IsClosed || string.IsNullOrWhiteSpace(invocationId)
            || published.RunId != options.RunId || published.Mode != options.Mode)
            return Refused("The plugin tool requires its actual prepared run, policy and invocation identity.");

        // The tool gets its OWN detached arguments clone: a tool reading (or stashing) the parsed
        // arguments cannot rewrite the owning call's element.
        var argumentsClone = arguments.Clone();
        // A null lease means the plugin tool can no longer be used for this run. The refusal
        // happens before any context is bound or progress reporter is created, so nothing has to
        // be settled on this path.
        using var lease = plugin.Acquire();
        if (lease is null)
            return Refused($"Plugin tool '{plugin.Identity.PluginId}/{plugin.Identity.ToolId}' " +
                $"is no longer available for this run.");

        // Either the caller cancelling or the plugin's own lifetime ending stops the invocation.
        // The tool only ever sees the linked token.
        using var abandonment = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, plugin.Lifetime);

        // Progress is reported through the host under this invocation's identity; the reporter and the
        // operation policy are settled once the invocation ends.
        var progress = new ToolProgressReporter(host, options.RunId, invocationId);
        var terminal = published.OperationPolicy(options.Context.DataStore);

        try
        {
            var execution = await RunPluginAsync(
                new PluginInvocationTool(
                    plugin,
                    lease,
                    plugin.BindContext(
                        published.Context(invocationId, progress, terminal, options.AvailableTools))),
                argumentsClone,
                options,
                abandonment.Token).ConfigureAwait(false);

            // Only a completed run has a result worth validating. A refused, cancelled or
            // not-started result is passed back unchanged.
            if (execution.Disposition != ToolExecutionDisposition.Completed)
                return execution;

            return execution with
            {
                ValidationDiagnostic = plugin.ValidateResult(execution.Result),
            };
        }
        finally
        {
            // These run on every exit, including a thrown exception, a refusal from the permission
            // check and a cancellation, so no progress reporter or operation policy outlives its
            // invocation.
            progress.Settle();
            terminal.End();
        }
    }

    private async Task<ToolExecutionResult> RunBuiltInAsync(
        CoreToolDescriptor tool,
        JsonElement arguments,
        AgentRunOptions options,
        string? invocationId,
        CancellationToken cancellationToken)
    {
        // The conversation owner is taken from the tool history when there is one, otherwise from
        // the context. A command source is attached only when both an owner and an invocation id
        // exist.
        var conversationOwner = options.ToolHistory?.Owner ?? options.Context.Owner;
        var invocation = new ToolInvocation(tool.Name, arguments, options.Context with
        {
            Mode = options.Mode,
            Owner = conversationOwner,
            Source = conversationOwner is not null && !string.IsNullOrWhiteSpace(invocationId)
                ? new ConversationCommandSource(conversationOwner, options.RunId, invocationId)
                : null,
            AvailableTools = options.AvailableTools,
            ToolHelp = options.PluginTools?.Snapshot.ToolHelp ?? ImmutableArray<ToolGroupHelp>.Empty,
        });

        PrimaryInputRead read;
        try
        {
            // Cancellation while the primary input is being read counts as the tool never having
            // started, not as a failure.
            read = await tools.ReadPrimaryInputAsync(invocation, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return ToolExecutionResult.NotStarted();
        }

        var decided = await DecideAsync(tool.Name, tool.Effect, tool.ReadOnlyCompatible, read, options)
            .ConfigureAwait(false);
        if (decided is not null)
            return decided;

        // The permission decision may involve awaiting the host, so cancellation is checked again
        // before the tool does any work. A late cancel therefore yields NotStarted rather than a
        // half-run tool.
        if (cancellationToken.IsCancellationRequested)
            return ToolExecutionResult.NotStarted();

        return await NoticedAsync(await tools.InvokeAsync(invocation, cancellationToken).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    private async Task<ToolExecutionResult> RunPluginAsync(
        IAgentTool tool,
        JsonElement arguments,
        AgentRunOptions options,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return ToolExecutionResult.NotStarted();

        // Plugin tools get the caller's context with only the mode overridden. Unlike built-in
        // tools, they do not receive an owner, a command source or tool help here.
        var invocationContext = options.Context with { Mode = options.Mode };
        PrimaryInputRead read;
        try
        {
            read = await ToolExecution.ReadPrimaryInputAsync(tool, arguments, invocationContext, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return ToolExecutionResult.NotStarted();
        }

        var decided = await DecideAsync(tool.Name, tool.Effect, tool.ReadOnlyCompatible, read, options)
            .ConfigureAwait(false);
        if (decided is not null)
            return decided;

        var execution = await ToolExecution.ExecuteAsync(tool, arguments, invocationContext, cancellationToken)
            .ConfigureAwait(false);
        return await NoticedAsync(execution).ConfigureAwait(false);
    }

    private async Task<ToolExecutionResult?> DecideAsync(
        string name,
        ToolEffect effect,
        bool readOnlyCompatible,
        PrimaryInputRead read,
        AgentRunOptions options)
    {
        var primary = read.Input;
        // A tool whose arguments yield no primary input is refused before any permission check.
        // Its own error message is used when it gives one.
        if (primary is null)
            return Refused(read.Error ?? $"{name} could not read those arguments.");

        // The sweep is checked before permission rules and modes, and its message passes through
        // unrewritten.
        if (Taldenix.Agent.Host.Core.Permissions.DeletionGuard.Inspect(primary) is { } sweep)
        {
            // The denial is reported to the host before the refusal is returned, using
            // CancellationToken.None, so that cancelling the run cannot suppress the report.
            await host.AccessDeniedAsync(DeniedTarget(name, primary), CancellationToken.None).ConfigureAwait(false);
            return Refused(sweep);
        }

        var policy = ExecutionPolicyResolver.Resolve(
            options.Mode,
            options.Context.Roots,
            options.Context.ReadableExtras,
            options.Context.WritableExtras,
            options.Context.WritableInAnyMode);
        var decision = PermissionEvaluator.Decide(
            options.Rules,
            options.Mode,
            effect,
            primary,
            policy.WritableRoots,
            policy.ReadableRoots,
            readOnlyCompatible,
            options.Context.WritableInAnyMode,
            options.Context.DataStore,
            policy.WriteDeniedRoots);

        // Any action other than Block lets the call go ahead. Only an explicit block is turned into
        // a refusal.
        if (decision.Action != PermissionAction.Block)
            return null;

        await host.AccessDeniedAsync(DeniedTarget(name, primary), CancellationToken.None).ConfigureAwait(false);
        return Refused(decision.Reason ?? "Refused.");
    }

    private static string DeniedTarget(string name, PrimaryInput primary)
    {
        // A non-path input, or an empty one, is reported under the tool's name.
        if (primary.Kind != PrimaryInputKind.Path || string.IsNullOrWhiteSpace(primary.Value))
            return name;

        // A directory-shaped answer ("src/") names the folder, not a blank last segment.
        var target = Path.TrimEndingDirectorySeparator(primary.Value.Trim());
        var last = Path.GetFileName(target);
        // For a bare root such as "/", GetFileName is empty even after trimming, so the trimmed
        // path itself is reported.
        return last.Length > 0 ? last : target;
    }

    private async Task<ToolExecutionResult> NoticedAsync(ToolExecutionResult result)
    {
        // The notice goes to the host with CancellationToken.None and is also left on the result.
        // The caller still sees it.
        if (result.Notice is { } notice)
            await host.NoticeAsync(notice, CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Every refusal reaches the model as an error result with the Refused disposition, which keeps
    /// it distinct from a tool that ran and failed.
    /// </summary>
    private static ToolExecutionResult Refused(string message)
        => new(AgentToolResult.Error(message), ToolExecutionDisposition.Refused);
}
