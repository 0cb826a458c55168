/*
 * Sets up the core conversation pane inside the plugin host. OnLoad builds a private service set
 * with the conversation views, surface mount, file indexes and transcript file links, then
 * registers a transcript dock under "core.conversation", this plugin's readiness and handoff
 * hooks, and the conversation and workers surfaces. Readiness restores view state from the
 * readiness context, stages the dock mount and then waits for the mount to report it is mounted.
 * Handoff captures view state under the same key, and a release that is not retiring resumes the
 * views. The readiness and capture hooks need OnLoad to have run first, because they throw
 * InvalidOperationException while the views field is null.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Links;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Ui.Components.Links;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>
/// Registers the conversation surface and its app-provided menu actions.
/// </summary>
public sealed class ConversationPlugin : AgentPlugin, ICoreProviderReadiness,
    ICoreProviderHandoff
{
    private const string SurfaceId = "conversation";
    private ConversationViews? views;
    private SurfaceMount? mount;

    public override async ValueTask OnLoad(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var registration = Context.HostServices
            .GetRequiredService<CoreServiceRegistration>();
        var services = new ServiceCollection();
        _ = services.AddSingleton<ConversationViews>();
        _ = services.AddSingleton<SurfaceMount>();
        // The file index is built here, once, from the plugin's own Context; the file-link service
        // below is registered as a factory instead, so it is built on first request from the same
        // provider's index.
        _ = services.AddSingleton(
            new WorkspaceFileIndexes(
                Context,
                Context.HostServices.GetRequiredService<FileOpenerRegistry>()));
        _ = services.AddSingleton(provider => new TranscriptFileLinks(
            provider.GetRequiredService<WorkspaceFileIndexes>(),
            Context.HostServices.GetRequiredService<FileLinkOpener>(),
            Context.Notifications));
        // The views and mount are kept in fields so the readiness and handoff hooks further down
        // work on the same instances this provider hands out.
        var provider = registration.RegisterPrivateServices(services);
        views = provider.GetRequiredService<ConversationViews>();
        mount = provider.GetRequiredService<SurfaceMount>();
        // The key "core.conversation" must match the one used by RestoreFrom, Stage and CaptureFor
        // below, or state restored and captured would not line up with this dock.
        registration.Register<ICentralTranscriptView>("core.conversation",
            new Dock(SurfaceId, views));
        registration.RegisterReadiness(this);
        registration.RegisterHandoff(this);

        await Context.Ui.RegisterAsync<ConversationSurface>(SurfaceId,
            cancellationToken)
            .ConfigureAwait(false);

        await Context.Ui.RegisterAsync<WorkersSurface>("workers",
            cancellationToken)
            .ConfigureAwait(false);
    }

    public async ValueTask WaitUntilReadyAsync(CoreReadinessContext context,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        (views ?? throw new InvalidOperationException("Conversation has not loaded."))
            .RestoreFrom(context, "core.conversation");
        Context.HostServices.GetRequiredService<CoreDockMounts>()
            .Stage(context, "core.conversation", SurfaceId);
        // Readiness completes only once the mount reports it is mounted; the token can end the
        // wait early. The null-forgiving access depends on OnLoad having set mount together with
        // views.
        await mount!.Mounted.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> CaptureAsync(
        CoreHandoffContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult((views ?? throw new InvalidOperationException(
            "Conversation has not loaded.")).CaptureFor("core.conversation"));
    }

    /// <summary>
    /// A retiring release skips Resume entirely. If the plugin never loaded, views is null and the
    /// call does nothing.
    /// </summary>
    public ValueTask ReleaseAsync(bool retiring)
    {
        if (!retiring)
        {
            views?.Resume();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The dock checks the token once and then forwards draft preparation straight to the views,
    /// returning an already completed result.
    /// </summary>
    private sealed class Dock(string surfaceId, ConversationViews views)
        : ICentralTranscriptView, ICoreDockView
    {
        public string SurfaceId { get; } = surfaceId;

        public ValueTask<DraftPreparationResult> PrepareDraftAsync(Guid sessionId,
            PreparedPrompt prompt, long expectedDraftRevision,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(views.PrepareDraft(
                sessionId, prompt, expectedDraftRevision));
        }
    }
}

/// <summary>
/// Presents the core conversation pane in the ordinary dock.
/// </summary>
public sealed class ConversationSurface : AgentSurface
{
    public ConversationSurface(
        SurfaceMount mount,
        ShellContext shell,
        Taldenix.Agent.Host.Core.Session.ISessionsView sessions,
        Taldenix.Agent.Host.Core.Session.ISessionCommands sessionCommands,
        SessionCommands commands,
        ConversationViews views,
        OverlayState overlays,
        Taldenix.Agent.Host.Core.IFilePicker picker,
        ComposerCommandSources sources,
        NotificationRouter notifications,
        BottomDockLayout bottom,
        Taldenix.Agent.Host.Core.Inference.IInferenceView inference,
        Taldenix.Agent.Host.Core.Inference.ICoreInference accounts,
        WorkspaceFileIndexes indexes,
        TranscriptFileLinks fileLinks,
        TimeProvider clock)
    {
        Styles.Add(new ConversationStyles());
        // Every Loaded event tells the shared mount that the surface has rendered.
        Loaded += (_, _) => mount.Rendered();
        // PluginContext is passed as a lambda, so it is read when the transcript uses it, not
        // while the surface is being constructed. The composer gets the clipboard the same way.
        Transcript transcript = new(
            sessions,
            sessionCommands,
            views,
            () => PluginContext,
            notifications,
            picker,
            mount,
            indexes,
            fileLinks,
            clock);
        ModelChips chips = new(
            shell,
            sessions,
            sessionCommands,
            notifications);
        Composer composer = new(
            shell,
            sessions,
            sessionCommands,
            views,
            commands,
            overlays,
            picker,
            sources,
            chips,
            () => PluginContext.Clipboard);
        StatusBar status = new(
            sessions,
            commands,
            bottom,
            new Taldenix.Agent.Host.Ui.Components.Inference.AccountQuota(
                inference,
                accounts));
        // The model chips appear only inside the composer. The transcript, composer and status bar
        // are laid out together by ConversationView.
        Content = new ConversationView(
            sessions,
            commands,
            transcript,
            composer,
            status);
    }
}
