/*
 * Gives one plugin generation access to host UI: markdown views, sheets, confirmations, shell
 * state, surfaces, attachments and UI targets. Most calls first check that the generation is not
 * fenced, look up an optional host service through the bound HostServices, and run under a
 * PluginOwnedOperation whose token is passed to the host call. Sheets become resources owned by
 * the generation and are released when they complete or are disposed. Calls that return data after
 * an await check cancellation and the fence again before handing the result back.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginUiAccess : IPluginUi
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginServiceBindings services;
    private readonly IUiTargetResolver targets;
    /// <summary>
    /// Created on first use by Dialogs and then reused.
    /// </summary>
    private DialogPresenter? dialogs;

    internal PluginUiAccess(
        PluginGenerationLifetime generation,
        PluginServiceBindings services,
        IUiTargetResolver targets)
    {
        generation.ThrowIfFenced();
        // Bindings from another plugin or generation are rejected, so every call acts on behalf of
        // the generation passed here.
        if (services.PluginId != generation.PluginId ||
            services.GenerationId != generation.GenerationId)
        {
            throw new ArgumentException(
                "UI services must belong to the same plugin generation.",
                nameof(services));
        }
        this.generation = generation;
        this.services = services;
        this.targets = targets;
    }

    public bool IsMarkdownViewAvailable()
    {
        generation.ThrowIfFenced();
        var presenter = services.HostServices.GetService(
            typeof(IMarkdownSurfacePresenter)) as IMarkdownSurfacePresenter;
        // A missing presenter and one reporting IsAvailable false both give false.
        return presenter is { IsAvailable: true };
    }

    public IMarkdownView? CreateMarkdownView()
    {
        generation.ThrowIfFenced();
        // Returns null when no presenter is registered.
        return (services.HostServices.GetService(typeof(IMarkdownSurfacePresenter))
                as IMarkdownSurfacePresenter)
            ?.Create();
    }

    public ValueTask<IPluginRegistration?> SubscribeMarkdownViewChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        var presenter = (IMarkdownSurfacePresenter)services.HostServices.GetService(
            typeof(IMarkdownSurfacePresenter))!;
        // The presenter's change notification carries no payload, so it is adapted to a bool
        // subscription by passing true, and that value is dropped before the plugin's callback
        // runs.
        return PluginSubscription<bool>.SubscribeAsync(
            generation,
            "MarkdownView.Changed",
            nameof(IMarkdownSurfacePresenter),
            (wrapped, token) => presenter.SubscribeChangesAsync(
                ct => wrapped(true, ct),
                token),
            (_, token) => callback(token),
            cancellationToken);
    }

    public async ValueTask<ISheet> ShowSheetAsync(SheetRequest request, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        // A registered IPluginDialogs handles the sheet with the plugin's prompt bindings;
        // otherwise it falls back to the modal-layer DialogPresenter.
        var prompt = services.HostServices.GetService(typeof(IPluginDialogs))
            is IPluginDialogs plugins
            ? await plugins.ShowSheetAsync(
                    services.Prompts, request, operation.Token)
                .ConfigureAwait(false)
            : await Dialogs().ShowSheetAsync(request, operation.Token).ConfigureAwait(false);
        // If the generation will not take ownership, the sheet is disposed at once so it does not
        // outlive the generation, and the caller gets an exception.
        if (!generation.TryOwnResource(prompt))
        {
            await prompt.DisposeAsync().ConfigureAwait(false);
            throw new InvalidOperationException("The plugin generation is retiring.");
        }
        // Runs whatever way Completion ends, and CancellationToken.None keeps it from being
        // skipped, so ownership is released even when the sheet faults or is cancelled.
        _ = prompt.Completion.ContinueWith(
            _ => generation.ReleaseOwnedResourceAsync(prompt).AsTask(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default).Unwrap();
        // The caller gets a wrapper so that disposing it releases the sheet through the
        // generation.
        return new OwnedSheet(generation, prompt);
    }

    public async Task<bool> ConfirmAsync(ConfirmationRequest request, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        // Uses the same routing as ShowSheetAsync, but nothing is owned afterwards because only a
        // bool comes back.
        return services.HostServices.GetService(typeof(IPluginDialogs)) is IPluginDialogs plugins
            ? await plugins.ConfirmAsync(
                    services.Prompts, request, operation.Token)
                .ConfigureAwait(false)
            : await Dialogs().ConfirmAsync(request, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws NotSupportedException when no ModalLayer is registered; nothing is cached in that
    /// case, so a later call looks it up again.
    /// </summary>
    private DialogPresenter Dialogs() => dialogs ??=
        services.HostServices.GetService(typeof(ModalLayer)) is ModalLayer layer
            ? new DialogPresenter(layer)
            : throw new NotSupportedException("The app's dialog UI is unavailable.");

    public Task<bool> IsShellLoadedAsync(CancellationToken cancellationToken = default) =>
        services.Shell.IsShellLoadedAsync(cancellationToken);

    public ValueTask<IPluginRegistration?> SubscribeShellLoadedAsync(
        Func<ShellLoaded, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        services.Shell.SubscribeShellLoadedAsync(callback, cancellationToken);

    public ValueTask<IPluginRegistration?> RegisterAsync<TSurface>(
        string surfaceId, CancellationToken cancellationToken = default)
        where TSurface : AgentSurface
    {
        // Registration itself is synchronous, so cancellation is only honoured before it starts.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(services.Surfaces.Register<TSurface>(surfaceId));
    }

    public ValueTask<IUiAttachment?> AttachAsync(
        string ruleId, SurfaceAttachmentRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(services.Attachments.Attach(ruleId, request));
    }

    public async Task<UiTargetSnapshot?> ResolveTargetAsync(Control control, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        var snapshot = await targets.ResolveAsync(control, operation.Token).ConfigureAwait(false);
        // The generation may be fenced or the token cancelled while resolving, and then the
        // snapshot is dropped instead of being returned.
        operation.Token.ThrowIfCancellationRequested();
        generation.ThrowIfFenced();
        return snapshot;
    }

    public async Task RevealPromptsAsync(CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        // A missing reveal service is not an error: it is logged at Debug as NoWindow and the call
        // returns normally.
        if (services.HostServices.GetService(typeof(IPromptsReveal)) is not IPromptsReveal reveal)
        {
            generation.Record(LogEventLevel.Debug, "RevealPrompts", "PluginUiAccess", "Reveal", "NoWindow");
            return;
        }
        try { await reveal.RevealAsync(operation.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (operation.Token.IsCancellationRequested) {
            throw;
        }
        catch (Exception exception)
        {
            generation.Record(LogEventLevel.Error, "RevealPrompts", "PluginUiAccess", "Reveal", "Failed", null, 0, exception);
            throw;
        }
        generation.Record(LogEventLevel.Debug, "RevealPrompts", "PluginUiAccess", "Reveal", "Completed");
    }

    public async Task<IReadOnlyList<UiTargetSnapshot>> QueryTargetsAsync(UiTargetQuery query, CancellationToken cancellationToken = default)
    {
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        UiTargetQuery frozen;
        try
        {
            // Freeze may reject the query; its ArgumentException is rethrown with the plugin id
            // and method name prefixed, keeping ParamName and the original as the inner exception.
            frozen = PluginTargetQuerySyntax.Freeze(query);
        }
        catch (ArgumentException exception)
        {
            throw new ArgumentException(
                $"Plugin '{generation.PluginId}' {nameof(QueryTargetsAsync)}: " +
                    exception.Message,
                exception.ParamName,
                exception);
        }
        var snapshots = await targets.QueryAsync(
                frozen,
                excludedAttachmentId: null,
                operation.Token)
            .ConfigureAwait(false);
        operation.Token.ThrowIfCancellationRequested();
        generation.ThrowIfFenced();
        return snapshots;
    }

    /// <summary>
    /// Forwards completion and dismissal to the wrapped sheet unchanged; only disposal differs,
    /// because it goes through the generation, which tracks the sheet as an owned resource.
    /// </summary>
    private sealed class OwnedSheet(
        PluginGenerationLifetime generation,
        ISheet sheet) : ISheet
    {
        public Task<bool> Completion => sheet.Completion;
        public void Complete() => sheet.Complete();
        public void RequestDismiss() => sheet.RequestDismiss();
        public ValueTask DisposeAsync() => generation.ReleaseOwnedResourceAsync(sheet);
    }
}
