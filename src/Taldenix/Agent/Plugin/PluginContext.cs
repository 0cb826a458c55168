/*
 * Gathers everything the host hands a loaded plugin into one object that cannot be changed after
 * it is built: the plugin's descriptor, a generation identity, its package folder, a lifetime
 * cancellation token and the host service interfaces. Only code in the same assembly can construct
 * it. The constructor checks identity and location before storing anything, so every instance has
 * a non-blank plugin id, a non-empty generation id and a fully qualified package path. Services
 * typed as nullable may be absent, and plugins must check them before use.
 */
using System.Diagnostics.CodeAnalysis;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugin;

public sealed class PluginContext
{
    /// <summary>
    /// Host-supplied callback that receives the disable reason and token; it is private so callers
    /// must go through DisableAsync and its argument check.
    /// </summary>
    private readonly Func<string, CancellationToken, ValueTask> disable;

    internal PluginContext(
        PluginDescriptor plugin,
        Guid generationId,
        string packageDirectory,
        IPluginSettings settings,
        IPersist persistence,
        IPluginSecureStore secureStore,
        IFileAccess files,
        IProcessAccess? processes,
        ICommandShell? commandShell,
        ITerminalShell? terminalShell,
        IGitAccess? git,
        IWebAccess? web,
        IPluginAccounts accounts,
        IExternalBrowser? browser,
        INotifier? notifications,
        IModelCatalog models,
        IPluginInference inference,
        ISessionManager sessions,
        IBackgroundWorkers backgroundWorkers,
        IDataStore dataStore,
        IMessageBus bus,
        IPrompts prompts,
        IPluginToolRegistry tools,
        IAgentContextRegistry agentContext,
        IPluginCommands commands,
        IPluginComposer composer,
        IPluginUi ui,
        IRightPanels rightPanels,
        IPluginShellItems shellItems,
        IFileOpeners fileOpeners,
        IServiceProvider? hostServices,
        IPluginAssemblies assemblies,
        IFolderPicker? folderPicker,
        IFolderReveal? folderReveal,
        ITaldenixAccount? taldenixAccount,
        IPluginServices services,
        IHostDiagnostics diagnostics,
        IHostUpgrades? hostUpgrades,
        IPersonSends personSends,
        ILiveConversations conversations,
        IPromptQueue promptQueue,
        IAttachments attachments,
        IHostAdministration administration,
        IHostNotices notices,
        IClipboardService clipboard,
        Func<string, CancellationToken, ValueTask> disable,
        CancellationToken lifetime)
    {
        // The descriptor is checked first because the next line reads its Id, which would throw
        // NullReferenceException instead of ArgumentNullException if the order were swapped.
        ArgumentNullException.ThrowIfNull(plugin);
        ArgumentException.ThrowIfNullOrWhiteSpace(plugin.Id);
        // default(Guid) is rejected here, while a value from Guid.NewGuid() passes.
        if (generationId == Guid.Empty)
            throw new ArgumentException("Generation identity is required.", nameof(generationId));
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        // A path must not depend on the current directory: on Windows "C:\plugins\x" passes but
        // "plugins\x" and "C:x" fail, and on Unix "/opt/x" passes.
        if (!Path.IsPathFullyQualified(packageDirectory))
            throw new ArgumentException("The package directory must be an absolute path.", nameof(packageDirectory));
        // Only the checks above are made; every service argument is stored exactly as passed, with
        // no null test.
        this.Plugin = plugin;
        GenerationId = generationId;
        PackageDirectory = packageDirectory;
        Lifetime = lifetime;
        Settings = settings;
        Persistence = persistence;
        SecureStore = secureStore;
        Files = files;
        Processes = processes;
        CommandShell = commandShell;
        TerminalShell = terminalShell;
        Git = git;
        Web = web;
        Accounts = accounts;
        Browser = browser;
        Notifications = notifications;
        Models = models;
        Inference = inference;
        Sessions = sessions;
        BackgroundWorkers = backgroundWorkers;
        DataStore = dataStore;
        Bus = bus;
        Prompts = prompts;
        Tools = tools;
        AgentContext = agentContext;
        Commands = commands;
        Composer = composer;
        Ui = ui;
        RightPanels = rightPanels;
        // RightPanels and Panels are assigned the same instance, so both properties return one
        // object.
        Panels = rightPanels;
        ShellItems = shellItems;
        FileOpeners = fileOpeners;
        HostServices = hostServices;
        Assemblies = assemblies;
        FolderPicker = folderPicker;
        FolderReveal = folderReveal;
        TaldenixAccount = taldenixAccount;
        Services = services;
        Diagnostics = diagnostics;
        HostUpgrades = hostUpgrades;
        PersonSends = personSends;
        Conversations = conversations;
        PromptQueue = promptQueue;
        Attachments = attachments;
        Administration = administration;
        Notices = notices;
        Clipboard = clipboard;
        this.disable = disable;
    }

    public PluginDescriptor Plugin { get; }
    public Guid GenerationId { get; }
    /// <summary>
    /// Not set by the constructor; it can only be given through an object initializer inside this
    /// assembly, and otherwise stays null.
    /// </summary>
    public IPluginEncryption? Encryption { get; internal init; }
    public string PackageDirectory { get; }
    /// <summary>
    /// Token supplied by the host at construction; a plugin can observe it to stop its own work
    /// when this token is cancelled.
    /// </summary>
    public CancellationToken Lifetime { get; }
    public IPluginSettings Settings { get; }
    public IPersist Persistence { get; }
    public IPluginSecureStore SecureStore { get; }
    public IFileAccess Files { get; }
    public IProcessAccess? Processes { get; }
    public ICommandShell? CommandShell { get; }
    public ITerminalShell? TerminalShell { get; }
    public IGitAccess? Git { get; }
    public IWebAccess? Web { get; }
    public IPluginAccounts Accounts { get; }
    public IExternalBrowser? Browser { get; }
    public INotifier? Notifications { get; }
    public IModelCatalog Models { get; }
    public IPluginInference Inference { get; }
    public ISessionManager Sessions { get; }
    public IBackgroundWorkers BackgroundWorkers { get; }
    public IDataStore DataStore { get; }
    public IMessageBus Bus { get; }
    public IPrompts Prompts { get; }
    public IPluginToolRegistry Tools { get; }
    public IAgentContextRegistry AgentContext { get; }
    public IPluginCommands Commands { get; }
    public IPluginComposer Composer { get; }
    public IPluginUi Ui { get; }
    public IRightPanels RightPanels { get; }
    public IRightPanels Panels { get; }
    public IPluginShellItems ShellItems { get; }
    public IFileOpeners FileOpeners { get; }
    /// <summary>
    /// Optional host service provider; it is null when the constructor was given null.
    /// </summary>
    public IServiceProvider? HostServices { get; }
    public IPluginAssemblies Assemblies { get; }
    public IFolderPicker? FolderPicker { get; }
    public IFolderReveal? FolderReveal { get; }
    public ITaldenixAccount? TaldenixAccount { get; }
    public IPluginServices Services { get; }
    public IHostDiagnostics Diagnostics { get; }
    public IHostUpgrades? HostUpgrades { get; }
    public IPersonSends PersonSends { get; }
    public ILiveConversations Conversations { get; }
    public IPromptQueue PromptQueue { get; }
    public IAttachments Attachments { get; }
    public IHostAdministration Administration { get; }
    public IHostNotices Notices { get; }
    public IClipboardService Clipboard { get; }

    /// <summary>
    /// Checks the reason, then passes it and the token to the host callback and returns that
    /// callback's ValueTask unchanged.
    /// </summary>
    public ValueTask DisableAsync(string reason, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace reason throws right away, before the callback runs.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return disable(reason, cancellationToken);
    }
}
