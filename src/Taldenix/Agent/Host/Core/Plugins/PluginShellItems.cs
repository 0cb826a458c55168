using System.Collections.Immutable;
using Taldenix.Agent.Sdk;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One item a plugin put in a shell place, together with the plugin it belongs to.</summary>
public sealed record ShellItemEntry(ShellItemKind Kind, string PluginId, string PluginName, ShellItem Item)
{
    /// <summary>The title a submenu button shows - the plugin's own menu title, the plugin's name when it gave none.</summary>
    public string MenuTitle => Item.Menu ?? PluginName;
}

/// <summary>
/// The items plugins put in the shell's two places, the menu and the tray. Held by the host so both places can show
/// them without knowing about each other: a place asks for the entries and shows them.
///
/// An entry shows until its registration is disposed or its plugin generation retires.
/// A place may subscribe to changes (<see cref="SubscribeChangesAsync"/>) so it stays in step without polling.
/// </summary>
public sealed class PluginShellItems(
    PluginPublicationState publication,
    INotifier notifications,
    Serilog.ILogger? logger = null)
    : IChangeNotifier
{
    /// <summary>
    /// Guards only the swap of the immutable array. Readers get a snapshot that later changes never
    /// alter.
    /// </summary>
    private readonly object gate = new();
    private readonly ChangeSignal changes = new("PluginShellItems", logger);
    private ImmutableArray<ShellItemEntry> items = ImmutableArray<ShellItemEntry>.Empty;

    /// <summary>The items currently shown.</summary>
    public ImmutableArray<ShellItemEntry> Items
    {
        get
        {
            lock (gate)
            {
                return items;
            }
        }
    }

    /// <summary>Signals when an item is added or removed; the signal has no meaning of its own.</summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>
    /// Runs an item exactly as its plugin published it. An item's command arrives with no payload and no request id -
    /// a button presses once - so the invocation carries none. A command that fails is shown as one error
    /// notification; its message is not put in the log, because a command may fail for a reason that names what it
    /// holds.
    /// </summary>
    public async Task<CommandResult> InvokeAsync(ShellItemEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // An empty object stands in for the payload; it is disposed once the command returns.
        using var none = JsonDocument.Parse("{}");
        var result = await PluginCommands
            .InvokePublishedAsync(publication, new CommandInvocation(entry.Item.Command, null, null, none.RootElement))
            .ConfigureAwait(false);
        if (!result.Succeeded)
        {
            (logger ?? Serilog.Log.Logger).Warning(
                "The {Kind} item {LocalId} of plugin {PluginId} did not run its command; its message is not logged",
                entry.Kind, entry.Item.LocalId, entry.PluginId);
            await notifications
                .NotifyAsync(new ToastNotification(
                    entry.Item.Label,
                    $"{entry.PluginName} did not run this item: {result.Message ?? "its command gave no reason."}",
                    ToastLevel.Error))
                .ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>The narrow interface a generation's plugins are given: showing here comes only from <paramref name="pluginName"/>, the plugin's own name.</summary>
    internal IPluginShellItems Bind(PluginGenerationLifetime generation, string pluginName) =>
        new Accessor(this, generation, pluginName);

    private ShellItemEntry Add(ShellItemEntry entry)
    {
        lock (gate)
        {
            var shown = items;
            // Kind, plugin and local id together must be unique; the same local id may appear once
            // in the menu and once in the tray.
            if (shown.Any(e => e.Kind == entry.Kind && e.PluginId == entry.PluginId && e.Item.LocalId == entry.Item.LocalId))
            {
                throw new InvalidOperationException(
                    $"Plugin {entry.PluginId} already shows {entry.Kind} item {entry.Item.LocalId}.");
            }

            items = shown.Add(entry);
        }

        // Sent outside the lock so a subscriber that reads Items cannot deadlock.
        changes.Send();
        return entry;
    }

    private void Remove(ShellItemEntry entry)
    {
        lock (gate)
        {
            // Record equality removes the first equal entry; an entry already gone leaves the
            // array unchanged, but a change signal is still sent.
            items = items.Remove(entry);
        }

        changes.Send();
    }

    /// <summary>Binding this to a generation is the isolation: the plugin can do nothing but show an item under its own name.</summary>
    private sealed class Accessor(PluginShellItems owner, PluginGenerationLifetime generation, string pluginName)
        : IPluginShellItems
    {
        public ValueTask<IPluginRegistration> AddMenuItemAsync(ShellItem item, CancellationToken cancellationToken = default)
            => AddAsync(ShellItemKind.Menu, item, cancellationToken);

        public ValueTask<IPluginRegistration> AddTrayItemAsync(ShellItem item, CancellationToken cancellationToken = default)
            => AddAsync(ShellItemKind.Tray, item, cancellationToken);

        private ValueTask<IPluginRegistration> AddAsync(ShellItemKind kind, ShellItem item, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(item);
            ArgumentException.ThrowIfNullOrWhiteSpace(item.LocalId);
            ArgumentException.ThrowIfNullOrWhiteSpace(item.Label);
            ArgumentNullException.ThrowIfNull(item.Command);
            // A plugin may only bind its items to its own commands, never to another plugin's.
            if (item.Command.PluginId != generation.PluginId)
            {
                throw new ArgumentException("A shell item runs one of the plugin's own commands.", nameof(item));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Shown first and then handed to the generation. If the generation is already
            // retiring, the entry is taken back out so nothing outlives it.
            var shown = new Shown(owner, owner.Add(new ShellItemEntry(kind, generation.PluginId, pluginName, item)));
            if (!generation.TryOwnResource(shown))
            {
                owner.Remove(shown.Entry);
                throw new InvalidOperationException("The plugin generation is retiring.");
            }

            return ValueTask.FromResult<IPluginRegistration>(new Registration(generation, shown));
        }
    }

    private sealed class Shown(PluginShellItems owner, ShellItemEntry entry) : IAsyncDisposable
    {
        private int removed;

        internal ShellItemEntry Entry { get; } = entry;

        public ValueTask DisposeAsync()
        {
            // Disposal may come from both the registration and the generation's retirement; only
            // the first one removes the entry.
            if (Interlocked.Exchange(ref removed, 1) == 0)
            {
                owner.Remove(Entry);
            }

            return ValueTask.CompletedTask;
        }
    }

    private sealed class Registration(PluginGenerationLifetime generation, Shown shown) : IPluginRegistration
    {
        /// <summary>
        /// Releasing through the generation drops its ownership as well as hiding the item.
        /// </summary>
        public ValueTask DisposeAsync() => generation.ReleaseOwnedResourceAsync(shown);
    }
}
