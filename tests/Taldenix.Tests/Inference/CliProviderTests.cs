/*
 * Runs the command-line LLM providers end to end. Each test builds a service container with
 * AddLlmConnect, a temporary data folder, an empty self-host engine list and one connection "c1"
 * whose Endpoint is the path of a program under stubs/. Through LlmProviderService and
 * LlmAgentProviderService the tests stream a chat reply, run an agent turn, serve a tool call that
 * the model requests, and drive the settings sheet's check action and model list. Every run is
 * bounded by a 60-second cancellation token.
 */
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Xunit;

namespace Taldenix.Tests.Inference;

/// <summary>
/// The command-line providers as AddLlmConnect registers them, each started by path: the stand-in
/// programs in stubs/ speak the stream-json the clients read and echo the prompt's last line.
/// </summary>
public sealed class CliProviderTests
{
    /// <summary>
    /// Answers only for the id "c1" and throws KeyNotFoundException for any other, so a request
    /// routed to a wrong id fails; saving a credential does nothing.
    /// </summary>
    private sealed class OneConnection(LlmConnection connection) : ILlmConnectionSource
    {
        public Task<LlmConnection> GetConnectionAsync(string connectionId, CancellationToken cancellationToken = default) =>
            connectionId == "c1" ? Task.FromResult(connection) : throw new KeyNotFoundException(connectionId);

        public Task SaveCredentialAsync(string connectionId, string credentialJson, string expectedVersion, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }

    /// <summary>
    /// Each instance creates its own temporary folder and deletes it with its contents on Dispose;
    /// ConnectProvidersTests reuses this class.
    /// </summary>
    internal sealed class TemporaryDataFolder : ILlmDataFolder, IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("taldenix-llm-").FullName;
        public ValueTask<string> ReadAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(Path);
        public void Dispose() => Directory.Delete(Path, recursive: true);
    }

    internal static string StandIn(string folder, string program)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(System.IO.Path.Combine(root, "Taldenix.sln"))) root = System.IO.Path.GetDirectoryName(root)!;
        return System.IO.Path.Combine(root, "stubs", folder, program);
    }

    /// <summary>
    /// The transport selects which provider serves c1, and the executable path goes in Endpoint.
    /// </summary>
    private static ServiceProvider Services(LlmTransport transport, string executable, TemporaryDataFolder data)
    {
        var services = new ServiceCollection().AddLlmConnect();
        services.AddSingleton<ILlmDataFolder>(data);
        // NoEngines from ConnectProvidersTests fills the self-host dependency with an empty engine
        // list.
        services.AddSingleton<ILlmSelfHost, ConnectProvidersTests.NoEngines>();
        services.AddSingleton<ILlmConnectionSource>(new OneConnection(new LlmConnection
        {
            Version = "1",
            Transport = transport,
            Endpoint = executable,
        }));
        return services.BuildServiceProvider();
    }

    private static async Task<List<LlmStreamEvent>> StreamAsync(LlmTransport transport, string executable, string modelId, string text)
    {
        using var data = new TemporaryDataFolder();
        // Declared after the data folder, so the service provider is disposed before the folder is
        // deleted.
        await using var provider = Services(transport, executable, data);
        var llm = provider.GetRequiredService<LlmProviderService>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var events = new List<LlmStreamEvent>();
        // Sends one user message and collects every streamed event until the stream ends or the
        // timeout cancels it.
        await foreach (var item in llm.StreamAsync("c1", new LlmChatRequest { ModelId = modelId, Messages = [new LlmChatMessage("user", text)] }, timeout.Token))
            events.Add(item);
        return events;
    }

    [Fact]
    public async Task AnAntigravityPromptRunsTheAgyProgramAndItsReplyStreamsBack()
    {
        var events = await StreamAsync(LlmTransport.GoogleAntigravityCli, StandIn("AntigravityCli", "agy"), "auto", "hello from the test");

        // The text deltas, joined in order, must contain the prompt, and the last event must be
        // the completion carrying it as well.
        Assert.Contains("hello from the test", string.Concat(events.OfType<LlmTextDeltaEvent>().Select(delta => delta.Delta)));
        var completion = Assert.IsType<LlmChatCompletionEvent>(events[^1]);
        Assert.Contains("hello from the test", completion.Result.Text);
    }

    [Fact]
    public void AnAntigravityQuotaWhoseRemainingFractionIsNullReadsAsUnknown()
    {
        // A quota whose remaining_fraction is null must map to Unknown rather than to a number.
        var usage = Taldenix.Inference.Connect.LLM.Providers.AntigravityAccountUsageParser.Parse("""{"quota":{"pro":{"remaining_fraction":null}}}""", DateTimeOffset.UnixEpoch);
        Assert.Equal(LlmQuotaState.Unknown, Assert.Single(usage.Quotas).State);
    }

    [Fact]
    public async Task AClaudePromptRunsTheClaudeProgramAndItsReplyStreamsBack()
    {
        var events = await StreamAsync(LlmTransport.AnthropicClaudeCli, StandIn("ClaudeCli", "claude"), "claude-sonnet-4-5", "hello from the test");

        // The exact text is checked here: the same string must come from the joined deltas and
        // from the completion, and the usage must report 5 output tokens.
        Assert.Equal("echo: hello from the test", string.Concat(events.OfType<LlmTextDeltaEvent>().Select(delta => delta.Delta)));
        var completion = Assert.IsType<LlmChatCompletionEvent>(events[^1]);
        Assert.Equal("echo: hello from the test", completion.Result.Text);
        Assert.Equal(5, completion.Result.Usage?.OutputTokens);
    }

    [Fact]
    public async Task AClaudeAgentSessionRunsAPromptThroughTheClaudeProgram()
    {
        using var data = new TemporaryDataFolder();
        await using var provider = Services(LlmTransport.AnthropicClaudeCli, StandIn("ClaudeCli", "claude"), data);
        // The agent service is resolved from an async scope, which is disposed after the session
        // declared below it.
        await using var scope = provider.CreateAsyncScope();
        var agents = scope.ServiceProvider.GetRequiredService<LlmAgentProviderService>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await using var session = await agents.StartSessionAsync("c1", new LlmAgentSessionOptions
        {
            ModelId = "claude-sonnet-4-5",
            Runtime = new LlmAgentNativeRuntimeOptions { WorkingDirectory = data.Path },
        }, timeout.Token);
        var events = new List<LlmAgentEvent>();
        await foreach (var item in session.RunTurnAsync(new LlmAgentTurnRequest { Input = [new LlmAgentTextContent("hello from the agent test")] }, timeout.Token))
            events.Add(item);

        Assert.Equal("echo: hello from the agent test", string.Concat(events.OfType<LlmAgentTextDeltaEvent>().Select(delta => delta.Delta)));
        Assert.Equal("echo: hello from the agent test", Assert.Single(events.OfType<LlmAgentMessageCompletedEvent>()).Text);
        // The last event must be the turn-completed event with reason Completed.
        Assert.Equal(LlmAgentCompletionReason.Completed, Assert.IsType<LlmAgentTurnCompletedEvent>(events[^1]).Reason);
    }

    [Fact]
    public async Task AClaudeAgentSessionServesTheModelsToolCallOverItsMcpServer()
    {
        using var data = new TemporaryDataFolder();
        await using var provider = Services(LlmTransport.AnthropicClaudeCli, StandIn("ClaudeCli", "claude"), data);
        await using var scope = provider.CreateAsyncScope();
        var agents = scope.ServiceProvider.GetRequiredService<LlmAgentProviderService>();
        using var schema = System.Text.Json.JsonDocument.Parse("""{"type":"object","properties":{"city":{"type":"string"}},"required":["city"]}""");
        var asked = new List<string>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await using var session = await agents.StartSessionAsync("c1", new LlmAgentSessionOptions
        {
            ModelId = "claude-sonnet-4-5",
            Runtime = new LlmAgentNativeRuntimeOptions { WorkingDirectory = data.Path },
            Tools = [new LlmAgentToolDefinition { Name = "weather", Description = "The weather in a city.", InputSchema = schema.RootElement.Clone() }],
            ToolHandler = (call, _) =>
            {
                // Records each call as name:city, so the test can check that the tool ran once
                // with the model's arguments.
                asked.Add(call.Name + ":" + call.Arguments.GetProperty("city").GetString());
                return Task.FromResult(LlmToolOutput.FromText("sunny"));
            },
        }, timeout.Token);
        var events = new List<LlmAgentEvent>();
        await foreach (var item in session.RunTurnAsync(new LlmAgentTurnRequest { Input = [new LlmAgentTextContent("""call weather {"city":"Oslo"}""")] }, timeout.Token))
            events.Add(item);

        // The handler ran exactly once, for Oslo.
        Assert.Equal(["weather:Oslo"], asked);
        Assert.True(events.OfType<LlmAgentToolEvent>().Last().Success);
        // The final message echoes the tool's output, which shows the result went back through the
        // session's MCP server to the program.
        Assert.Equal("echo: tool result: sunny", events.OfType<LlmAgentMessageCompletedEvent>().Last().Text);
        Assert.Equal(LlmAgentCompletionReason.Completed, Assert.IsType<LlmAgentTurnCompletedEvent>(events[^1]).Reason);
    }

    /// <summary>
    /// Throws on any commit, so the check and the model query run without committing the draft.
    /// </summary>
    private sealed class NoCommit : ISetupCommitTarget<LlmSetupChanges>
    {
        public Task<SetupCommitResult> CommitAsync(LlmSetupChanges changes, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task AClaudeConnectionIsCheckedThroughTheClaudeProgramAndListsItsModelsInTheSheet()
    {
        using var data = new TemporaryDataFolder();
        await using var provider = Services(LlmTransport.AnthropicClaudeCli, StandIn("ClaudeCli", "claude"), data);
        await using var manager = provider.GetRequiredService<LlmProviderService>().CreateSettingsManager(new NoCommit());
        // Opens a new draft named draft-1 with the Create intent and no existing configuration id.
        var settings = await manager.OpenAsync(LlmTransport.AnthropicClaudeCli, new SetupConfigurationIdentity(SetupChangeIntent.Create, "draft-1", null));
        // Finds the single text field with id endpoint across all steps and sections and sets it
        // to the program path.
        settings.Steps.SelectMany(step => step.Sections).SelectMany(section => section.Fields).OfType<SetupTextField>()
            .Single(field => field.Description.Id == "endpoint").SetValue(StandIn("ClaudeCli", "claude"));

        // "check" runs the connection check through the program; the model query then lists what
        // the program reports.
        var check = await manager.RunAsync(settings, "check");
        var models = await manager.QueryChoicesAsync(settings, "model", new SetupChoiceQuery());

        Assert.Equal(SetupActionState.Completed, check.State);
        // The completed check also marks the draft as authenticated.
        Assert.True(settings.Status.Authenticated.Value);
        Assert.Equal(["claude-sonnet-4-5"], models.Choices.Select(choice => choice.Value));
    }
}
