/*
 * Watches the driver store and, when a pending offer appears with no dialog already open for it,
 * shows a confirm dialog with one checkbox per offered variant, the first pre-checked. Render
 * builds the checkboxes and a shared set of chosen (driver, variant) keys, records the open offer,
 * then starts AskAsync without awaiting it. AskAsync answers the store with the checked keys on
 * confirm, or an empty list otherwise.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Drivers;

/// <summary>
/// Once per pending offer, ask whether to install the host-recommended
/// drivers. Nothing downloads unless the user opts in.
/// </summary>
public sealed class DriverOfferPrompt(ShellContext shell) : Watching<DriverOfferPrompt.Shown>
{
    public sealed record Shown(DriverOffer? Offer);

    private sealed record ConfirmDialogHandle(DriverOffer Offer);

    private ShellContext cog = shell;
    private ConfirmDialogHandle? open;

    private DriverStore Store => cog.Get<DriverStore>();

    protected override IEnumerable<UiChangeSubscription> Owners => [new(Store.SubscribeChangesAsync)];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(new Shown(Store.Current.PendingOffer));
    }

    protected override void Render(Shown previous, Shown current)
    {
        DriverOffer? offer = current.Offer;
        // Equality on the handle's offer stops a re-render from opening a second dialog for an
        // offer already being asked about.
        if (offer is null || open?.Offer == offer)
        {
            return;
        }

        // Only the first variant starts checked; with no variants the set starts empty.
        DriverVariantRow? primary = offer.Variants is { Count: >= 1 } variants ? variants[0] : null;
        HashSet<(string DriverId, string Variant)> chosen = primary is null
            ? []
            : [(primary.DriverId, primary.Variant)];

        StackPanel choices = Forms.Stack(6d);
        foreach (DriverVariantRow row in offer.Variants)
        {
            (string DriverId, string Variant) key = (row.DriverId, row.Variant);
            CheckBox box = new()
            {
                Content = $"{row.Variant}" + (row.Size is { } size ? $" ({Sizes.Format(size)})" : ""),
                IsChecked = chosen.Contains(key),
            };
            // The handler edits the same set that AskAsync reads, so the answer matches the boxes
            // when the dialog closes.
            box.IsCheckedChanged += (_, _) =>
            {
                if (box.IsChecked == true)
                {
                    chosen.Add(key);
                }
                else
                {
                    chosen.Remove(key);
                }
            };
            choices.Children.Add(box);
        }

        open = new ConfirmDialogHandle(offer);
        // The task is discarded so Render returns while the dialog stays open.
        _ = AskAsync(offer, choices, chosen);
    }

    private async Task AskAsync(DriverOffer current, Control choices, HashSet<(string DriverId, string Variant)> chosen)
    {
        (bool confirmed, _) = await ConfirmDialog.AskAsync(cog.Get<ModalLayer>(),
            title: "Install optional drivers?",
            message: "This system can use drivers that run GGUF models on its graphics hardware. "
                   + "Nothing downloads unless you choose Install. You can install or remove drivers later in Settings.",
            details: choices,
            confirmation: "Install",
            destructive: false,
            cancelLabel: "Not now");
        DriverStore store = Store;
        // Declining still answers the offer, with an empty selection.
        await store.AnswerOfferAsync(confirmed ? [.. chosen] : []);
        // Checked first so a marker set for a different offer during the await is kept.
        if (open?.Offer == current)
        {
            open = null;
        }
    }
}
