/*
 * Bundles the services bound to one plugin generation: constructor parameters, required init-only
 * host services, and optional secret, account and encryption declarations. It builds a UI service
 * for the generation and turns the bound registrations into a single PublishedPluginGeneration.
 * The two internal entry points, one taking a plugin entry that supplies a response owner and one
 * for extensions without it, both lead to a private method. That method checks that every input
 * matches this binding's plugin id, version, source and generation, lets preparation happen once,
 * and gathers surfaces, commands, instructions, tools and core services into the result.
 */
using System.Collections.Immutable;
using System.Net.Http;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Adapter-owned services for one plugin generation.</summary>
public sealed record PluginServiceBindings(string PluginId,
    Guid GenerationId, IPluginSettings Settings, PreparedSettings PublicationSettings, IPersist Persistence,
    IPluginSecureStore SecureStore, IWebAccess Web, IPluginAccounts AccountAccess,
     IExternalBrowser Browser, INotifier Notifications, IModelCatalog Models,
     IPluginInference Inference, PluginCommands Commands, PluginAgentContext AgentContext,
     PluginTools Tools, PluginSurfaces Surfaces, IServiceProvider HostServices,
    IFileAccess Files, IProcessAccess Processes, IGitAccess Git, PluginShellAccess Shell, PluginAttachments Attachments, IBackgroundWorkers BackgroundWorkers, ISessionManager Sessions, IDataStore DataStore, PluginMessageBus Bus, IPrompts Prompts, IFileOpeners FileOpeners, IPluginComposer Composer, IHostDiagnostics Diagnostics, IHostUpgrades HostUpgrades, ICommandShell CommandShell, ITerminalShell TerminalShell)
{
    /// <summary>
    /// Starts at 0 and is set to 1 atomically on the first successful identity check, so a second
    /// preparation throws, even when two calls race.
    /// </summary>
    private int publicationPrepared;

    /// <summary>
    /// When this is null, the publication gets null core readiness, handoff and data store and an
    /// empty core service dictionary.
    /// </summary>
    internal CoreServiceRegistration? CoreServices { get; init; }

    public required PluginAdministrationGate AdministrationGate { get; init; }
    public required IHostAdministration HostAdministration { get; init; }
    public required IPersonSends PersonSends { get; init; }
    public required ILiveConversations Conversations { get; init; }
    public required IPromptQueue PromptQueue { get; init; }
    public required IHostNotices Notices { get; init; }
    public required IAttachments AttachmentRules { get; init; }

    /// <summary>
    /// These default to empty arrays, so a publication built without them still carries usable,
    /// non-default arrays.
    /// </summary>
    public ImmutableArray<SecretDeclaration> Secrets { get; init; } = [];
    public ImmutableArray<AccountDeclaration> Accounts { get; init; } = [];
    public PluginEncryption? Encryption { get; init; }

    /// <summary>Builds a dispatcher-owned UI service for later activation of this generation.</summary>
    public IPluginUi BindUi(
        PluginGenerationLifetime generation, IUiTargetResolver targets) =>
        new PluginUiAccess(generation, this, targets);

    /// <summary>Combines adapter authority with its checked registrations into the Host publication.</summary>
    internal PublishedPluginGeneration PreparePublication(Taldenix.Agent.Plugin.CandidateKey candidate,
        PluginGenerationLifetime generation, PluginPublicationState publication, Taldenix.Agent.Plugin.AgentPlugin entry)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(publication);
        ArgumentNullException.ThrowIfNull(entry);
        // The entry's context must match this binding's PluginId and GenerationId and the
        // generation's Version; a mismatch throws before the once-only flag is touched.
        Taldenix.Agent.Plugin.PluginContext context = entry.Context;
        if (context.Plugin.Id != PluginId ||
            context.Plugin.Version != generation.Version ||
            context.GenerationId != GenerationId)
        {
            throw new ArgumentException(
                "Publication inputs must belong to the same bound plugin version and generation.");
        }
        // The private overload checks candidate and generation again and consumes the once-only
        // flag.
        return PreparePublication(candidate, generation, publication,
            new PublishedPluginResponses(generation, publication, entry));
    }

    /// <summary>Prepares an extension publication without a command callback owner.</summary>
    internal PublishedPluginGeneration PrepareExtensionPublication(
        Taldenix.Agent.Plugin.CandidateKey candidate, PluginGenerationLifetime generation,
        PluginPublicationState publication)
    {
        // A null responses value means the published generation has no command callback owner.
        return PreparePublication(
            candidate, generation, publication, responses: null);
    }

    private PublishedPluginGeneration PreparePublication(
        Taldenix.Agent.Plugin.CandidateKey candidate, PluginGenerationLifetime generation,
        PluginPublicationState publication, PublishedPluginResponses? responses)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(publication);
        // This runs before the identity check and the once-only flag, so if it throws, the flag
        // stays unset.
        generation.ThrowIfFenced();
        // The candidate must agree with the generation on id, version and source location, and the
        // generation must carry this binding's PluginId and GenerationId.
        if (candidate.PluginId != PluginId || candidate.Version != generation.Version ||
            candidate.SourceLocation != generation.SourceLocation || PluginId != generation.PluginId ||
            GenerationId != generation.GenerationId)
        {
            throw new ArgumentException("Publication inputs must belong to the same bound plugin version and generation.");
        }
        // Exchange returns the old value, so only the first caller sees 0. Because the flag is set
        // after validation, rejected inputs leave it free. Once set it is never reset here, so an
        // exception in the steps below still blocks a later call.
        if (Interlocked.Exchange(ref publicationPrepared, 1) != 0)
            throw new InvalidOperationException("This generation's publication was already prepared.");
        // Each registry is asked for its publication in turn, and the results are copied into the
        // new record.
        ImmutableDictionary<string, PublishedPluginSurface> surfaces = Surfaces.PreparePublication();
        ImmutableDictionary<string, PublishedPluginCommand> commands = Commands.PreparePublication();
        ImmutableDictionary<string, PublishedPluginInstruction> instructions = AgentContext.PreparePublication();
        PluginToolRegistrations tools = Tools.PreparePublication();
        // Settings pages come from the prepared surfaces' declarations. The core fields propagate
        // null when no core services are registered, and CoreServices falls back to an empty
        // dictionary.
        return new(candidate, GenerationId, PublicationSettings) {
            Surfaces = surfaces,
            Commands = commands,
            Instructions = instructions,
            Tools = tools.Tools,
            ToolSources = tools.Sources,
            ToolParameters = tools.Parameters,
            ToolHelp = tools.Help,
            Attachments = Attachments,
            Responses = responses,
            Topics = Bus.Declarations,
            Secrets = Secrets,
            Accounts = Accounts,
            SettingsPages = PluginSettingsPageSurface.From(PluginId,
            surfaces.Values.Select(surface => surface.Declaration)),
            CoreReadiness = CoreServices?.Readiness,
            CoreHandoff = CoreServices?.Handoff,
            CoreDataStore = CoreServices?.DataStore,
            CoreServices = CoreServices?.PreparePublication() ??
                ImmutableDictionary<string, PublishedCoreService>.Empty
        };
    }
}
