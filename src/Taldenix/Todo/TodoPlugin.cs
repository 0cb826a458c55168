namespace Taldenix.Todo;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Runtime.CompilerServices;
using System.Text.Json;

public sealed class TodoPlugin : AgentPlugin, IAgentToolHandler, IAgentTurnContextHandler
{
    public const string PanelId = "tasks";
    private readonly List<IPluginRegistration> registrations = [];
    /// <summary>
    /// Each coordinator is keyed weakly by its context, so For can reach it from a static method.
    /// </summary>
    private static readonly ConditionalWeakTable<PluginContext, TodoCoordinator> Coordinators = [];
    private IPluginRegistration? clearing;
    private IConversationClears? clears;

    /// <summary>
    /// Throws before OnLoad has added the coordinator and after Stop has removed it.
    /// </summary>
    internal static TodoCoordinator For(PluginContext context)
        => Coordinators.TryGetValue(context, out TodoCoordinator store) ? store : throw new InvalidOperationException("Todo is not running.");
    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        clears = Context.Services.Import<IConversationClears>("core.sessions", "sessions.clears");
        // ConditionalWeakTable.Add throws if this context already has a coordinator, so a second
        // OnLoad without Stop fails here.
        Coordinators.Add(Context, new(Context.Sessions, Context.DataStore, Context.BackgroundWorkers));
        registrations.Add(await Context.Tools.RegisterAsync("todo", this, cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.AgentContext.RegisterAsync(PanelId, this, cancellationToken).ConfigureAwait(false));
        registrations.Add(await Context.Ui.RegisterAsync<TasksPanel>(PanelId, cancellationToken).ConfigureAwait(false));
    }
    public override async ValueTask Start(CancellationToken cancellationToken)
    {
        // clears is only assigned in OnLoad, so Start depends on OnLoad having run first.
        clearing = await clears!.RegisterAsync(Context.Plugin.Id, new TodoClear(For(Context)), cancellationToken).ConfigureAwait(false);
    }
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        try
        {
            TodoResult result = await For(Context).ExecuteAsync(TodoRequest.Parse(input), context.Owner, context.ProjectId, context.OriginatingSessionId, cancellationToken).ConfigureAwait(false);
            return AgentToolResult.Ok(JsonSerializer.Serialize(result, TodoJson.Options));
        }
        catch (TodoException error) { return Failure(error.Code, error.Message); }
        catch (IOException error) { return Failure("storage-unavailable", error.Message); }
        catch (UnauthorizedAccessException error) { return Failure("storage-unavailable", error.Message); }
        catch (KeyNotFoundException error) { return Failure("owner-unavailable", error.Message); }
    }
    private static AgentToolResult Failure(string code, string message)
        => AgentToolResult.Error(JsonSerializer.Serialize(new { error = new { code, message } }, TodoJson.Options));
    public async ValueTask<AgentTurnContextResult> ApplyAsync(AgentTurnContext turn, CancellationToken cancellationToken)
    {
        return new() { PromptSuffix = await For(Context).PromptSuffixAsync(turn, cancellationToken).ConfigureAwait(false) };
    }

    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        // Nulling clearing lets a repeated Stop skip it. The coordinator is removed last, so For
        // throws after Stop.
        if (clearing is not null) await clearing.DisposeAsync().ConfigureAwait(false);
        clearing = null;
        foreach (IPluginRegistration registration in registrations) await registration.DisposeAsync().ConfigureAwait(false);
        registrations.Clear();
        if (Coordinators.TryGetValue(Context, out TodoCoordinator coordinator)) { coordinator.Dispose(); Coordinators.Remove(Context); }
    }
}
