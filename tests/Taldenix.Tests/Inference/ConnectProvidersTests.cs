/*
 * Tests the connect layer that AddLlmConnect assembles. One test reads the registered
 * LlmProviderDefinition instances and checks that each provider assembly is loaded and carries
 * LlmConnectProviderAttribute. The other points an OpenAiResponses connection at LlmApiStandIn's
 * BaseUrl and runs one agent turn. In that turn the model calls a weather tool, the handler
 * answers, and both the reply and the captured context carry the result.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Stubs.LlmApi;
using Xunit;

namespace Taldenix.Tests.Inference;

/// <summary>
/// The connect layer as AddLlmConnect composes it: providers found as assemblies beside the library,
/// and an agent session of the "openai-api-key" provider running a tool round against the stand-in.
/// </summary>
public sealed class ConnectProvidersTests
{
    /// <summary>The host's connection source, reduced to the one connection a test uses.</summary>
    private sealed class OneConnection(LlmConnection connection) : ILlmConnectionSource
    {
        /// <summary>
        /// Any id other than c1 throws KeyNotFoundException.
        /// </summary>
        public Task<LlmConnection> GetConnectionAsync(string connectionId, CancellationToken cancellationToken = default) =>
            connectionId == "c1" ? Task.FromResult(connection) : throw new KeyNotFoundException(connectionId);

        /// <summary>
        /// A credential that a provider saves is dropped.
        /// </summary>
        public Task SaveCredentialAsync(string connectionId, string credentialJson, string expectedVersion, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;
    }

    /// <summary>The host's engine list, empty: the self-host provider is registered but unused here.</summary>
    internal sealed class NoEngines : ILlmSelfHost
    {
        /// <summary>
        /// The list is always empty, and every lookup by engine throws KeyNotFoundException naming
        /// the engine id.
        /// </summary>
        public Task<IReadOnlyList<LlmSelfHostEngine>> ListEnginesAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<LlmSelfHostEngine>>([]);
        public Task<ILlmInference> GetInferenceAsync(string engineId, CancellationToken cancellationToken = default) => throw new KeyNotFoundException(engineId);
        public Task<IEmbeddingInference> GetEmbeddingInferenceAsync(string engineId, CancellationToken cancellationToken = default) => throw new KeyNotFoundException(engineId);
        public LlmCapabilities GetCapabilities(string engineId, string modelId) => throw new KeyNotFoundException(engineId);
    }

    [Fact]
    public void EachProviderIsFoundAsItsOwnAssemblyBesideTheLibrary()
    {
        var services = new ServiceCollection().AddLlmConnect();

        // Definitions are registered as instances, so ImplementationInstance holds each one; the
        // ids are sorted ordinally so the comparison does not depend on registration order.
        var definitions = services.Where(service => service.ServiceType == typeof(LlmProviderDefinition))
            .Select(service => ((LlmProviderDefinition)service.ImplementationInstance!).Id).Order(StringComparer.Ordinal);
        Assert.Equal(["chatgpt-subscription", "claude-subscription", "gemini-subscription", "grok-subscription", "openai-api-key", "self-host"], definitions);
        // Each short name is appended to the Taldenix.Inference.Connect. prefix and must match
        // exactly one assembly loaded once AddLlmConnect has run.
        foreach (var name in new[] { "Codex", "OpenAI", "SelfHost", "Antigravity", "Claude", "Grok" })
        {
            var assembly = Assert.Single(AppDomain.CurrentDomain.GetAssemblies(), loaded => loaded.GetName().Name == "Taldenix.Inference.Connect." + name);
            Assert.NotNull(System.Reflection.CustomAttributeExtensions.GetCustomAttribute<LlmConnectProviderAttribute>(assembly));
        }
    }

    [Fact]
    public async Task AnAgentTurnRunsTheToolTheModelCallsAndAnswersWithItsResult()
    {
        // Declared first, so the server is disposed after the provider, scope and session that use
        // it.
        await using var server = new LlmApiStandIn();
        var services = new ServiceCollection().AddLlmConnect();
        services.AddSingleton<ILlmSelfHost, NoEngines>();
        using var data = new CliProviderTests.TemporaryDataFolder();
        services.AddSingleton<ILlmDataFolder>(data);
        // The API key is serialized into the connection's Credential JSON, and the endpoint is the
        // local server's base URL.
        services.AddSingleton<ILlmConnectionSource>(new OneConnection(new LlmConnection
        {
            Version = "1",
            Transport = LlmTransport.OpenAiResponses,
            Endpoint = server.BaseUrl,
            Credential = new LlmCredential { ApiKey = "sk-stand-in" }.Serialize(),
        }));
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var agents = scope.ServiceProvider.GetRequiredService<LlmAgentProviderService>();
        using var schema = JsonDocument.Parse("""{"type":"object","properties":{"city":{"type":"string"}},"required":["city"]}""");
        var asked = new List<string>();
        // A 30-second cap keeps a hung turn from blocking the test run.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        await using var session = await agents.StartSessionAsync("c1", new LlmAgentSessionOptions
        {
            ModelId = server.Model,
            Tools = [new LlmAgentToolDefinition { Name = "weather", Description = "The weather in a city.", InputSchema = schema.RootElement.Clone() }],
            ToolHandler = (call, _) =>
            {
                // Records each call as name:city, so the test can check the arguments the model
                // sent.
                asked.Add(call.Name + ":" + call.Arguments.GetProperty("city").GetString());
                return Task.FromResult(LlmToolOutput.FromText("sunny"));
            },
        }, timeout.Token);
        var events = new List<LlmAgentEvent>();
        await foreach (var item in session.RunTurnAsync(new LlmAgentTurnRequest { Input = [new LlmAgentTextContent("""call weather {"city":"Oslo"}""")] }, timeout.Token))
            events.Add(item);

        // The model asked once, for Oslo.
        Assert.Equal(["weather:Oslo"], asked);
        // Only the last tool event is checked, and it must report success.
        var done = Assert.IsType<LlmAgentToolEvent>(events.OfType<LlmAgentToolEvent>().Last());
        Assert.True(done.Success);
        // The second step carried the tool's output back; the stand-in answers it in words.
        Assert.Equal("tool result: sunny", Assert.Single(events.OfType<LlmAgentMessageCompletedEvent>()).Text);
        Assert.Equal(LlmAgentCompletionReason.Completed, Assert.IsType<LlmAgentTurnCompletedEvent>(events[^1]).Reason);
        // The call and its result stay in the session's context for the next turn.
        var context = await session.CaptureContextAsync(cancellationToken: timeout.Token);
        // At least one context entry must hold exactly one tool result, so a next turn can see the
        // call's output.
        Assert.Contains(context.Entries, entry => entry.Message.ToolResults.Count == 1);
    }
}
