/*
 * Creates one TerminalSessions runtime per plugin context on load, exports it to other plugins as
 * the terminal.shells service and registers the terminal panel. Stop disposes the registrations
 * and then the sessions. Panels reach the runtime through For, which reads a table keyed by the
 * context.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Terminal.Contracts;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Terminal;

public sealed class TerminalPlugin : AgentPlugin
{
    /// <summary>
    /// Keys are held weakly, so an entry does not keep its PluginContext alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PluginContext, TerminalSessions> Sessions = new();
    internal static TerminalSessions For(PluginContext context) => Sessions.TryGetValue(context, out var value) ? value : throw new InvalidOperationException("Terminal is not running.");
    private readonly List<IPluginRegistration> registrations = [];
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        var context = this.Context;
        // Project roots are looked up on each request, and a project the session store does not
        // return resolves to a null directory.
        var sessions = new TerminalSessions(context.Processes, context.TerminalShell, new ProjectRootResolver(async (projectId, token) => (await context.Sessions.GetProjectAsync(projectId, token).ConfigureAwait(false))?.WorkingDirectory), context.Lifetime, context.Services.Logging.CreateLogger("Taldenix.Agent.Plugins.Terminal"));
        // The entry is added before the panel is registered, so a panel that attaches afterwards
        // finds it through For.
        Sessions.Add(context, sessions);
        context.Services.Export<ITerminalShells>("terminal.shells", new TerminalShells(sessions));
        this.registrations.Add(await context.Ui.RegisterAsync<TerminalPanel>("terminal", cancellationToken));
    }
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // Panel registrations are disposed before the sessions they use.
        foreach (var registration in this.registrations) { await registration.DisposeAsync(); }
        this.registrations.Clear();
        if (Sessions.TryGetValue(this.Context, out var sessions))
        {
            Sessions.Remove(this.Context);
            await sessions.DisposeAsync();
        }
    }
}
