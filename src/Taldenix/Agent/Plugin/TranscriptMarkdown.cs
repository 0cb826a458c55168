using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Markdown;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// A host-captured markdown region projected through the public SDK boundary.
/// </summary>
public sealed class TranscriptMarkdown : ITranscriptMarkdown
{
    private readonly PluginContext plugin;
    private readonly IMarkdownLinkFinder? links;
    private readonly ContentControl host = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private bool disposed;
    private bool subscriptionSettled;
    private IPluginRegistration? subscription;
    private IMarkdownView? view;
    private string text;
    private bool streaming;

    /// <summary>
    /// Creates the stateful child view and subscribes to its future presenter
    /// replacements.
    /// </summary>
    /// <param name="plugin">The plugin context that owns this child view.</param>
    /// <param name="links">The host's markdown link-finder, if any.</param>
    /// <param name="text">The initial markdown source.</param>
    /// <param name="streaming">Whether more text may arrive.</param>
    public TranscriptMarkdown(
        PluginContext plugin,
        IMarkdownLinkSource? links,
        string text,
        bool streaming)
    {
        this.plugin = plugin;
        this.links = links is null ? null : new Finder(links);
        this.text = text;
        this.streaming = streaming;
        Create();
        // The task is started without awaiting; it catches every failure itself and records when
        // the subscription attempt has settled.
        SubscribeAsync();
    }

    /// <summary>
    /// Exposes a plugin host's finder as the shared markdown contract without
    /// exposing the shared contract to the plugin SDK.
    /// </summary>
    public static IMarkdownLinkSource Source(IMarkdownLinkFinder finder) =>
        new SourceAdapter(finder);

    public Control View => host;

    public string Text
    {
        get => text;
        set
        {
            text = value;
            // The value is kept even without a view so a later Create can restore it.
            view?.Text = value;
        }
    }

    public bool Streaming
    {
        get => streaming;
        set
        {
            streaming = value;
            view?.Streaming = value;
        }
    }

    public void Dispose()
    {
        IPluginRegistration? registration;
        bool settled;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
            registration = subscription;
            subscription = null;
            // Cancellation is necessary but not sufficient: the plugin host may
            // be creating the subscription concurrently. The background task
            // owns disposal of that result and the lifetime source.
            settled = subscriptionSettled;
        }

        if (registration is not null)
        {
            // Disposal runs in the background so teardown on the UI thread never waits on the
            // plugin host.
            _ = registration.DisposeAsync().AsTask();
        }
        // Until the subscription task settles it may still read lifetime.Token, so only that task
        // disposes the source in that case.
        if (settled)
        {
            lifetime.Dispose();
        }

        // Detaching the content lets the old presenter leave the visual tree even if the host
        // keeps this region.
        host.Content = null;
        view = null;
    }

    private async Task SubscribeAsync()
    {
        try
        {
            IPluginRegistration registration = await plugin.Ui.SubscribeMarkdownViewChangesAsync(_ =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Change notices arrive off the UI thread; rebuilding is posted there and
                    // skipped once disposal has begun.
                    if (!lifetime.IsCancellationRequested) Create();
                });
                return ValueTask.CompletedTask;
            }, lifetime.Token);
            // Whichever of this task and Dispose runs second under the gate disposes the
            // registration, so it is disposed once.
            bool disposeNow;
            lock (gate)
            {
                // A racing Dispose cannot see this registration yet. Do not
                // publish it during teardown; dispose it here instead.
                disposeNow = disposed;
                if (!disposeNow) subscription = registration;
            }
            if (disposeNow) await registration.DisposeAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            UiRegion.Log?.Invoke(new UiFailure("transcript-markdown", null, exception));
        }
        finally
        {
            bool disposeCancellation;
            lock (gate)
            {
                subscriptionSettled = true;
                disposeCancellation = disposed;
            }
            // Disposal already ran but saw the subscription unsettled, so the cancellation source
            // is disposed here instead.
            if (disposeCancellation) lifetime.Dispose();
        }
    }

    private void Create()
    {
        // A replacement presenter starts empty, so the current links, text and streaming state are
        // copied onto it.
        view = plugin.Ui.CreateMarkdownView();
        if (view is not null)
        {
            view.Links = links;
            view.Text = text;
            view.Streaming = streaming;
        }
        // A null view clears the host rather than leaving a stale presenter in place.
        host.Content = view?.Control;
    }

    /// <summary>
    /// Copies each span into the SDK link type field by field so the two contracts stay separate;
    /// events pass straight through.
    /// </summary>
    private sealed class Finder(IMarkdownLinkSource source) : IMarkdownLinkFinder
    {
        public IReadOnlyList<MarkdownTextLink> Find(string text) =>
            [.. source.Find(text).Select(link =>
                new MarkdownTextLink(link.Start, link.Length, link.Target))];
        public bool Accepts(string target) => source.Accepts(target);
        public event EventHandler? Changed
        {
            add => source.Changed += value;
            remove => source.Changed -= value;
        }
    }

    private sealed class SourceAdapter(IMarkdownLinkFinder finder) : IMarkdownLinkSource
    {
        public IReadOnlyList<MarkdownLinkSpan> Find(string text) =>
            [.. finder.Find(text).Select(link =>
                new MarkdownLinkSpan(link.Start, link.Length, link.Target))];
        public bool Accepts(string target) => finder.Accepts(target);
        public event EventHandler? Changed
        {
            add => finder.Changed += value;
            remove => finder.Changed -= value;
        }
    }
}
