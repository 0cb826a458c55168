using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed class PluginToolRunFactory
{
    private readonly ToolSourceSwitches switches;
    private readonly ICoreSessions sessions;
    private readonly HostScopes scopes;
    private readonly PluginPublicationState publication;
    private readonly ICommandSandboxProvider processes;
    private readonly CoreSettings settings;
    private readonly AgentRunForeground foreground;

    public PluginToolRunFactory(
        ICoreSessions sessions,
        HostScopes scopes,
        PluginPublicationState publication,
        ICommandSandboxProvider processes,
        ToolSourceSwitches switches,
        CoreSettings settings,
        AgentRunForeground foreground)
    {
        this.switches = switches;
        this.sessions = sessions;
        this.scopes = scopes;
        this.publication = publication;
        this.processes = processes;
        this.settings = settings;
        this.foreground = foreground;
    }

    // One logical Run of the conversation. The session facts are read first; the publication,
    // scope, policy, rules, and the ONE settings read (the retirement grace) are read once and
    // combined into the Run's own immutable Snapshot.
    public async Task<PluginToolRun> PrepareAsync(Guid sessionId, Guid runId, CancellationToken cancellationToken)
    {
        RequireRunId(runId);
        // Session facts are read before anything else, so a session that cannot run fails before
        // any snapshot or process boundary is built.
        var facts = await sessions.PrepareSessionToolRunAsync(sessionId, cancellationToken).ConfigureAwait(false);
        return await BuildAsync(facts, runId, cancellationToken).ConfigureAwait(false);
    }

    // The same preparation for a background worker: the worker and its expected revision are
    // named in one command.
    public async Task<PluginToolRun> PrepareWorkerAsync(Guid workerId, long expectedRevision, Guid runId, CancellationToken cancellationToken)
    {
        RequireRunId(runId);
        // The expected revision goes to the session store along with the worker, so the facts come
        // from a single command naming both.
        var facts = await sessions.PrepareWorkerToolRunAsync(workerId, expectedRevision, cancellationToken).ConfigureAwait(false);
        return await BuildAsync(facts, runId, cancellationToken).ConfigureAwait(false);
    }

    // An empty run identity is refused.
    private static void RequireRunId(Guid runId)
    {
        if (runId == Guid.Empty) throw new ArgumentException("A logical run requires a nonempty identity.", nameof(runId));
    }

    private async Task<PluginToolRun> BuildAsync(ToolRunFacts facts, Guid runId, CancellationToken cancellationToken)
    {
        // Publication and disabled switches are captured before the Run exists. Every turn of the
        // Run then sees the same tool set, even if publication changes mid-run.
        var publication = await this.publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var snapshot = PluginToolRunSnapshot.Capture(
            publication,
            facts.ProjectId,
            facts.SnapshotSessionId,
            facts.WorkerId,
            facts.Policy.Mode,
            this.processes.ProcessCapabilities,
            await this.switches.GetDisabledAsync(cancellationToken).ConfigureAwait(false));
        // The grace is read once per Run, so a settings change applies only to Runs prepared
        // afterwards.
        var processRetirementGrace = await this.settings.ReadPluginRetirementTimeoutAsync(cancellationToken).ConfigureAwait(false);
        var scope = await this.scopes.FileScopeAsync(facts.Scope, cancellationToken).ConfigureAwait(false);
        // The Run's process boundary is created here, at Run preparation, and handed to the Run.
        var processes = new AgentRunProcesses(this.processes, facts.Owner, facts.Scope, runId, facts.Policy, facts.Rules, processRetirementGrace, foreground);
        return new PluginToolRun(
            snapshot,
            facts.Owner,
            facts.ProjectId,
            facts.OriginatingSessionId,
            runId,
            scope,
            facts.Files,
            facts.Policy,
            facts.Rules,
            processes);
    }

    // Composes the turn's context through the Run's published instructions, with the caller's
    // base instructions and available tools, then appends the tool-parameter section.
    internal async Task<ComposedAgentTurnContext> ComposeContextAsync(PluginToolRun run, string prompt, string? baseInstructions, IReadOnlyList<AvailableAgentTool> availableTools, CoreToolCatalog builtInTools, IReadOnlyList<AgentUserRequest> userRequests, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(builtInTools);
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(availableTools);
        ArgumentNullException.ThrowIfNull(userRequests);
        // A closed Run is answered with ObjectDisposedException.
        ObjectDisposedException.ThrowIf(run.IsClosed, run);
        var snapshot = await sessions.ReadSessionSnapshotAsync(run.Owner.Id, cancellationToken).ConfigureAwait(false);
        BackgroundWorkerSnapshot? worker = null;
        if (snapshot?.Kind == ConversationKind.Worker)
        {
            // A worker conversation needs its worker record. If the worker has gone, the turn
            // fails here instead of composing without it.
            worker = await sessions.GetBackgroundWorkerAsync(run.Owner.Id, cancellationToken: cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("The instruction worker is no longer available.");
        }
        // A worker turn passes the worker and no session snapshot, and any other turn passes the
        // snapshot. Null base instructions become empty strings, and the user requests are copied,
        // so later changes to the caller's list do not reach this turn's context.
        var composedContext = await PluginAgentContext.ComposeAsync(run.Snapshot.Instructions, new AgentTurnContext(run.ProjectId, prompt, baseInstructions ?? string.Empty, baseInstructions ?? string.Empty, worker is null ? snapshot : null, worker, run.Owner) { AvailableTools = availableTools, UserRequests = Array.AsReadOnly(userRequests.ToArray()) }, cancellationToken).ConfigureAwait(false);
        // The per-turn tool-parameter section: a NEW ComposedAgentTurnContext every turn.
        var parameterSection = ToolParametersSection(availableTools, builtInTools, run.Snapshot);
        // The section is appended after composition, with a blank line between. When the composed
        // instructions are empty it stands alone, so the context never starts with separators.
        if (parameterSection.Length > 0)
        {
            composedContext = composedContext with
            {
                Instructions = composedContext.Instructions.Length == 0
                    ? parameterSection
                    : string.Concat(composedContext.Instructions, "\n\n", parameterSection),
            };
        }
        return composedContext;
    }

    // Only Parameter *declarations* -- which names a tool takes and what each
    // means -- flow here.
    internal static string ToolParametersSection(IReadOnlyList<AvailableAgentTool> availableTools, CoreToolCatalog builtInTools, PluginToolRunSnapshot snapshot)
    {
        // Parameter names are keyed ordinally in a sorted map, so the section lists each name
        // once, in a stable order that does not depend on tool order. A name shared by two tools
        // keeps the description of whichever tool comes first in availableTools.
        var lines = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var tool in availableTools)
        {
            ToolParameters? parameters;
            if (tool.PluginId is null)
            {
                // A built-in tool's declaration is resolved from the host catalog.
                var descriptor = builtInTools.Find(tool.ProviderName);
                // A built-in tool missing from the host catalog has no declaration and adds
                // nothing. Built-in names take their meanings from the snapshot's shared core
                // parameter descriptions.
                parameters = descriptor is null
                    ? null
                    : new ToolParameters(ToolDeclarationRules.ParameterNames(descriptor.InputSchema), snapshot.CoreToolParameters);
            }
            else
            {
                // Plugin tools are looked up only in the Run's captured snapshot, so a plugin
                // published after preparation adds no parameters to this Run.
                parameters = snapshot.Parameters.GetValueOrDefault(tool.ProviderName);
            }
            if (parameters is null) continue;
            foreach (var name in parameters.Names)
            {
                // The first description found for a name wins.
                if (parameters.Descriptions.TryGetValue(name, out var description)) lines.TryAdd(name, description);
            }
        }
        // With no described parameters the result is empty, which tells the caller to leave the
        // instructions unchanged.
        return lines.Count == 0 ? string.Empty : "Tool parameters (each name means the same in every tool that takes it):\n" + string.Join('\n', lines.Select(line => "- " + line.Key + ": " + line.Value));
    }}
