/*
 * Shows anchored plugin surfaces in an overlay panel, each wrapped in an envelope tied to a target
 * control from the target catalog. A read builds two kinds of rows. The first comes from startup
 * reservations in the snapshot's startup layout that have an available match in the current
 * revision. The second comes from attachment items that no reservation covers. Rows whose target
 * has no control are dropped. Render casts the Extra list that ReadAsync attaches and hands it to
 * a keyed view collection that fills the panel.
 */
using System.Collections.Immutable;
using Avalonia.Controls;
using Avalonia.Input;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class AnchoredLayer : AttachmentOutlet
{
    private readonly Panel layer = new() { IsHitTestVisible = false };
    private readonly KeyedViews<object, Entry, Control> shown;
    /// <summary>
    /// Starts empty until a read replaces it with the startup layout's current value, whose matches
    /// Reservations filters.
    /// </summary>
    private PluginStartupLayoutView layout = new(false, ImmutableArray<PluginStartupMatch>.Empty);

    public AnchoredLayer(ShellContext shell) : base(shell)
    {
        Content = layer;
        // Rows are matched by Key: Create builds a control for a row, and Update receives an
        // existing control with its new row.
        shown = new KeyedViews<object, Entry, Control>(x => x.Key, Create, Update);
    }

    /// <summary>
    /// Adds the startup layout and target catalog as change notifiers besides those of the base
    /// class.
    /// </summary>
    protected override IEnumerable<IChangeNotifier> ExtraOwners => [
        Shell.Get<UiStartupLayout>(),
        Shell.Get<UiTargetCatalog>()
    ];

    protected override bool Includes(PluginAttachmentRule rule, PluginAttachmentMatch match)
    {
        return rule.Request.Presentation == SurfacePresentation.Anchored;
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var read = await base.ReadAsync(cancellationToken);
        layout = Shell.Get<UiStartupLayout>().Current;
        var targets = Shell.Get<UiTargetCatalog>();
        var rows = new List<Entry>();
        // Reserved rows key on identity plus target id, so one startup attachment matched to two
        // targets yields two rows.
        foreach (var plan in Reservations())
        {
            var anchor = targets.ControlOf(plan.Match.Target.Id);
            if (anchor is not null) rows.Add(new Entry((plan.Identity, plan.Match.Target.Id), anchor, plan, null));
        }
        // Items covered by a startup attachment are skipped here even when no reservation row
        // appeared for them.
        foreach (var item in Items.Where(item => !IsPlanned(item)))
        {
            var anchor = targets.ControlOf(item.Match.Target.Id);
            if (anchor is not null) rows.Add(new Entry(item.Match.Identity, anchor, null, item));
        }
        return read with { Extra = new ShownList<Entry>(rows) };
    }

    protected override void Render(Shown previous, Shown current)
    {
        shown.Apply(layer.Children, (ShownList<Entry>)current.Extra!);
    }

    private Control Create(Entry entry)
    {
        // Unplanned rows build their host lazily inside a UiRegion and use the rule's own trigger,
        // whereas planned rows use Activation.
        if (entry.Planned is not { } plan) {
            var item = entry.Item!;
            return new UiRegion($"Anchored surface {item.DisplayName}", () =>
                new AnchorEnvelope(entry.Anchor, item.Rule.Request.Trigger,
                    new AttachmentHost(Shell, item.Owner, item.Rule.Id,
                        item.Match.Identity), item.DisplayName));
        }
        var surface = new StartupEnvelope(Shell, plan.Identity, plan.Surface,
            plan.Attachment, plan.Match.Target);
        // Update repeats this so an existing envelope picks up the reservation's latest matched
        // item.
        Present(surface, plan.Item);
        return new AnchorEnvelope(entry.Anchor, SurfaceTrigger.Activation, surface,
            plan.Surface.DisplayName);
    }

    private void Update(Control control, Entry entry)
    {
        // Only planned rows refresh; unplanned envelopes keep the host built at creation.
        if (control is AnchorEnvelope envelope && entry.Planned is { } plan)
            Present((StartupEnvelope)envelope.Content!, plan.Item);
    }

    private IEnumerable<Plan> Reservations()
    {
        foreach (var candidate in Snapshot.StartupLayout.Candidates)
        foreach (var surface in candidate.Layout.Surfaces)
        foreach (var attachment in surface.StartupAttachments.Where(x => x.Presentation == "anchored"))
        {
            var identity = new PluginStartupIdentity(candidate.Candidate, surface.SurfaceId,
                attachment.Id);
            // A match counts only if its revision equals the snapshot layout's revision, its
            // identity is exact and it is available.
            foreach (var match in layout.Matches.Where(match => match.Revision ==
                Snapshot.StartupLayout.Revision && match.Identity == identity && match.Available))
            {
                // Picks the first manifest-owned item with the same candidate, surface, rule id
                // and target.
                var item = Items.FirstOrDefault(item => item.Candidate == candidate.Candidate &&
                    item.Rule.ManifestOwned && item.Rule.Request.SurfaceId == surface.SurfaceId &&
                    item.Rule.RuleId == attachment.Id && item.Match.Target.Id == match.Target.Id);
                yield return new Plan(identity, surface, attachment, match, item);
            }
        }
    }

    private bool IsPlanned(Item item)
    {
        // Unlike Reservations, this ignores presentation, revision, availability and target.
        return item.Rule.ManifestOwned && Snapshot.StartupLayout.Candidates.Any(candidate =>
            candidate.Candidate == item.Candidate && candidate.Layout.Surfaces.Any(surface =>
            surface.SurfaceId == item.Rule.Request.SurfaceId &&
            surface.StartupAttachments.Any(attachment => attachment.Id == item.Rule.RuleId)));
    }

    private sealed record Entry(object Key, Control Anchor, Plan? Planned, Item? Item);

    private sealed record Plan(PluginStartupIdentity Identity,
        PluginStartupSurfaceLayout Surface, PluginStartupAttachment Attachment,
        PluginStartupMatch Match, Item Item);
}
