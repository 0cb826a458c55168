/*
 * Sets up the agent's remote feature. OnLoad builds one RemoteLink and passes it to the remote
 * components, their tools, a UI panel and an agent-context entry. Start then launches the
 * long-running components in a fixed order, and Stop disposes everything, undoes registrations in
 * reverse and clears the fields. A static table keyed by PluginContext publishes a RemoteServices
 * bundle, so other code in the assembly can reach the running link and helpers through For. Stop
 * null-checks each field, so it also copes with a load that stopped partway. Start assumes OnLoad
 * has finished.
 */
using System.Runtime.CompilerServices;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;
using Taldenix.Encryption.Relay;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote;

public sealed class RemotePlugin : AgentPlugin
{
    public const string PanelId = "remote";

    /// <summary>
    /// The weak table does not keep the PluginContext alive. OnLoad adds the entry with
    /// AddOrUpdate, so reloading with the same context replaces it, and Stop removes it.
    /// </summary>
    static readonly ConditionalWeakTable<PluginContext, RemoteServices> Running = new();

    /// <summary>
    /// Filled in OnLoad in this order: panel, agent context, then each tool. Stop disposes them in
    /// reverse.
    /// </summary>
    readonly List<IPluginRegistration> registrations = [];
    RemoteCredential? credential;
    RemoteFiles? files;
    RemoteConfiguration? configuration;
    RemoteHostUpdates? updates;
    RemoteDestination? destination;
    RemoteServing? serving;
    RemoteNotices? notices;
    RemoteTasks? tasks;
    RemoteControl? control;
    RemoteMirror? mirror;
    RemoteDrafts? drafts;
    RemoteSignInClient? signInClient;
    RemotePresence? presence;

    /// <summary>
    /// Throws until OnLoad has stored the bundle, and again once Stop has removed it.
    /// </summary>
    internal static RemoteServices For(PluginContext context) =>
        Running.TryGetValue(context, out var services) ? services : throw new InvalidOperationException("Remote is not running.");

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        var context = Context;
        var logger = context.Services.Logging.CreateLogger("Taldenix.Agent.Plugins.Remote");
        var prompts = context.PromptQueue;
        var clock = TimeProvider.System;
        var cipher = new EcdhP256RelayCipher();
        var machine = Environment.MachineName;
        // This single link is passed to almost every component and tool built below, so they all
        // work over the same connection.
        var link = new RemoteLink(logger);
        mirror = new RemoteMirror(prompts, link, context.Browser, clock, logger);
        control = new RemoteControl(link, mirror, context.Notifications, logger);
        files = new RemoteFiles(context.Persistence, context.Attachments, context.Files, context.DataStore, context.Sessions, clock, logger);
        configuration = new RemoteConfiguration(context.Administration, context.Sessions, link, logger);
        // The bool from TryImport is ignored, so RemoteHostUpdates receives builds whether or not
        // the import succeeded.
        context.Services.TryImport<IHostBuilds>("taldenix.build-tool", "host.build", out var builds);
        updates = new RemoteHostUpdates(context.Administration, builds, context.Sessions, context.Files, context.Persistence, link, machine, clock, logger);
        var editing = new RemoteProjectEditing(context.Sessions, context.Administration, context.Files, context.Models, link);
        var transfers = new RemoteTransfers(link);
        var signIns = new RemoteSignIns(link, logger);
        // Awaited before RemoteServing is built because serving takes the loaded integrations,
        // together with the same signIns and transfers instances.
        var integrations = await RemoteIntegrations.LoadAsync(context, link, files, signIns, transfers, logger, cancellationToken).ConfigureAwait(false);
        serving = new RemoteServing(
            new RemoteAccess(context.Sessions, link),
            new RemoteRoster(context.Sessions, link, clock, logger),
            new RemoteQueue(context.PersonSends, link, logger),
            new RemotePlugins(context.Administration, files, link),
            new RemoteAccount(context.Administration, context.TaldenixAccount, signIns, link, logger),
            new RemotePages(context.Administration, context.Diagnostics, files, link),
            signIns,
            transfers,
            integrations);
        // The notices lambda reads this local rather than the destination field. It therefore
        // keeps reaching this destination after Stop nulls the field, and it reads PromptWatchers
        // on each call rather than once at construction.
        RemoteDestination? served = null;
        destination = new RemoteDestination(
            context.Sessions, context.PersonSends, context.Conversations, prompts, files, editing,
            new RemoteSessionControl(context.Sessions, context.BackgroundWorkers, link),
            new RemoteDiagnosticReads(context.Diagnostics, link),
            configuration,
            updates,
            serving,
            link,
            clock,
            logger);
        served = destination;
        notices = new RemoteNotices(context.Notices, link, () => served!.PromptWatchers, logger);
        tasks = new RemoteTasks(context.Sessions, context.PersonSends, prompts, files, new RemoteTaskStore(context.Persistence), link, mirror, machine, logger);
        credential = new RemoteCredential(context.SecureStore, cipher);
        var application = await context.Diagnostics.ReadApplicationAsync(cancellationToken).ConfigureAwait(false);
        // Each text field is cut to a fixed length: machine name and version to 64 characters,
        // operating system to 128. For example, an 80-character machine name is sent as its first
        // 64 characters.
        var hello = new RemoteHello(Truncate(machine, 64), Truncate(application.Version, 64), Truncate(application.OperatingSystem, 128), application.Headless, 1, 1);
        presence = new RemotePresence(context.TaldenixAccount, credential, cipher, link, hello, null, clock, logger);
        signInClient = new RemoteSignInClient(link, context.Prompts, context.Browser, clock);
        // Unlike the build import above, this uses Import rather than TryImport and its result is
        // not checked.
        var pdfEngine = context.Services.Import<IPdfEngine>("core.tools", "pdf.engine");
        // Published only after link, control, signInClient and the PDF engine exist, so For
        // succeeds from this point on.
        RemotePlugin.Running.AddOrUpdate(context, new RemoteServices(link, control, context.Browser, signInClient, pdfEngine, context.Notifications, context.TaldenixAccount));
        // The panel is registered under the public PanelId constant.
        registrations.Add(await context.Ui.RegisterAsync<RemotePanel>(PanelId, cancellationToken).ConfigureAwait(false));
        registrations.Add(await context.AgentContext.RegisterAsync("connected-harnesses", new RemoteHarnessesContext(link), cancellationToken).ConfigureAwait(false));
        drafts = new RemoteDrafts(link);
        // Collects name and handler pairs first so they can be registered in one loop.
        // RemoteParityTools contributes its pairs ahead of the fixed ones.
        var handlers = new List<(string Name, IAgentToolHandler Handler)>();
        handlers.AddRange(RemoteParityTools.Create(link, signInClient, context.Attachments, context.Files));
        handlers.Add(("remote_destinations", new RemoteDestinationsTool(link)));
        handlers.Add(("remote_task_start", new RemoteTaskStartTool(link, tasks, context.Attachments, context.Files)));
        handlers.Add(("remote_task_read", new RemoteTaskReadTool(tasks)));
        handlers.Add(("remote_task_answer", new RemoteTaskAnswerTool(tasks)));
        handlers.Add(("remote_config_read", new RemoteConfigReadTool(link)));
        handlers.Add(("remote_plugin_set", new RemotePluginSetTool(link)));
        handlers.Add(("remote_setting_set", new RemoteSettingSetTool(link)));
        handlers.Add(("remote_setting_item_set", new RemoteSettingItemSetTool(link)));
        handlers.Add(("remote_secret_set", new RemoteSecretSetTool(link)));
        handlers.Add(("remote_connection_read", new RemoteConnectionReadTool(link)));
        handlers.Add(("remote_connection_save", new RemoteConnectionSaveTool(link, drafts, context.Prompts, context.Browser)));
        handlers.Add(("remote_connection_remove", new RemoteConnectionRemoveTool(link)));
        handlers.Add(("remote_host_update", new RemoteHostUpdateTool(link)));
        handlers.Add(("remote_host_push", new RemoteHostPushTool(link, updates)));
        handlers.Add(("remote_host_status", new RemoteHostStatusTool(link)));
        handlers.Add(("remote_signin_approve", new RemoteSignInApproveTool(context.TaldenixAccount)));
        handlers.Add(("remote_project_folders", new RemoteProjectFoldersTool(link)));
        handlers.Add(("remote_project_read", new RemoteProjectReadTool(link)));
        handlers.Add(("remote_project_save", new RemoteProjectSaveTool(link)));
        handlers.Add(("remote_project_remove", new RemoteProjectRemoveTool(link)));
        handlers.Add(("remote_session_create", new RemoteSessionCreateTool(link)));
        handlers.Add(("remote_session_change", new RemoteSessionChangeTool(link)));
        handlers.Add(("remote_session_remove", new RemoteSessionRemoveTool(link)));
        handlers.Add(("remote_session_stop", new RemoteSessionStopTool(link)));
        handlers.Add(("remote_worker_list", new RemoteWorkerListTool(link)));
        handlers.Add(("remote_worker_start", new RemoteWorkerStartTool(link)));
        handlers.Add(("remote_worker_stop", new RemoteWorkerStopTool(link)));
        handlers.Add(("remote_diagnostics_read", new RemoteDiagnosticsReadTool(link)));
        handlers.Add(("remote_logs_read", new RemoteLogsReadTool(link)));
        handlers.Add(("remote_crash_read", new RemoteCrashReadTool(link)));
        // Tools are registered one at a time in list order, and each result is recorded
        // immediately. If a registration throws, the ones already added stay in the list for Stop
        // to dispose.
        foreach (var (name, handler) in handlers.ToArray())
            registrations.Add(await context.Tools.RegisterAsync(name, handler, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The components start in this order: control, which starts synchronously, then files,
    /// serving, destination, notices, tasks, updates, and presence last. Calling Start before
    /// OnLoad or after Stop fails on the null-forgiving dereferences.
    /// </summary>
    public override async ValueTask Start(CancellationToken cancellationToken)
    {
        control!.Start();
        await files!.StartAsync(cancellationToken).ConfigureAwait(false);
        await serving!.StartAsync(cancellationToken).ConfigureAwait(false);
        await destination!.StartAsync(cancellationToken).ConfigureAwait(false);
        await notices!.StartAsync(cancellationToken).ConfigureAwait(false);
        await tasks!.StartAsync(cancellationToken).ConfigureAwait(false);
        await updates!.StartAsync(cancellationToken).ConfigureAwait(false);
        await presence!.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposal does not mirror the start order: updates and presence go first, and configuration
    /// is disposed even though Start never starts it. Each step is null-guarded, so a second Stop
    /// skips everything already cleared.
    /// </summary>
    public override async ValueTask Stop(CancellationToken cancellationToken)
    {
        if (updates is not null) await updates.DisposeAsync().ConfigureAwait(false);
        if (presence is not null) await presence.DisposeAsync().ConfigureAwait(false);
        control?.Dispose();
        if (tasks is not null) await tasks.DisposeAsync().ConfigureAwait(false);
        if (notices is not null) await notices.DisposeAsync().ConfigureAwait(false);
        if (destination is not null) await destination.DisposeAsync().ConfigureAwait(false);
        if (serving is not null) await serving.DisposeAsync().ConfigureAwait(false);
        if (configuration is not null) await configuration.DisposeAsync().ConfigureAwait(false);
        if (files is not null) await files.DisposeAsync().ConfigureAwait(false);
        drafts?.Dispose();
        signInClient?.Dispose();
        // Mirror has no disposal here. Withdrawing its entries is the only cleanup it receives.
        mirror?.WithdrawAll();
        // Reversing undoes the tools first, then the agent-context entry, then the panel.
        foreach (var registration in registrations.AsEnumerable().Reverse()) await registration.DisposeAsync().ConfigureAwait(false);
        registrations.Clear();
        // The credential is disposed after the components that used it, presence included, have
        // already been disposed.
        credential?.Dispose();
        // After this, For throws for this context.
        RemotePlugin.Running.Remove(Context);
        // Fields are nulled so later Stop calls skip these components and Start cannot reuse
        // disposed instances.
        presence = null;
        control = null;
        tasks = null;
        destination = null;
        serving = null;
        notices = null;
        files = null;
        configuration = null;
        updates = null;
        drafts = null;
        signInClient = null;
        mirror = null;
        credential = null;
    }

    /// <summary>
    /// Cuts the string to at most length characters with a range slice. For example,
    /// Truncate("abcdef", 4) gives "abcd", and a string at or under the limit is returned
    /// unchanged.
    /// </summary>
    static string Truncate(string value, int length) => value.Length > length ? value[..length] : value;
}
