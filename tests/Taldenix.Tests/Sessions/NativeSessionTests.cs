/*
 * Runs one native session from end to end. A service container holds the SQLite session storage
 * and the OpenAI Responses client, a NativeSessionFactory gets its inference from
 * StandInInference, and the LlmApiStandIn server answers the model calls. InitializeAsync builds
 * the container and opens the SessionDatabase before the test runs, and DisposeAsync tears
 * everything down and deletes the temporary home. The test creates a project and a stored session,
 * starts the session and sends two prompts. It checks that each prompt became a model call whose
 * answer lands both in the session's messages and in the store.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.LLM.Providers;
using Taldenix.Persist;
using Taldenix.Stubs.LlmApi;
using Xunit;
using LlmProviderCapabilities = Taldenix.Inference.Connect.LLM.LlmProviderCapabilities;

namespace Taldenix.Tests.Sessions;

/// <summary>
/// A session as NativeSessionFactory opens it over the SQLite session store, with the inference
/// seams that core.inference hands the sessions plugin served by the Responses stand-in.
/// </summary>
public sealed class NativeSessionTests : IAsyncLifetime
{
    /// <summary>
    /// Every settings, persist and session path below lives under this temporary directory, which
    /// DisposeAsync deletes recursively.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("native-session-").FullName;
    private readonly LlmApiStandIn server = new();
    private ServiceProvider provider = null!;

    /// <summary>
    /// The constructor installs the platform's path rules, and xUnit runs it before InitializeAsync
    /// builds any location from home.
    /// </summary>
    public NativeSessionTests() => PathRules.Use(SdkPlatform.CreatePathRules());

    /// <summary>The inference seams over one stand-in connection.</summary>
    private sealed class StandInInference(OpenAiResponsesLlmClient client, LlmConnection connection, string model)
        : ILlmRuntime, IModelCapabilityResolver, IModelListings
    {
        /// <summary>
        /// Every new agent session streams through the shared OpenAiResponsesLlmClient against the
        /// one connection, whatever connectionId asks for, and capabilities are looked up per model
        /// id on that same connection.
        /// </summary>
        public Task<ILlmAgentSession> StartAgentSessionAsync(string connectionId, LlmAgentSessionOptions options, CancellationToken cancellationToken = default)
            => ManagedAgentSession.CreateAsync(connectionId, connection, options, [], client,
                (request, token) => client.StreamAsync(connection, request, token),
                id => client.GetCapabilities(connection, id), new LearnedModelContext(), () => { },
                null, null, null, cancellationToken);

        /// <summary>
        /// Because these members throw, any resume, account usage, settings manager or model list
        /// request made during the test fails the test instead of being answered.
        /// </summary>
        public Task<ILlmAgentSession> ResumeAgentSessionAsync(string connectionId, string threadId, LlmAgentResumeOptions options, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        /// <summary>
        /// Ignores connectionId and reports the capabilities of the model the instance was built
        /// with.
        /// </summary>
        public Task<LlmProviderCapabilities> GetCapabilitiesAsync(string connectionId, CancellationToken cancellationToken = default)
            => Task.FromResult(client.GetCapabilities(connection, model));

        public Task<LlmProviderCapabilities> GetModelCapabilitiesAsync(string connectionId, string modelId, CancellationToken cancellationToken = default)
            => Task.FromResult(client.GetCapabilities(connection, modelId));

        public Task<ConnectionAbilities> ResolveAsync(ModelSelection selection, CancellationToken cancellationToken = default)
            => ResolveAsync(selection.Route, cancellationToken);

        public Task<ConnectionAbilities> ResolveAsync(ModelRoute route, CancellationToken cancellationToken = default)
            => Task.FromResult(new ConnectionAbilities(client.GetCapabilities(connection, route.ModelId)));

        /// <summary>
        /// Lists a single connection holding one model entry whose connection and key names match
        /// the ModelRoute and ModelChoice the test builds from server.Model.
        /// </summary>
        public Task<IReadOnlyList<ConnectionModels>> ReadAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<ConnectionModels>>([new("stand-in", true, [new("stand-in", "openai-api-key", model, model)])]);

        public Task<LlmAccountUsageSnapshot> GetAccountUsageAsync(string connectionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> IsAuthenticatedAsync(string connectionId, CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<OwnedLlmSettingsManager> CreateSettingsManagerAsync(ISetupCommitTarget<LlmSetupChanges> target, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<LlmModel>> ListModelsAsync(string connectionId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    public Task InitializeAsync()
    {
        var locations = new SettingsLocations(home);
        var settings = new CoreSettings(new JsonSettingsProvider(locations), locations);
        var persist = new OsUserPersist(Path.Combine(home, "persist"));
        // DataStoreLocations ties settings, locations and persist together, and the session
        // storage registration below needs it.
        var dataStore = new DataStoreLocations(settings, locations, persist,
            new WorkStops(null!, settings, TimeProvider.System, Log.Logger, null), Log.Logger);
        // The store keeps its database under home/sessions, inside the tree that DisposeAsync
        // deletes.
        var services = new ServiceCollection().AddSqliteSessionStorage(new PosixSessionStoreLocks(), persist,
            new SessionStoreOptions { Location = Path.Combine(home, "sessions") }, dataStore,
            TimeProvider.System, Log.Logger, new InferencePayloadCodec());
        // Registers OpenAiResponsesLlmClient with the container so the test body can resolve it
        // from the provider.
        services.AddInferenceHttpClient<OpenAiResponsesLlmClient>(null);
        provider = services.BuildServiceProvider();
        // Returning the open task makes xUnit wait until the database is open before the test
        // runs.
        return provider.GetRequiredService<SessionDatabase>().OpenAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed first so the services holding the store are gone before its
        // files are removed.
        await provider.DisposeAsync();
        await server.DisposeAsync();
        // Pooled SQLite connections keep the database files open after disposal, so clearing the
        // pools lets the recursive delete succeed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(home, recursive: true);
    }

    [Fact]
    public async Task APromptBecomesAModelCallAndItsAnswerIsStoredInTheSession()
    {
        var store = provider.GetRequiredService<ISessionStore>();
        // Points the Responses transport at the server's base URL and carries a serialized
        // credential.
        var connection = new LlmConnection
        {
            Version = "1",
            Transport = LlmTransport.OpenAiResponses,
            Endpoint = server.BaseUrl,
            Credential = new LlmCredential { ApiKey = "sk-stand-in" }.Serialize(),
        };
        var inference = new StandInInference(provider.GetRequiredService<OpenAiResponsesLlmClient>(), connection, server.Model);
        // The same StandInInference object fills the three inference seams the factory takes.
        var factory = new NativeSessionFactory(inference, inference, inference, new BuiltInTools(ToolRegistry.Default()), store,
            null!, null!, new InferencePayloadCodec(), new AttachmentPreviewPreparer(new UnsupportedAttachmentPreviewEncoder()));
        var project = await store.CreateProjectAsync(home, "Main");
        // The stored model route uses the same connection, key and model names that ReadAsync
        // lists and StartAsync chooses below.
        var stored = await store.CreateSessionAsync(project.Id, "First", new ModelSelection(new ModelRoute("stand-in", "openai-api-key", server.Model)));
        await using var session = factory.Create(stored);
        await session.StartAsync(home, [], new ModelChoice("stand-in", "openai-api-key", server.Model, server.Model),
            mode: PermissionMode.ReadWrite);

        // Both prompts share this one token, so 60 seconds bound the whole exchange rather than
        // each prompt.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var result = await session.PromptAsync([new SessionPromptPart("hello from the test", [], new InputOrigin(InputOriginKind.User))], cancellationToken: timeout.Token);

        // Diagnostic is the failure message, so a run that is not Completed shows its own
        // explanation.
        Assert.True(result.Outcome == InputRunOutcome.Completed, result.Diagnostic);
        Assert.Null(result.CompletionDiagnostic);
        // Exactly one POST to /v1/responses, so one prompt made one model call.
        Assert.Equal(1, server.Requests.Count(seen => seen.Request == "POST /v1/responses"));
        // The person's prompt and the model's answer are the session's transcript, and the store holds both.
        Assert.Equal([("user", "hello from the test"), ("assistant", "hello from the test")],
            session.Messages.Select(message => (message.Role, message.Text)).ToArray());
        // Reads up to 50 of the session's latest turns straight from the store, which checks
        // persistence apart from session.Messages. Both turns carry the same text because the
        // answer repeats the prompt.
        var turns = await store.ReadRecentTurnsAsync(new ConversationOwner(stored.Id), 50, CancellationToken.None);
        Assert.Equal(["hello from the test", "hello from the test"], turns.Turns.Select(turn => turn.Text).ToArray());
        // A completed prompt leaves the session idle before the next prompt is sent.
        Assert.False(session.Busy);

        // The next prompt continues the same conversation on the agent the first one opened.
        var next = await session.PromptAsync([new SessionPromptPart("and again", [], new InputOrigin(InputOriginKind.User))], cancellationToken: timeout.Token);
        Assert.True(next.Outcome == InputRunOutcome.Completed, next.Diagnostic);
        // The texts come in order: the first pair is kept, and the new prompt and its repeated
        // answer follow it.
        Assert.Equal(["hello from the test", "hello from the test", "and again", "and again"],
            session.Messages.Select(message => message.Text).ToArray());
    }
}
