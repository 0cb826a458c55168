using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.SessionControl.Plugin;

/// <summary>
/// Registers each session control tool with the host on load and releases the
/// registrations in reverse order on stop.
/// </summary>
public sealed class SessionControlPlugin : AgentPlugin
{
    private readonly List<IPluginRegistration> registrations = [];

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        // If a registration fails midway, the earlier ones stay listed, so Stop still releases
        // them.
        foreach (var id in SessionControlTool.Ids)
            registrations.Add(await Context.Tools.RegisterAsync(
                id,
                new SessionControlTool(id, Context.Sessions, Context.BackgroundWorkers),
                cancellationToken));
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        foreach (var registration in registrations.AsEnumerable().Reverse())
            await registration.DisposeAsync();
        // Clearing keeps a second Stop from disposing the same registrations again.
        registrations.Clear();
    }
}
