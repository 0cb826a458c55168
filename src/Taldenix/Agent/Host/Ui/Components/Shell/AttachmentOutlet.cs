/*
 * AttachmentOutlet is a base control that turns the shell's plugin publication into an ordered
 * list of attachment items for subclasses to show. Each read takes a publication snapshot and
 * brings the change subscriptions on attachment owners and surface generations in line with it, so
 * any of them triggers Refresh. It then collects matches from rules whose surface can mount,
 * filtered by the subclass's Includes. Detaching from the visual tree drops all those
 * subscriptions, and Present reuses an existing host while the match identity is unchanged.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public abstract class AttachmentOutlet : Watching<AttachmentOutlet.Shown>
{
    private ShellContext? _shell;
    private ShellContext? _inherited;
    private readonly Dictionary<PluginAttachments, IAsyncDisposable> _observed = [];
    private readonly Dictionary<PluginGenerationLifetime, IAsyncDisposable> _generations = [];

    protected AttachmentOutlet(ShellContext shell)
    {
        _shell = shell;
        Items = Array.Empty<Item>();
        Snapshot = PluginPublication.Empty;
    }
    /// <summary>
    /// The constructor's context wins; otherwise the context captured on attach is used, or one is
    /// looked up via ShellContext.Of and cached.
    /// </summary>
    protected ShellContext Shell => _shell ?? _inherited ?? (_inherited = ShellContext.Of(this));
    protected IReadOnlyList<Item> Items { get; private set; }
    protected PluginPublication Snapshot { get; private set; }

    /// <summary>
    /// The publication is always the first owner, followed by any notifiers a subclass adds.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
        ExtraOwners.Prepend(Shell.Publication)
            .Select(owner => new UiChangeSubscription(owner.SubscribeChangesAsync));

    protected virtual IEnumerable<Taldenix.Agent.Host.Core.IChangeNotifier> ExtraOwners => [];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        Snapshot = await Shell.Publication.GetSnapshotAsync(cancellationToken);
        // Sorting by plugin id with an ordinal comparer keeps item order stable across reads,
        // whatever the dictionary order.
        var published = Snapshot.Generations.Values.OrderBy(item => item.Candidate.PluginId, StringComparer.Ordinal).ToArray();
        var owners = published.Select(item => item.Attachments).OfType<PluginAttachments>().ToHashSet();
        // Owners no longer published are unsubscribed; ToArray copies the keys so the dictionary
        // can be changed inside the loop.
        foreach (var owner in _observed.Keys.Except(owners).ToArray())
        {
            var subscription = _observed[owner];
            _observed.Remove(owner);
            await subscription.DisposeAsync();
        }
        // Only newly seen owners are subscribed, so an owner kept across reads keeps its one
        // subscription.
        foreach (var owner in owners.Where(owner => !_observed.ContainsKey(owner)).ToArray())
            _observed[owner] = await owner.SubscribeChangesAsync(ChangedAsync, cancellationToken);
        // Surface generations are tracked the same way, so a change in callbacks-enabled state on
        // any published surface's generation also refreshes.
        var current = published.SelectMany(item => item.Surfaces.Values).Select(surface => surface.Generation).ToHashSet();
        foreach (var generation in _generations.Keys.Except(current).ToArray())
        {
            var subscription = _generations[generation];
            _generations.Remove(generation);
            await subscription.DisposeAsync();
        }
        foreach (var generation in current.Where(generation => !_generations.ContainsKey(generation)).ToArray())
            _generations[generation] = await generation.SubscribeCallbacksEnabledAsync(ChangedAsync, cancellationToken);
        var next = new List<Item>();
        foreach (var generation in published)
        {
            if (generation.Attachments is not { } attachments)
                continue;
            foreach (var rule in attachments.Rules.OrderBy(rule => rule.RuleId, StringComparer.Ordinal))
            {
                // A rule whose requested surface is missing from this generation, or cannot mount,
                // yields no items.
                if (!generation.Surfaces.TryGetValue(rule.Request.SurfaceId, out var surface) || !surface.CanMount)
                    continue;
                foreach (var match in await attachments.ReadMatchesAsync(rule.Id, cancellationToken))
                {
                    // Only matches with a target, a non-empty identity and a ready (to mount), mounted or
                    // failed status reach the subclass filter.
                    if (match.Target is not null && match.Identity != Guid.Empty && match.Status.Status is UiAttachmentStatus.Ready or UiAttachmentStatus.Mounted or UiAttachmentStatus.Failed && Includes(rule, match))
                        next.Add(new Item(generation.Candidate, attachments, rule, match, surface.Generation, surface.Declaration.DisplayName));
                }
            }
        }
        Items = next;
        return new Shown(Snapshot, new ShownList<Item>(next), null);
    }

    /// <summary>
    /// Every owner and generation subscription calls back here; it only requests a refresh and
    /// completes synchronously.
    /// </summary>
    private ValueTask ChangedAsync(CancellationToken cancellationToken)
    {
        Refresh();
        return ValueTask.CompletedTask;
    }

    protected abstract bool Includes(PluginAttachmentRule rule, PluginAttachmentMatch match);

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // The inherited context is captured only if none is cached yet, and before the base attach
        // handling runs.
        _inherited ??= GetValue(ShellContext.ContextProperty);
        base.OnAttachedToVisualTree(e);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // The maps are emptied first, so a later attach subscribes afresh; disposal is started
        // without awaiting because this override is synchronous.
        var subscriptions = _observed.Values.Concat(_generations.Values).ToArray();
        _observed.Clear();
        _generations.Clear();
        foreach (var subscription in subscriptions)
            _ = subscription.DisposeAsync().AsTask();
    }

    protected void Present(StartupEnvelope envelope, Item? item)
    {
        // The current host is kept when its match id equals the item's identity, so an unchanged
        // match is not rebuilt. A null item clears the envelope, and the failed flag is true only
        // for a Failed match.
        var existing = envelope.Content as AttachmentHost;
        envelope.Present(
            item is null ? null : existing?.MatchId == item.Match.Identity ? existing : new AttachmentHost(Shell, item.Owner, item.Rule.Id, item.Match.Identity),
            item?.Match.Status.Status == UiAttachmentStatus.Failed);
    }

    public sealed record Item(
        CandidateKey Candidate,
        PluginAttachments Owner,
        PluginAttachmentRule Rule,
        PluginAttachmentMatch Match,
        PluginGenerationLifetime Generation,
        string DisplayName);

    public sealed record Shown(PluginPublication Snapshot, ShownList<Item> Items, object? Extra);
}
