/*
 * Overlay that shows host notices as stacked cards in the window's lower right corner. It
 * subscribes to the NotificationRouter when attached to the visual tree and drops the subscription
 * when detached. Each notice is posted to the UI thread and appended as a card, which its close
 * button or a six-second timer removes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// Shows the host's toasts (<see cref="NotificationRouter"/> notices) in the window's lower right
/// corner, newest last; each closes by its button or after a few seconds.
/// </summary>
public sealed class ToastPresenter : UserControl
{
    /// <summary>
    /// How long a card stays before the timer removes it.
    /// </summary>
    internal static readonly TimeSpan Shown = TimeSpan.FromSeconds(6);

    private readonly NotificationRouter router;
    private readonly StackPanel toasts = new() { Spacing = 8, Width = 360 };
    private IAsyncDisposable? subscription;

    public ToastPresenter(ShellContext shell)
    {
        router = shell.Get<NotificationRouter>();
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Margin = new(16);
        Content = toasts;
        AutomationProperties.SetName(this, "Notifications");
    }

    protected override async void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // ??= keeps a repeated attach from subscribing twice while a subscription is held. The
        // callback posts to the UI thread because notices may arrive on any thread, and it returns
        // at once without waiting for the card.
        subscription ??= await router.SubscribeNoticesAsync((notice, _) =>
        {
            Dispatcher.UIThread.Post(() => Show(notice));
            return ValueTask.CompletedTask;
        });
    }

    protected override async void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (subscription is { } held)
        {
            // The field is cleared before awaiting disposal, so a later attach subscribes afresh.
            subscription = null;
            await held.DisposeAsync();
        }
    }

    private void Show(HostNotice notice)
    {
        // Declared first so the close button's lambda can capture it; the lambda runs only on
        // click, after card is assigned.
        Border card = null!;
        var close = Forms.Button("×", "ghost", () => toasts.Children.Remove(card), ButtonSize.Small);
        AutomationProperties.SetName(close, "Dismiss");
        var text = new StackPanel { Children = { Forms.Text(notice.Title, "toast-title"), Forms.Text(notice.Message, "toast-body") } };
        text.Classes.Add("toast");
        var body = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        body.Children.Add(close);
        body.Children.Add(text);
        card = new Border { Child = body };
        card.Classes.Add("toast-card");
        // The notice level becomes a lowercase style class, so a Warning level gives the class
        // "warning".
        card.Classes.Add(notice.Level.ToString().ToLowerInvariant());
        toasts.Children.Add(card);
        // If the close button already removed the card, this removal finds nothing to remove.
        DispatcherTimer.RunOnce(() => toasts.Children.Remove(card), Shown);
    }
}
