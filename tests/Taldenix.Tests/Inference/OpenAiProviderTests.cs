/*
 * Drives OpenAiResponsesLlmClient and OpenAiEmbeddingClient against an LlmApiStandIn server,
 * resolving both from a container built the way their registration builds them. Each test starts
 * its own server. The helpers build a fresh container and a connection that carries an API key
 * credential to that server's base URL, and they collect a stream under a 30-second cancellation.
 * Text streaming, tool calls, an error status, model listing and embeddings are covered.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.LLM.Providers;
using Taldenix.Stubs.LlmApi;
using Xunit;

namespace Taldenix.Tests.Inference;

/// <summary>
/// The "openai-api-key" provider's clients, made as its registration makes them (named SDK HTTP
/// pipelines from the generation pool), talking to the Responses stand-in on 127.0.0.1.
/// </summary>
public sealed class OpenAiProviderTests
{
    /// <summary>
    /// Each call builds a new container that the caller disposes, so no HTTP pipeline is shared
    /// between tests.
    /// </summary>
    private static ServiceProvider Services()
    {
        var services = new ServiceCollection();
        services.AddInferenceHttpClient<OpenAiResponsesLlmClient>(null);
        services.AddInferenceHttpClient<OpenAiEmbeddingClient>(null);
        return services.BuildServiceProvider();
    }

    private static LlmConnection Connection(LlmApiStandIn server) => new()
    {
        Version = "1",
        Transport = LlmTransport.OpenAiResponses,
        Endpoint = server.BaseUrl,
        Credential = new LlmCredential { ApiKey = "sk-stand-in" }.Serialize(),
    };

    /// <summary>
    /// Collects every stream event into a list. The container is disposed only after the stream
    /// ends, because the client is resolved from it.
    /// </summary>
    private static async Task<List<LlmStreamEvent>> StreamAsync(LlmApiStandIn server, LlmChatRequest request)
    {
        using var services = Services();
        var client = services.GetRequiredService<OpenAiResponsesLlmClient>();
        var events = new List<LlmStreamEvent>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await foreach (var item in client.StreamAsync(Connection(server), request, timeout.Token))
            events.Add(item);
        return events;
    }

    [Fact]
    public async Task APromptStreamsToTheEndpointAndTheReplyComesBackAsDeltasAndACompletion()
    {
        await using var server = new LlmApiStandIn();
        var events = await StreamAsync(server, new LlmChatRequest
        {
            ModelId = server.Model,
            Messages = [new LlmChatMessage("user", "hello from the connect layer")],
        });

        // The server's reply repeats the prompt, so joining the deltas in order must rebuild it.
        // More than one delta proves that the text arrived in pieces rather than as one chunk.
        Assert.Equal("hello from the connect layer", string.Concat(events.OfType<LlmTextDeltaEvent>().Select(delta => delta.Delta)));
        Assert.True(events.OfType<LlmTextDeltaEvent>().Count() > 1);
        var completion = Assert.Single(events.OfType<LlmChatCompletionEvent>());
        Assert.Equal("hello from the connect layer", completion.Result.Text);
        Assert.Empty(completion.Result.ToolCalls);
        // The API key goes out as the bearer token, to the connection's own endpoint.
        Assert.Contains(server.Requests, seen => seen.Request == "POST /v1/responses" && seen.Authorization == "Bearer sk-stand-in");
    }

    [Fact]
    public async Task AToolRequestedByTheModelArrivesAsACompletedToolCallWithItsArguments()
    {
        await using var server = new LlmApiStandIn();
        using var schema = JsonDocument.Parse("""{"type":"object","properties":{"city":{"type":"string"}},"required":["city"]}""");
        // The prompt asks the server to call weather with the JSON that follows. Clone gives the
        // tool schema an element that does not depend on the schema document's lifetime.
        var events = await StreamAsync(server, new LlmChatRequest
        {
            ModelId = server.Model,
            Messages = [new LlmChatMessage("user", """call weather {"city":"Oslo"}""")],
            Tools = [new LlmToolDefinition { Name = "weather", Description = "The weather in a city.", InputSchema = schema.RootElement.Clone() }],
        });

        var call = Assert.IsType<LlmToolCall>(Assert.Single(events.OfType<LlmToolCallCompletedEvent>()).ToolCall);
        Assert.Equal("weather", call.Name);
        Assert.Equal("Oslo", JsonDocument.Parse(call.ArgumentsJson).RootElement.GetProperty("city").GetString());
        // The completion lists the same tool call id as the completed event, so a caller can match
        // the two.
        Assert.Equal(call.Id, Assert.Single(Assert.Single(events.OfType<LlmChatCompletionEvent>()).Result.ToolCalls).Id);
    }

    [Fact]
    public async Task AnEndpointThatRefusesTheRequestFailsTheStreamWithItsStatusAndNoKey()
    {
        await using var server = new LlmApiStandIn();
        using var services = Services();
        var client = services.GetRequiredService<OpenAiResponsesLlmClient>();
        // Appending /elsewhere points the client at a path the server does not serve, and the
        // server answers 404 there.
        var connection = Connection(server) with { Endpoint = server.BaseUrl + "/elsewhere" };

        var failure = await Assert.ThrowsAsync<LlmProviderException>(async () =>
        {
            await foreach (var _ in client.StreamAsync(connection, new LlmChatRequest { ModelId = server.Model, Messages = [new LlmChatMessage("user", "hi")] })) { }
        });
        Assert.Equal(System.Net.HttpStatusCode.NotFound, failure.StatusCode);
        // The refusal is read from the status, not mistaken for a stream that broke off.
        Assert.False(failure.IsResponseStreamInterrupted);
        // ToString includes the message, inner exceptions and stack trace, so the key must be
        // absent from all of them.
        Assert.DoesNotContain("sk-stand-in", failure.ToString(), StringComparison.Ordinal);
    }

    [Fact]
    public async Task ModelsAreListedFromTheEndpointAndEmbeddingsComeBackOnePerInput()
    {
        await using var server = new LlmApiStandIn();
        using var services = Services();
        var connection = Connection(server);

        // Model listing uses the same connection and credential as streaming, and the server
        // offers exactly its one Model.
        var models = await services.GetRequiredService<OpenAiResponsesLlmClient>().ListModelsAsync(connection);
        Assert.Equal(server.Model, Assert.Single(models).Id);

        var embeddings = services.GetRequiredService<OpenAiEmbeddingClient>();
        var result = await embeddings.EmbedAsync(connection, new LlmEmbeddingRequest
        {
            ModelId = "stand-in-embedding",
            Inputs = [new TextEmbeddingInput("apple"), new TextEmbeddingInput("apple"), new TextEmbeddingInput("zebra")],
        });
        // Two equal inputs give equal vectors and a different input gives a different vector. This
        // shows one vector per input, in input order.
        Assert.Equal(3, result.Vectors.Count);
        Assert.Equal(result.Vectors[0], result.Vectors[1]);
        Assert.NotEqual(result.Vectors[0], result.Vectors[2]);
        // A transport the client does not serve is refused before any request.
        Assert.Throws<NotSupportedException>(() => embeddings.ValidateRequest(connection with { Transport = LlmTransport.XaiResponses },
            new LlmEmbeddingRequest { ModelId = "m", Inputs = [new TextEmbeddingInput("x")] }));
    }
}
