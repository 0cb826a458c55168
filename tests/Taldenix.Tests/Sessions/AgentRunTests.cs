/*
 * Runs one agent turn through AgentSessionRunner against an in-process LlmApiStandIn server
 * speaking the OpenAI Responses protocol. RunAsync wires an HTTP client, a connection to the
 * server's base URL, the default built-in tools and a Recorder host. It starts a managed session
 * through StandInRuntime and runs one prompt under a 60-second cancellation. The tests then check
 * what Recorder saw and which requests the server logged.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.LLM.Providers;
using Taldenix.Stubs.LlmApi;
using Xunit;

namespace Taldenix.Tests.Sessions;

/// <summary>
/// The agent run loop (AgentSessionRunner, ToolRunner, ToolResultDelivery) over the library's managed
/// model loop, talking to the Responses stand-in, with the core's built-in tools.
/// </summary>
public sealed class AgentRunTests
{
    /// <summary>
    /// Runs before every test, since xUnit creates a new instance for each one.
    /// </summary>
    public AgentRunTests() => PathRules.Use(SdkPlatform.CreatePathRules());

    /// <summary>
    /// Opens the library's managed agent session on one stand-in connection.
    /// </summary>
    private sealed class StandInRuntime(OpenAiResponsesLlmClient client, LlmConnection connection) : ILlmAgentRuntime
    {
        /// <summary>
        /// Streaming and capability lookups both go through the same client and connection, so
        /// every model request reaches the server.
        /// </summary>
        public Task<ILlmAgentSession> StartAgentSessionAsync(string connectionId, LlmAgentSessionOptions options, CancellationToken cancellationToken = default)
            => ManagedAgentSession.CreateAsync(connectionId, connection, options, [], client,
                (request, token) => client.StreamAsync(connection, request, token),
                model => client.GetCapabilities(connection, model), new LearnedModelContext(), () => { },
                null, null, null, cancellationToken);

        /// <summary>
        /// Resuming is not supported; the tests here only start new sessions.
        /// </summary>
        public Task<ILlmAgentSession> ResumeAgentSessionAsync(string connectionId, string threadId, LlmAgentResumeOptions options, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();
    }

    /// <summary>What the run reports to the session that hosts it.</summary>
    private sealed class Recorder : IAgentHost
    {
        /// <summary>
        /// A concurrent queue, so host callbacks from any thread can add to it. It keeps responses,
        /// tool completions, notices, activities and "denied " plus the target, in arrival order;
        /// progress reports are dropped.
        /// </summary>
        public ConcurrentQueue<object> Seen { get; } = new();
        public ValueTask ResponseAsync(AgentResponse response, CancellationToken cancellationToken) { Seen.Enqueue(response); return ValueTask.CompletedTask; }
        public ValueTask ToolResultAsync(AgentToolCompletion completion, CancellationToken cancellationToken) { Seen.Enqueue(completion); return ValueTask.CompletedTask; }
        public ValueTask ProgressAsync(AgentProgress progress, CancellationToken cancellationToken) => ValueTask.CompletedTask;
        public ValueTask NoticeAsync(string text, CancellationToken cancellationToken) { Seen.Enqueue(text); return ValueTask.CompletedTask; }
        public ValueTask AccessDeniedAsync(string target, CancellationToken cancellationToken) { Seen.Enqueue("denied " + target); return ValueTask.CompletedTask; }
        public ValueTask ActivityAsync(AgentActivity activity, CancellationToken cancellationToken) { Seen.Enqueue(activity); return ValueTask.CompletedTask; }
    }

    private static async Task<(Recorder Host, InputRunOutcome Outcome)> RunAsync(LlmApiStandIn server, string prompt, IReadOnlyList<DenyRule> rules)
    {
        var services = new ServiceCollection();
        services.AddInferenceHttpClient<OpenAiResponsesLlmClient>(null);
        await using var provider = services.BuildServiceProvider();
        var connection = new LlmConnection
        {
            Version = "1",
            Transport = LlmTransport.OpenAiResponses,
            Endpoint = server.BaseUrl,
            Credential = new LlmCredential { ApiKey = "sk-stand-in" }.Serialize(),
        };
        var tools = new BuiltInTools(ToolRegistry.Default());
        var host = new Recorder();
        var runner = new AgentSessionRunner(new StandInRuntime(provider.GetRequiredService<OpenAiResponsesLlmClient>(), connection), tools, host);
        var folder = Path.GetTempPath();
        var options = new AgentRunOptions
        {
            BuiltInTools = await tools.ListToolsAsync(new ToolContextFacts(PermissionMode.ReadWrite) { HelpGroups = ["git"] }),
            AvailableTools = [],
            RunId = Guid.NewGuid(),
            ConnectionId = "stand-in",
            ProviderId = "openai-api-key",
            ModelId = server.Model,
            Context = new AgentToolContext(folder, [folder]),
            Mode = PermissionMode.ReadWrite,
            ManagedRuntime = true,
            Rules = rules,
        };
        // One 60-second token covers both starting the session and running the turn.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var session = await runner.StartAsync(options, cancellationToken: timeout.Token);
        // The session is disposed once the turn ends, after its outcome has been read into the
        // returned tuple.
        await using (session)
            return (host, await runner.RunTurnAsync(session, options, prompt, timeout.Token));
    }

    [Fact]
    public async Task APromptBecomesAModelCallWhoseToolCallRunsAndWhoseAnswerReachesTheHost()
    {
        await using var server = new LlmApiStandIn();
        // The prompt asks the server to call workflow_help with the "git" group.
        var (host, outcome) = await RunAsync(server, """call workflow_help {"group":"git"}""", []);

        Assert.Equal(InputRunOutcome.Completed, outcome);
        // The model asked for the built-in tool; the runner announced it, ran it and stored its result.
        Assert.Equal("workflow_help", Assert.Single(host.Seen.OfType<AgentToolStarted>().Select(started => started.Name).Distinct()));
        Assert.Single(host.Seen.OfType<AgentToolCompletion>());
        // The tool's answer (a refusal, which the Responses route marks as text) went back to the model, whose reply reached the host.
        var answer = Assert.Single(host.Seen.OfType<AgentResponse>());
        Assert.Equal("tool result: [Tool error]No tool group in this run has help.", answer.Message.Content);
        // Two POSTs: the first model call, then the follow-up that carries the tool result.
        Assert.Equal(2, server.Requests.Count(seen => seen.Request == "POST /v1/responses"));
    }

    [Fact]
    public async Task ADenyRuleRefusesTheToolCallAndTheModelIsToldSo()
    {
        await using var server = new LlmApiStandIn();
        // A deny rule on ToolEffect.ReadOnly refuses workflow_help before it runs.
        var (host, outcome) = await RunAsync(server, """call workflow_help {"group":"git"}""", [new DenyRule(ToolEffect.ReadOnly)]);

        Assert.Equal(InputRunOutcome.Completed, outcome);
        // The refusal reaches the host as an access denial for the tool.
        Assert.Contains("denied workflow_help", host.Seen.OfType<string>());
        var answer = Assert.Single(host.Seen.OfType<AgentResponse>());
        Assert.StartsWith("tool result: ", answer.Message.Content);
        // The model still receives a tool result, but not the help tool's own error text, because
        // the tool never ran.
        Assert.DoesNotContain("No tool group", answer.Message.Content);
    }
}
