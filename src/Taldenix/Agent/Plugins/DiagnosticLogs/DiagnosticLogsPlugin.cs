/*
 * Sets up the diagnostic logs plugin on load and tears it down on stop. One tool implementation
 * and one cursor store are bundled with the host's diagnostics, sessions and commands into the
 * services behind the logs tool. That tool is published as the only tool of a global, ready
 * "workflow" source, next to the workflow help and guidance registrations. Every registration goes
 * into one list, which Stop disposes, before it disposes the cursor store.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Plugins.DiagnosticLogs;
public sealed class DiagnosticLogsPlugin : AgentPlugin
{
    /// <summary>
    /// Owned registrations, kept so that Stop can dispose each one and then clear the list.
    /// </summary>
    private readonly List<IPluginRegistration> registrations = new();
    /// <summary>
    /// Null until OnLoad creates it and again after Stop.
    /// </summary>
    private CursorStore? cursors;
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        ToolImplementation implementation = new(Context.Plugin.Id, Context.GenerationId);
        cursors = new CursorStore(CursorStoreLimits.Default, TimeProvider.System);
        DiagnosticsServices services = new(implementation, cursors, Context.Diagnostics, Context.Sessions, Context.Commands);
        registrations.Add(await WorkflowHelp.RegisterAsync(Context.Tools, "Log diagnostics",
                typeof(DiagnosticLogsPlugin).Assembly, cancellationToken)
            .ConfigureAwait(false));
        IPluginToolSourceRegistration tools = await Context.Tools.RegisterSourceAsync("workflow",
            cancellationToken).ConfigureAwait(false);
        // Recorded before publishing, so the source is in the list for Stop even if the publish
        // call throws.
        registrations.Add(tools);
        await tools.PublishAsync(new ToolSourceSnapshot("default", new ToolSourceScope(ToolSourceScopeKind.Global, null),
            ToolSourceState.Ready,[new DiscoveredTool(LogsToolDefinitions.LogsDefinition, new LogsTool(services))], null) {
            DisplayName = "Log diagnostics", ControlKey = Context.Plugin.Id}, cancellationToken).ConfigureAwait(false);
        registrations.Add(await Context.AgentContext.RegisterAsync("workflow-guidance",
            new WorkflowGuidance(implementation, LogDiagnosticsGuidance.Clauses), cancellationToken)
            .ConfigureAwait(false));
    }
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        foreach (IPluginRegistration registration in registrations) await registration.DisposeAsync()
            .ConfigureAwait(false);
        registrations.Clear();
        // The null check covers a Stop that runs when OnLoad never got as far as creating the
        // store.
        cursors?.Dispose();
        cursors = null;
    }
}
