/*
 * Tests for the Grok subscription provider: it streams a prompt through the registered client with
 * the OAuth token and refuses a connection to any other endpoint before sending. It also checks
 * that an empty enum in a schema falls back to plain JSON-object enforcement. Finally, it checks
 * that a 402 failure read without its diagnostic body keeps only a fallback message.
 */
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.LLM.Providers;
using Taldenix.Stubs.LlmApi;
using Xunit;

namespace Taldenix.Tests.Inference;

/// <summary>
/// The "grok-subscription" provider as its attribute registers it. Its endpoint is fixed (the Grok
/// subscription service), so the test's own handler on the client's named pipeline carries each
/// request to the Responses stand-in on 127.0.0.1.
/// </summary>
public sealed class GrokProviderTests
{
    private sealed class ToStandIn(string baseUrl) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(baseUrl + request.RequestUri!.PathAndQuery["/v1".Length..]);
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task APromptStreamsThroughTheGrokRouteWithTheOAuthTokenAndAnOldEndpointIsRefused()
    {
        await using var server = new LlmApiStandIn();
        var services = new ServiceCollection();
        new GrokConnectProviderAttribute().RegisterServices(services);
        // The handler joins the pipeline named after the client type, so only that client's
        // requests are redirected.
        services.AddHttpClient(nameof(GrokResponsesLlmClient)).AddHttpMessageHandler(() => new ToStandIn(server.BaseUrl));
        await using var provider = services.BuildServiceProvider();
        // The attribute must register exactly one ILlmClient, and it must be the Grok client.
        var client = Assert.IsType<GrokResponsesLlmClient>(Assert.Single(provider.GetServices<ILlmClient>()));
        // The connection names the fixed subscription endpoint; the handler, not the endpoint,
        // decides where the request really goes.
        var connection = new LlmConnection
        {
            Version = "1",
            Transport = LlmTransport.XaiResponses,
            Endpoint = XaiRequestHeaders.SubscriptionEndpoint,
            Credential = new LlmCredential { OAuth = new LlmOAuthTokens { AccessToken = "grok-token" } }.Serialize(),
        };
        var request = new LlmChatRequest { ModelId = server.Model, Messages = [new LlmChatMessage("user", "hello grok")] };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        var events = new List<LlmStreamEvent>();
        await foreach (var item in client.StreamAsync(connection, request, timeout.Token))
            events.Add(item);

        Assert.Equal("hello grok", Assert.Single(events.OfType<LlmChatCompletionEvent>()).Result.Text);
        Assert.Contains(server.Requests, seen => seen.Request == "POST /v1/responses" && seen.Authorization == "Bearer grok-token");
        // A connection still pointing elsewhere is refused before anything is sent.
        var sent = server.Requests.Count;
        await Assert.ThrowsAsync<ArgumentException>(async () =>
        {
            await foreach (var _ in client.StreamAsync(connection with { Endpoint = server.BaseUrl }, request, timeout.Token)) { }
        });
        Assert.Equal(sent, server.Requests.Count);
    }

    [Fact]
    public void ASchemaWithAnEmptyEnumIsNotSentAsASchemaButFallsBackToAJsonObject()
    {
        // An enum with no allowed values can't be sent as a provider schema.
        using var schema = System.Text.Json.JsonDocument.Parse("""{"type":"object","properties":{"kind":{"enum":[]}}}""");
        var request = new LlmStructuredOutputRequest { Name = "answer", Schema = schema.RootElement };
        // Even with default capabilities, this schema resolves to JSON-object enforcement rather
        // than a schema.
        Assert.Equal(LlmStructuredOutputEnforcement.ProviderJsonObject, XaiSchemaLimits.ResolveEnforcement(request, new LlmProviderCapabilities()));
    }

    [Theory]
    [InlineData("out of credits, see account 42")]
    [InlineData("""{"code":"billing","detail":"account 42"}""")]
    public async Task WithoutTheDiagnosticBodyAnEntitlementFailureWithNoMessageCarriesOnlyTheFallback(string body)
    {
        // 402 Payment Required stands for an entitlement failure; both a plain-text body and a
        // JSON body are tried.
        using var response = new HttpResponseMessage(System.Net.HttpStatusCode.PaymentRequired) { Content = new StringContent(body) };
        // With diagnosticBody false, the body must not leak into the thrown message or the inner
        // provider exception.
        var error = await Assert.ThrowsAsync<Taldenix.Inference.Common.InferenceException>(() => XaiErrorClassifier.ThrowIfUnsuccessfulAsync(response, diagnosticBody: false));
        Assert.DoesNotContain("account 42", error.Message);
        Assert.Equal("Provider rejected the request", Assert.IsType<LlmProviderException>(error.InnerException).SanitizedResponseBody);
    }
}
