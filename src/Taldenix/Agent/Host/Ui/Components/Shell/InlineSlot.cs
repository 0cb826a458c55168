/*
 * Shows plugin attachments inline for one composition target and presentation, stacking one
 * control per entry in a vertical panel. The target is resolved through the shell's target catalog
 * each time it is read, and a subscription refreshes the slot when a change touches the last
 * rendered target or the currently resolved one. Each render lists the startup-layout reservations
 * that fit the target first, then the remaining matched items. Keyed reconciliation then creates a
 * startup envelope or an attachment host for each new key and re-presents envelopes it keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using static Taldenix.Agent.Host.Core.Plugins.PluginAttachments;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

public sealed class InlineSlot : AttachmentOutlet
{
    private readonly CompositionTarget owner;
    private readonly SurfacePresentation presentation;
    /// <summary>
    /// Reconciles the panel's children by Entry.Key: new keys go through Create and kept keys
    /// through Update.
    /// </summary>
    private readonly KeyedViews<object, Entry, Control> shown;
    /// <summary>
    /// Target used by the last Render; it is written and read with Volatile because the change
    /// callback may run apart from rendering.
    /// </summary>
    private UiTargetSnapshot? rendered;
    private readonly StackPanel panel = new();

    public InlineSlot(CompositionTarget owner, SurfacePresentation presentation)
        : base(null)
    {
        this.owner = owner;
        this.presentation = presentation;
        this.Classes.Add("plugin-inline-slot");
        this.Content = this.panel;
        this.shown = new(
            entry => entry.Key,
            Create,
            Update);
    }

    private UiTargetSnapshot? Target => this.Shell.Get<UiTargetCatalog>().Resolve(owner);

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        var catalog = this.Shell.Get<UiTargetCatalog>();
        var subscription = await catalog.SubscribeTargetChangesAsync(
            (id, _) =>
            {
                // Both ids are checked, so a change to the target last drawn and a change to the
                // target now resolved each trigger a refresh.
                if (Volatile.Read(in rendered)?.Id == id ||
                    catalog.Resolve(owner)?.Id == id)
                {
                    this.Refresh();
                }

                return ValueTask.CompletedTask;
            }, cancellationToken);
        this.Own(subscription);
    }

    protected override bool Includes(PluginAttachmentRule rule, PluginAttachmentMatch match)
    {
        // A presentation of 0 never matches, so such a slot includes no rules; otherwise the rule
        // must request this presentation and its match must have the resolved target's id.
        return rule.Request.Presentation == this.presentation &&
               this.presentation != 0 &&
               match.Target?.Id == this.Target?.Id;
    }

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        return await base.ReadAsync(cancellationToken) with
        {
            Extra = this.Target,
        };
    }

    protected override void Render(Shown previous, Shown current)
    {
        var target = this.Target;
        // Published before reconciliation, so change callbacks compare against the target being
        // drawn.
        Volatile.Write(ref this.rendered, target);
        if (target is null)
        {
            // With no target, every child is removed.
            this.shown.Apply(this.panel.Children, []);
            return;
        }

        var reservations = this.Reservations(target).ToArray();
        // Reservation keys pair the startup identity with the target id, so the same reservation
        // under another target becomes a new child; item keys are their match identity.
        var entries = reservations
            .Select(planned => new Entry(
                (planned.Identity, target.Id), target, planned, null))
            .ToList();
        // Items already covered by a reservation are left out so they are not shown twice.
        entries.AddRange(this.Items
            .Where(item => !IsReserved(item, reservations))
            .Select(item => new Entry(item.Match.Identity, target, null, item)));
        this.shown.Apply(this.panel.Children, entries);
    }

    private Control Create(Entry entry)
    {
        // Entries without a reservation are built from an item, so Item is set here.
        if (entry.Planned is not { } planned)
        {
            return new AttachmentHost(
                this.Shell,
                entry.Item!.Owner,
                entry.Item.Rule.Id,
                entry.Item.Match.Identity);
        }

        var envelope = new StartupEnvelope(
            this.Shell,
            planned.Identity,
            planned.Surface,
            planned.Attachment,
            entry.Target);
        // planned.Item is null when no manifest-owned item matched the reservation.
        this.Present(envelope, planned.Item);
        return envelope;
    }

    private void Update(Control control, Entry entry)
    {
        // Only envelopes are re-presented, with the reservation's current item; attachment hosts
        // are kept as created.
        if (control is StartupEnvelope envelope && entry.Planned is { } planned)
        {
            this.Present(envelope, planned.Item);
        }
    }

    private IEnumerable<Reservation> Reservations(UiTargetSnapshot target)
    {
        // Reverse puts the outermost enclosing envelope first, so the fold leaves the nearest one
        // at the head, each linking to the one outside it; the result is null with no enclosing
        // envelope.
        var ancestry = this.GetVisualAncestors()
            .OfType<StartupEnvelope>()
            .Reverse()
            .Aggregate(
                (PluginStartupAncestry?)null,
                (current, envelope) => new PluginStartupAncestry(
                    envelope.Identity,
                    current));
        foreach (var candidate in this.Snapshot.StartupLayout.Candidates)
        {
            foreach (var surface in candidate.Layout.Surfaces)
            {
                foreach (var attachment in surface.StartupAttachments)
                {
                    var request = StartupRequest(surface.SurfaceId, attachment);
                    if (request.Presentation != this.presentation ||
                        request.Target is not SemanticTargets semantic)
                    {
                        continue;
                    }

                    var identity = new PluginStartupIdentity(
                        candidate.Candidate,
                        surface.SurfaceId,
                        attachment.Id);
                    // Skipped when the identity is already among the enclosing envelopes, when a
                    // named semantic target differs from the target's name, or when any requested
                    // tag is missing from the target's tags (ordinal). With no name and no tags,
                    // any target fits; tags {"a"} fit a target tagged {"a","b"}.
                    if (ancestry?.Contains(identity) is true ||
                        semantic.Name is { } name && name != target.Name ||
                        !semantic.Tags.All(tag => target.Tags.Contains(tag, StringComparer.Ordinal)))
                    {
                        continue;
                    }

                    yield return new Reservation(
                        identity,
                        surface,
                        attachment,
                        this.Items.FirstOrDefault(item =>
                            item.Candidate == candidate.Candidate &&
                            item.Rule.ManifestOwned &&
                            item.Rule.Request.SurfaceId == surface.SurfaceId &&
                            item.Rule.RuleId == attachment.Id));
                }
            }
        }
    }

    private static bool IsReserved(Item item, Reservation[] reservations)
    {
        // Same candidate, surface and rule-id test as the item lookup in Reservations, applied
        // only to manifest-owned items.
        return item.Rule.ManifestOwned &&
               reservations.Any(planned =>
                   planned.Identity.Candidate == item.Candidate &&
                   planned.Identity.SurfaceId == item.Rule.Request.SurfaceId &&
                   planned.Identity.AttachmentId == item.Rule.RuleId);
    }
    /// <summary>
    /// Render sets exactly one of Planned and Item.
    /// </summary>
    private sealed record Entry(
        object Key,
        UiTargetSnapshot Target,
        Reservation? Planned,
        Item? Item);

    private sealed record Reservation(
        PluginStartupIdentity Identity,
        PluginStartupSurfaceLayout Surface,
        PluginStartupAttachment Attachment,
        Item? Item);
}
