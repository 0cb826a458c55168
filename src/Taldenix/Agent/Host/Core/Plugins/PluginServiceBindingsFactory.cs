/*
 * Builds the set of generation-scoped service facades that one plugin version receives before it
 * is activated. The constructor only stores the shared host services. PrepareAsync checks that the
 * manifest, its settings and the generation all name the same plugin version. It then wraps each
 * host service in a view bound to that generation, awaits settings preparation and the start of
 * attachments, and returns everything as one PluginServiceBindings. ConversationDrafts is handed
 * to the session manager as a delegate rather than as a resolved value. Many facades share the
 * same generation, manifest, publication state and administration gate.
 */
using System;
using System.Threading;
using System.Collections.Immutable;
using System.Threading.Tasks;
using Serilog;
using SecureStore;
using Taldenix.Persist;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Headless;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Creates generation-owned service facades before activation.</summary>
public sealed class PluginServiceBindingsFactory
{
    private ICommandShell commandShell;
    private ITerminalShell terminalShell;
    private readonly IHostUpgrades hostUpgrades;
    private readonly OAuthAccounts accounts;
    private readonly ToolSourceLogs logs;
    private readonly DataStoreLocations dataStore;
    private readonly ComposerCommandSources composerSources;
    private readonly FileOpenerRegistry fileOpeners;
    private readonly InferenceUsage usage;
    private readonly ConsentRecords consent;
    private readonly PendingPrompts prompts;
    private readonly MessageBus bus;
    private readonly ToolSourceSwitches switches;
    private readonly ICoreInference inference;
    private readonly ISettingsProvider settings;
    private readonly SecureStore.ICredentialStore credentials;
    private readonly IWebAccess webTransport;
    private readonly NotificationRouter notifications;
    private readonly IModelCatalog models;
    private readonly PluginPublicationState publication;
    private readonly IServiceProvider hostServices;
    private readonly ILogger logger;
    private readonly IPluginToolSchemaValidator toolSchemas;
    private readonly IFileAccess files;
    private readonly PluginProcessAccessFactory processes;
    private readonly ICoreGit git;
    private readonly PluginShellState shell;
    private readonly PluginSurfaceScopes surfaceScopes;
    private readonly ICoreSessions sessions;
    private readonly ISessionEvents sessionEvents;

    /// <summary>Creates the plugin bindings factory.</summary>
    public PluginServiceBindingsFactory(
        ICoreInference inference,
        ISettingsProvider settings,
        SecureStore.ICredentialStore credentials,
        IWebAccess webTransport,
        NotificationRouter notifications,
        IModelCatalog models,
        PluginPublicationState publication,
        IServiceProvider hostServices,
        IPluginToolSchemaValidator toolSchemas,
        ILogger logger,
        IFileAccess files,
        PluginProcessAccessFactory processes,
        ICoreGit git,
        PluginShellState shell,
        PluginSurfaceScopes surfaceScopes,
        ICoreSessions sessions,
        ISessionEvents sessionEvents,
        ToolSourceSwitches switches,
        MessageBus bus,
        PendingPrompts prompts,
        ConsentRecords consent,
        InferenceUsage usage,
        FileOpenerRegistry fileOpeners,
        DataStoreLocations dataStore,
        ComposerCommandSources composerSources,
        ToolSourceLogs logs,
        OAuthAccounts accounts,
        IHostUpgrades hostUpgrades,
        ICommandShell commandShell,
        ITerminalShell terminalShell)
    {
        this.commandShell = commandShell;
        this.terminalShell = terminalShell;
        this.hostUpgrades = hostUpgrades;
        this.accounts = accounts;
        this.logs = logs;
        this.dataStore = dataStore;
        this.composerSources = composerSources;
        this.fileOpeners = fileOpeners;
        this.usage = usage;
        this.consent = consent;
        this.prompts = prompts;
        this.bus = bus;
        this.switches = switches;
        this.inference = inference;
        this.settings = settings;
        this.credentials = credentials;
        this.webTransport = webTransport;
        this.notifications = notifications;
        this.models = models;
        this.publication = publication;
        this.hostServices = hostServices;
        this.logger = logger;
        this.toolSchemas = toolSchemas;
        this.files = files;
        this.processes = processes;
        this.git = git;
        this.shell = shell;
        this.surfaceScopes = surfaceScopes;
        this.sessions = sessions;
        this.sessionEvents = sessionEvents;
    }

    /// <summary>Creates the environment for one candidate manifest.</summary>
    public async Task<PluginServiceBindings> PrepareAsync(PluginManifest manifest,
        PluginGenerationLifetime generation, CancellationToken cancellationToken = default)
    {
        // Both arguments are dereferenced immediately below, so null fails here with
        // ArgumentNullException instead of a NullReferenceException partway through building
        // facades.
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(generation);
        var definition = manifest.Settings;
        // Checked before validation and before any facade is built, so a fenced generation never
        // gets bindings prepared.
        generation.ThrowIfFenced();
        // Any one mismatch throws. For example, a valid manifest id equal to the generation's
        // plugin id, with matching settings, still fails if manifest.Version differs from
        // generation.Version. The settings id comparison is ordinal, so ids differing only in case
        // are rejected.
        if (!PluginIdSyntax.IsValid(manifest.Id) ||
            !string.Equals(definition.PluginId, generation.PluginId, StringComparison.Ordinal) ||
            manifest.Id != generation.PluginId ||
            manifest.Version != generation.Version)
        {
            throw new ArgumentException(
                "Manifest, settings and generation must belong to the same plugin version.",
                nameof(manifest));
        }
        // Core service registration exists only for FeatureKind.Plugin; other kinds get null,
        // which also flows into diagnostics and the CoreServices property. GetRequiredService
        // throws if either contract service is not registered.
        var coreServices = manifest.Kind == FeatureKind.Plugin
            ? new CoreServiceRegistration(manifest, generation, publication,
                hostServices.GetRequiredService<CoreServiceContracts>(),
                hostServices.GetRequiredService<PluginPrivateServices>())
            : null;
        var diagnostics = new PluginHostServices(hostServices, logger,
            definition.PluginId, generation.GenerationId, coreServices);
        // Persisted objects are keyed by plugin id and generation.
        var objects = new PluginPersistenceStore(dataStore, definition.PluginId, generation);
        // Unlike persistence, the secure store receives only the plugin id, not the generation.
        var secrets = new PluginSecureStore(credentials, definition.PluginId);
        // Computed once and used twice: it shapes the declared accounts here and is exposed
        // unchanged as the Accounts property.
        var accepted = FirstPartyPlugins.AcceptedAccounts(manifest, logger);
        var declaredAccounts = new PluginAccounts(
            accounts, manifest.Id, manifest.Name, accepted);
        var web = new PluginGenerationWebAccess(webTransport, generation,
            declaredAccounts,
            new RelayedCallbacks(
                hostServices.GetRequiredService<BrokerAccount>()));
        IGitAccess gitAccess = new PluginGitAccessView(git, generation);
        // The one awaited call that takes the cancellation token. Its result supplies the
        // generation-bound settings values and is also passed whole into the bindings.
        var prepared = await settings.PrepareDefinitionsAsync(definition,
            cancellationToken).ConfigureAwait(false);
        IPluginSettings owned = new PluginGenerationSettings(prepared.Values, generation);
        PluginAttachments attachments = new PluginAttachments(manifest, generation,
            publication, surfaceScopes);
        var administration = new PluginAdministrationGate(manifest);
        // This local shadows the field; this.prompts is the shared PendingPrompts, used here and
        // again for PromptQueue. The lambda resolves a project's working directory, yielding null
        // when GetProjectAsync returns no project.
        var prompts = new FeaturePrompts(this.prompts, manifest.Id, manifest.Name,
            secrets, consent,
            async (projectId, token) =>
                (await sessions.GetProjectAsync(projectId, token).ConfigureAwait(false))?.WorkingDirectory,
            generation.Lifetime);
        // A prompt-based presenter is created only when HeadlessPresentation is registered;
        // otherwise the generation accounts receive a null presenter.
        var presenter = hostServices.GetService<HeadlessPresentation>() is null
            ? (IAuthorizationPresenter)null
            : new PromptAuthorizationPresenter(prompts);
        // Started after settings preparation and before the bindings are constructed, so if
        // StartAsync throws, no bindings are returned.
        await attachments.StartAsync().ConfigureAwait(false);
        return new PluginServiceBindings(definition.PluginId,
            generation.GenerationId, owned, prepared, objects, secrets, web,
            new PluginGenerationAccounts(accounts, declaredAccounts, generation,
                presenter),
            new PluginGenerationBrowser(hostServices, generation),
            new PluginGenerationNotifier(notifications, generation), models,
            new PluginGenerationInference(inference, generation, usage,
                hostServices.GetRequiredService<EmbeddingModelChanges>()),
            new PluginCommands(manifest, generation, publication),
            new PluginAgentContext(manifest, generation, publication),
            new PluginTools(manifest, generation, publication, toolSchemas, switches,
                logs),
            new PluginSurfaces(manifest, generation, publication),
            diagnostics, new PluginGenerationFileAccess(files, generation),
            processes.Create(generation), gitAccess, new PluginShellAccess(shell,
                generation), attachments,
            new PluginBackgroundWorkers(sessions, sessionEvents, generation),
            new PluginGenerationSessionManager(sessions, sessionEvents, generation,
                ConversationDrafts),
            new PluginDataStore(sessions, generation, processes.Settings,
                dataStore),
            new PluginMessageBus(bus, generation, manifest.Publishes), prompts,
            new PluginFileOpeners(fileOpeners, manifest, generation),
            new PluginComposer(composerSources, manifest, generation),
            new HostDiagnostics(hostServices, publication, generation),
            new PluginHostUpgrades(hostUpgrades, generation), commandShell,
            terminalShell)
        {
            // One gate instance is shared by host administration, person sends, the prompt queue
            // and notices, so they all apply the same manifest-based administration rules.
            AdministrationGate = administration,
            HostAdministration = new PluginHostAdministration(
                hostServices, generation, administration),
            PersonSends = new PluginPersonSends(
                sessions, hostServices, generation, administration),
            Conversations = new PluginLiveConversations(
                hostServices, generation),
            PromptQueue = new PluginPromptQueue(
                this.prompts, manifest, generation, administration),
            Notices = new PluginHostNotices(notifications, generation,
                administration),
            AttachmentRules = new PluginAttachmentRules(sessions, generation),
            Secrets = manifest.Secrets,
            Accounts = accepted,
            CoreServices = coreServices,
            Encryption = manifest.EncryptionSubscriber
                ? new PluginEncryption(
                    hostServices.GetRequiredService<PluginEncryptionCoordinator>(),
                    generation)
                : null
        };
    }

    /// <summary>The conversation view currently registered with the core
    /// service router, when any is.</summary>
    private CoreServiceHandle<ICentralTranscriptView> ConversationDrafts()
    {
        // GetService returns null when no router is registered, which is handled as no view.
        var router = hostServices.GetService<CoreServiceRouter>();
        if (router is null)
        {
            return null;
        }
        try
        {
            // Only InvalidOperationException from the lookup is mapped to null; any other
            // exception propagates to the caller.
            return router.Get<ICentralTranscriptView>("core.conversation");
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
