/*
 * Lists the plugins subscribed to the encryption coordinator, each with a badge for its state.
 * ReadAsync copies the coordinator's Subscribers() into a ShownList inside a Shown record, and
 * Render rebuilds the list from it. The decrypting flag is fixed at construction and only changes
 * the heading and the badge text. Badge colours come from the state alone.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Security;

/// <summary>
///     The encryption coordinator's subscriber list, with a badge for each plugin's state.
///     The wording depends on whether the panel shows decryption or encryption.
/// </summary>
public sealed class PluginEncryptionList : Watching<PluginEncryptionList.Shown>
{
    private ShellContext shell;
    /// <summary>
    /// Picks wording only. Variant ignores it.
    /// </summary>
    private bool decrypting;

    public PluginEncryptionList(ShellContext shell, bool decrypting)
    {
        this.shell = shell;
        this.decrypting = decrypting;
    }

    /// <summary>
    /// The coordinator is resolved again each time this is read.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(shell.Get<PluginEncryptionCoordinator>().SubscribeChangesAsync)];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(new Shown(new ShownList<PluginEncryptionStatus>(
            shell.Get<PluginEncryptionCoordinator>().Subscribers())));
    }

    protected override void Render(Shown previous, Shown current)
    {
        ShownList<PluginEncryptionStatus> subscribers = current.Subscribers;
        // With no subscribers the panel is removed entirely instead of showing a bare heading.
        if (subscribers.Count == 0)
        {
            Content = null;
            return;
        }

        StackPanel panel = Forms.Stack(4,
            Forms.Text(decrypting
                    ? "Plugins that decrypt their data:"
                    : "Plugins that encrypt their data:",
                "note"));
        foreach (PluginEncryptionStatus status in subscribers)
        {
            // The cast below relies on ListRow putting a WrapPanel as the border's child.
            Avalonia.Controls.Border row = ListRow(new Badge(Label(status.State), Variant(status.State)),
                Forms.Text(status.Name));
            // Only failed plugins get the retry note, which is appended inside the same row.
            if (status.State is PluginEncryptionState.Failed)
            {
                ((WrapPanel)row.Child!).Children.Add(Forms.Text("Taldenix tries again at the next start.",
                    "note"));
            }

            panel.Children.Add(row);
        }

        Content = panel;
    }

    private string Label(PluginEncryptionState? state)
    {
        // The same state reads differently per panel. Decrypting shows "Not decrypted yet" when
        // decrypting is true and "Encrypted" when it is false. A null or unlisted state gets the
        // same text as Decrypted.
        return state switch
        {
            PluginEncryptionState.Decrypting => decrypting ? "Not decrypted yet" : "Encrypted",
            PluginEncryptionState.Decrypted => decrypting ? "Decrypted" : "Not encrypted yet",
            PluginEncryptionState.Failed => decrypting ? "Decryption failed" : "Encryption failed",
            _ => decrypting ? "Decrypted" : "Not encrypted yet"
        };
    }

    private static BadgeVariant Variant(PluginEncryptionState? state)
    {
        // In either panel, Decrypting is Success and Failed is Error. Decrypted, null and any
        // other state are Warning.
        return state switch
        {
            PluginEncryptionState.Decrypting => BadgeVariant.Success,
            PluginEncryptionState.Failed => BadgeVariant.Error,
            _ => BadgeVariant.Warning
        };
    }

    /// <param name="Subscribers">
    ///     The coordinator's current list.
    /// </param>
    public sealed record Shown(ShownList<PluginEncryptionStatus> Subscribers);
}
