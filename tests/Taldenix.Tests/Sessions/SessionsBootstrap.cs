using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using SecureStore;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Desktop;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Platform;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Persist;
using Taldenix.Stubs.LlmApi;
using Taldenix.Tests.Shell;
using Xunit;

namespace Taldenix.Tests.Sessions;

/// <summary>
/// The desktop program's core bootstrap with the bundled inference, SQLite session-store, sessions and tools packages started,
/// a connection to the stand-in API, a project on its model and a new session whose folder is ready.
/// </summary>
sealed class SessionsBootstrap : IAsyncDisposable
{
    public required LlmApiStandIn Server { get; init; }
    public required ServiceProvider Provider { get; init; }
    public required ICoreSessions Sessions { get; init; }
    public required ModelSelection Model { get; init; }
    public required ProjectSnapshot Project { get; init; }
    public required SessionSnapshot Session { get; init; }

    /// <param name="features">The program's bundled default features to start with it (by plugin id).</param>
    public static Task<SessionsBootstrap> StartAsync(params string[] features) => StartAsync(false, features);

    /// <param name="git">Core git starts too, and the project folder is a Git repository with one commit.</param>
    /// <param name="features">The program's bundled default features to start with it (by plugin id).</param>
    public static Task<SessionsBootstrap> StartAsync(bool git, params string[] features) => StartAsync(git, null, features);

    /// <param name="dock">Given, core.conversation starts too; it is called first to mount the dock, as that role's readiness waits for the mount.</param>
    public static async Task<SessionsBootstrap> StartAsync(bool git, Action<ServiceProvider>? dock, params string[] features)
    {
        PathRules.Use(SdkPlatform.CreatePathRules());
        var server = new LlmApiStandIn();
        var home = Directory.CreateTempSubdirectory("sessions-package-").FullName;
        var provider = DesktopStartTests.Compose(services =>
        {
            services.AddSingleton<IPersist>(new OsUserPersist(Path.Combine(home, "state")));
            services.AddSingleton(provider => new PluginStartupOptions { BundledDefaults =
                [.. Program.ResolveBundledFeatures(provider.GetRequiredService<PluginHostOptions>()).Where(bundle => features.Contains(bundle.Candidate.PluginId))] });
        });
        await provider.GetRequiredService<ApplicationLifetime>().PrepareAsync().WaitAsync(TimeSpan.FromSeconds(60));
        // A connection to the stand-in API, kept where core.inference reads its connections.
        var credentials = provider.GetRequiredService<ICredentialStore>();
        using (var connections = new ConnectionStore(credentials, ["openai-api-key"]))
        {
            await connections.SetAsync(new StoredConnection
            {
                Id = "stand-in", DisplayName = "Stand-in API", ProviderId = "openai-api-key", Transport = LlmTransport.OpenAiResponses,
                Endpoint = server.BaseUrl, ModelId = server.Model, Version = "1",
            });
        }
        await credentials.SetAsync("connection/stand-in", new LlmCredential { ApiKey = "sk-stand-in" }.Serialize());

        dock?.Invoke(provider);
        var policies = provider.GetRequiredService<CoreRolePolicies>();
        var requested = ImmutableArray.CreateRange(new[] { InferenceRole.Id, SessionStoreRole.Id, SessionsRole.Id, PluginManagementRole.Id, Taldenix.Agent.Host.Core.Agent.ToolsRole.Id }
            .Concat(git ? [GitRole.Id] : []).Concat(dock is null ? [] : [ConversationRole.Id]).Order(StringComparer.Ordinal).Select(role => new CoreRoleCandidate(role, policies.Get(role).BundledDefault!)));
        var started = await provider.GetRequiredService<CoreBootstrapSupervisor>().StartAsync(provider.GetRequiredService<PluginGenerationFactory>(),
            requested, new CoreStartupContext(0)).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.True(started.Ready, string.Join("; ", started.Failures.Select(failure => failure.Code + ": " + failure.Message)));
        // The plugin startup pass that follows the core bootstrap; sessions schedule prompts once it has finished.
        await provider.GetRequiredService<CoreServiceRouter>().Get<IPluginManagement>(PluginManagementRole.Id).InvokeAsync(async (management, _) =>
        {
            await management.PrepareStartupAsync();
            await management.ActivateStartupAsync(provider.GetRequiredService<PluginGenerationFactory>());
        }).AsTask().WaitAsync(TimeSpan.FromSeconds(60));

        var sessions = provider.GetRequiredService<ICoreSessions>();
        var folder = Directory.CreateTempSubdirectory("sessions-project-").FullName;
        foreach (var arguments in git ? new[] { "init -q -b main", "-c user.name=t -c user.email=t@localhost commit -q --allow-empty -m first" } : [])
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", arguments) { WorkingDirectory = folder })!.WaitForExit();
        var model = new ModelSelection(new ModelRoute("stand-in", "openai-api-key", server.Model));
        var project = await sessions.AddProjectAsync(new ProjectCreate("Main", folder, [], DefaultModel: model)).WaitAsync(TimeSpan.FromSeconds(60));
        var session = await sessions.CreateSessionAsync(project.Id).WaitAsync(TimeSpan.FromSeconds(60));
        // A new session's folder is prepared first; its prompts run once it is ready. Its published view shows it ready
        // only after its initialization, with the revision the preparation saved.
        for (var wait = 0; wait < 600 && await sessions.GetSessionAsync(session.Id) is not { WorkspacePending: false }; wait++)
            await Task.Delay(100);
        return new SessionsBootstrap { Server = server, Provider = provider, Sessions = sessions, Model = model, Project = project, Session = session };
    }

    /// <summary>Waits up to a minute for the owner's transcript to hold an entry that matches.</summary>
    public async Task<TranscriptEntry> TranscriptEntryAsync(ConversationOwner owner, Func<TranscriptEntry, bool> match)
    {
        IReadOnlyList<TranscriptEntry> entries = [];
        for (var wait = 0; wait < 600; wait++, await Task.Delay(100))
        {
            entries = (await Sessions.ReadTranscriptAsync(owner, new TranscriptPage()).WaitAsync(TimeSpan.FromSeconds(30))).Entries;
            if (entries.FirstOrDefault(match) is { } found) return found;
        }
        throw new TimeoutException("No such entry in: " + string.Join(" | ", entries.Select(entry => entry.Role + ": " + entry.Text)));
    }

    public async ValueTask DisposeAsync()
    {
        // As the program closes: the application (its plugins) before the services they use.
        await Provider.GetRequiredService<ApplicationLifetime>().DisposeAsync();
        await Provider.DisposeAsync();
        await Server.DisposeAsync();
    }
}
