/*
 * Shows and drives the vault encryption settings from a snapshot of the vault security record and
 * the plugin encryption statuses, read again whenever the security manager or plugin coordinator
 * reports a change. Render copies that snapshot into fields, and Draw rebuilds the whole panel
 * from those fields plus the page's own state. Each user action goes through RunAsync, which marks
 * the page busy, clears old messages, redraws, runs the work, turns failures into an error line
 * and redraws again. Storing the key takes two calls in order: ChooseStoreAsync loads the sign-in
 * providers that Draw lists, then StoreAsync confirms, sends the key and clears that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;
using Serilog;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Security;

/// <summary>
/// The Encryption settings page. Turning encryption on or off restarts Taldenix to do the work;
/// the key can be exported to a file or stored on the broker.
/// </summary>
public sealed class EncryptionSection : Watching<EncryptionSection.Shown>
{
    /// <summary>
    /// Service source; every dependency is resolved through Get at the point of use.
    /// </summary>
    private ShellContext context;

    /// <summary>
    /// Starts as Off, so the first Draw before any Render shows the Off view.
    /// </summary>
    private SecurityRecord record;

    private ShownList<PluginEncryptionStatus> subscribers;

    /// <summary>
    /// Host part of the broker URL, filled by AskEncryptAsync or ChooseStoreAsync; empty until one
    /// of them has run, so text built from it shows nothing in its place before that.
    /// </summary>
    private string brokerHost;

    /// <summary>
    /// True only while RunAsync runs an action; Draw uses it to disable most buttons.
    /// </summary>
    private bool working;

    /// <summary>
    /// Null means no message; RunAsync clears both notice and error before each action.
    /// </summary>
    private string notice;

    private string error;

    /// <summary>
    /// Non-null means the provider sign-in row is shown in the On view; set by ChooseStoreAsync and
    /// reset to null by CancelStore.
    /// </summary>
    private IReadOnlyList<IdentityProviderInfo> storeProviders;

    /// <summary>
    /// Path of a key file to send to the broker, or null to send the current key.
    /// </summary>
    private string storeFile;

    public EncryptionSection(ShellContext shell)
    {
        context = shell;
        record = SecurityRecord.Off;
        subscribers = ShownList<PluginEncryptionStatus>.Empty;
        brokerHost = string.Empty;
    }

    /// <summary>
    /// Resolved anew on each use rather than cached.
    /// </summary>
    private VaultKeyActions Actions => context.Get<VaultKeyActions>();

    private BrokerAccount Broker => context.Get<BrokerAccount>();

    /// <summary>The first sixteen characters of the key fingerprint, in two groups of eight.</summary>
    private string ShortFingerprint
    {
        get
        {
            string fingerprint = record.Fingerprint;
            // Shorter or missing fingerprints yield an empty string, so the note then reads "Key
            // fingerprint ."; for "0123456789abcdefgh" the result is "01234567 89abcdef".
            if (fingerprint == null || fingerprint.Length < 16)
            {
                return string.Empty;
            }

            return fingerprint[..8] + " " + fingerprint[8..16];
        }
    }

    /// <summary>
    /// The two sources whose changes trigger a new ReadAsync; they match the two parts of the Shown
    /// snapshot.
    /// </summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
        [new(context.Get<VaultSecurityManager>().SubscribeChangesAsync), new(context.Get<PluginEncryptionCoordinator>().SubscribeChangesAsync)];

    protected override Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        PluginEncryptionCoordinator coordinator = context.Get<PluginEncryptionCoordinator>();
        // Both values are read synchronously and wrapped in a completed task.
        return Task.FromResult(new Shown(
            context.Get<VaultSecurityManager>().Record,
            new ShownList<PluginEncryptionStatus>(coordinator.Subscribers())));
    }

    protected override void Render(Shown previous, Shown current)
    {
        // The previous snapshot is ignored; the panel is always redrawn in full.
        record = current.Record;
        subscribers = current.Subscribers;
        Draw();
    }

    private void Draw()
    {
        // Each call builds a fresh tree and replaces Content, so field changes appear only after
        // the next Draw.
        TextBlock heading = Forms.Heading("Encryption", 3);
        heading.Name = CoreLayout.Anchor("Encryption");
        StackPanel content = Forms.Stack(9, heading);
        content.Classes.Add("settings-form");
        content.Classes.Add("encryption");

        // A pending request is checked before any storage state, so it wins even when the state
        // would otherwise pick another view.
        if (record.Request == VaultRequest.Encrypt)
        {
            content.Children.Add(Forms.Text("Encryption starts when Taldenix restarts.", "note"));
            // Restart stays enabled even while an action is running, unlike the cancel button.
            content.Children.Add(Forms.Row(
                Forms.Button("Restart now", "primary", RestartNowAsync, ButtonSize.Small, true),
                Forms.Button("Don't encrypt", "secondary", () => RunAsync(() => Actions.CancelRequestAsync()), ButtonSize.Small, !working)));
        }
        else if (record.Request == VaultRequest.Disable)
        {
            content.Children.Add(Forms.Text("Decryption starts when Taldenix restarts.", "note"));
            content.Children.Add(Forms.Row(
                Forms.Button("Restart now", "primary", RestartNowAsync, ButtonSize.Small, true),
                Forms.Button("Keep encryption on", "secondary", () => RunAsync(() => Actions.CancelRequestAsync()), ButtonSize.Small, !working)));
        }
        else if (record.State == VaultStorageState.DecryptingPlugins)
        {
            content.Children.Add(Forms.Text(
                "Your conversations are decrypted. Taldenix still decrypts plugin data, so each start asks for your key until it finishes.",
                "note"));
            content.Children.Add(new PluginEncryptionList(context, true));
        }
        else if (record.State == VaultStorageState.Off)
        {
            content.Children.Add(Forms.Text("Off. Your conversations and plugin data are not encrypted.", "note"));
            content.Children.Add(Forms.Row(Forms.Button("Encrypt…", "primary", AskEncryptAsync, ButtonSize.Small, !working)));
        }
        else
        {
            content.Children.Add(Forms.Text("On. Key fingerprint " + ShortFingerprint + ".", "note"));

            // With 5 subscribers of which 3 are Encrypted, the row reads "3 encrypted · 2 not
            // encrypted yet".
            if (subscribers.Count > 0)
            {
                int encrypted = subscribers.Count(row => row.State == PluginEncryptionState.Encrypted);
                content.Children.Add(Forms.Row(
                    Forms.Text(encrypted + " encrypted · " + (subscribers.Count - encrypted) + " not encrypted yet", "note"),
                    Forms.Button("Show", "secondary", () => ShowPlugins(), ButtonSize.Small, true)));
            }

            Button backUp = BackUpButton();
            Button turnOff = Forms.Button("Turn off encryption…", "secondary", AskOffAsync, ButtonSize.Small, !working);
            turnOff.Name = CoreLayout.Anchor("Turn off encryption");
            content.Children.Add(Forms.Row(backUp, turnOff));

            // Providers are drawn only in the On view; in other views they stay set but hidden.
            if (storeProviders != null)
            {
                content.Children.Add(Forms.Text("Sign in to " + brokerHost + " with the account that keeps the key.", "note"));
                List<Control> choices = storeProviders
                    .Select(provider => Forms.Button(provider.DisplayName, "primary", () => StoreAsync(provider), ButtonSize.Small, !working))
                    .ToList<Control>();
                // Cancel bypasses RunAsync, so it keeps any notice or error and redraws directly.
                choices.Add(Forms.Button("Cancel", "ghost", () =>
                {
                    CancelStore();
                    Draw();
                    return Task.CompletedTask;
                }, ButtonSize.Small, true));
                content.Children.Add(Forms.Row(choices.ToArray()));
            }
        }

        // Notice and error lines are added after whichever view was chosen.
        if (notice != null)
        {
            content.Children.Add(Forms.Text(notice, "note"));
        }

        if (error != null)
        {
            content.Children.Add(Forms.Text(error, "error"));
        }

        Content = content;
    }

    private Button BackUpButton()
    {
        // Unlike the other buttons, this one opens a menu; each entry runs its action when
        // clicked.
        var button = new Button { Content = "Back up key…", IsEnabled = !working };
        button.Name = CoreLayout.Anchor("Back up key");
        button.Classes.Add("secondary");
        button.Classes.Add("sm");
        var menu = new MenuFlyout();
        (string, Func<Task>)[] actions =
        {
            ("Export encryption key…", ExportAsync),
            ("Store key on this broker…", () => ChooseStoreAsync(null)),
            ("Store a key file on this broker…", ChooseKeyFileAsync),
        };
        foreach ((string label, Func<Task> action) in actions)
        {
            var item = new MenuItem { Header = label };
            // Failures other than cancellation are reported to the surrounding UI region; this
            // covers work that runs outside RunAsync, such as the file picker in
            // ChooseKeyFileAsync.
            item.Click += async (_, _) =>
            {
                try
                {
                    await action();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    UiRegion.Report(this, ex);
                }
            };
            menu.Items.Add(item);
        }

        button.Flyout = menu;
        return button;
    }

    private void ShowPlugins()
    {
        // Opens the full per-plugin list in a wide sheet on the modal layer.
        new Sheet(
            context.Get<ModalLayer>(),
            "Plugin encryption",
            new PluginEncryptionList(context, false),
            null,
            null,
            null,
            "sheet",
            "plugin-encryption",
            null,
            DialogSize.Wide).Show();
    }

    private Task RestartNowAsync()
    {
        // Only an Encrypt request gets the encrypt reason; every other case is labelled as turning
        // encryption off.
        context.Get<IApplicationRestart>().RestartOrderly(record.Request == VaultRequest.Encrypt ? "Encrypt private storage" : "Turn off encryption");
        return Task.CompletedTask;
    }

    private async Task AskEncryptAsync()
    {
        (int archives, long bytes) leftovers = (0, 0);
        // Holds plugin names for the dialog and hides the field of the same name inside this
        // method.
        IReadOnlyList<string> subscribers = [];
        // The data is gathered inside RunAsync so that failures set error; RunAsync clears error
        // first, so a non-null error afterwards means this run failed and the dialog is skipped.
        await RunAsync(async () =>
        {
            leftovers = await Actions.MeasureLeftoversAsync();
            Uri broker = await Broker.GetBrokerUrlAsync();
            brokerHost = broker.Host;
            subscribers = context.Get<PluginEncryptionCoordinator>().Subscribers().Select(status => status.Name).ToList();
        });
        if (error != null)
        {
            return;
        }

        var dialogContent = Forms.Stack(8,
            Forms.Text(
                "What gets encrypted: your conversations"
                + (subscribers.Count > 0 ? " and the data of these plugins: " + string.Join(", ", subscribers) : string.Empty)
                + ".",
                new string[] { }),
            Forms.Text(
                "What stays as it is: your settings, connections, the data of plugins that don't encrypt it, your project files and code, the app's logs (they never contain conversation text), and files you wrote yourself in ~/.agent-ds.",
                new string[] { }));
        // The wording follows the count: 1 gives "1 old copy", 3 gives "3 old copies".
        if (leftovers.archives > 0)
        {
            dialogContent.Children.Add(Forms.Text(
                $"What gets deleted: Taldenix found {leftovers.archives} old {(leftovers.archives == 1 ? "copy" : "copies")} of your conversation database " +
                $"({Taldenix.Agent.Common.UI.Controls.Sizes.Format(leftovers.bytes)}). They are not encrypted, so they will be permanently deleted.",
                new string[] { }));
        }

        dialogContent.Children.Add(Forms.Text(
            "Every time Taldenix starts, you sign in in your browser to unlock your data. Until you do, nothing loads.",
            new string[] { }));
        dialogContent.Children.Add(Forms.Text(
            "Your key: your broker, " + brokerHost + ", keeps your key under your account. You must also save your own copy before encryption starts. Store it in a password manager or on a drive you keep offline, not in a folder that syncs to the cloud. Anyone who has the file can read your data. If you lose both your broker's copy and yours, your data cannot be recovered.",
            new string[] { }));
        dialogContent.Children.Add(Forms.Text(
            "Taldenix restarts to encrypt your data. Keep it open until it finishes.",
            new string[] { }));

        (bool confirmed, _) = await ConfirmDialog.AskAsync(context.Get<ModalLayer>(), "Encrypt your Taldenix data", null, dialogContent, "Continue", false, null, null, "Cancel", DialogSize.Wide);
        if (confirmed)
        {
            // The request is sent only after the user confirms.
            await RunAsync(() => Actions.RequestEncryptionAsync());
        }
    }

    private async Task AskOffAsync()
    {
        // Names of removed plugins whose data stays encrypted; they are listed only when there is
        // at least one.
        IReadOnlyList<string> removed = context.Get<PluginEncryptionCoordinator>().RemovedWithEncryptedData;
        var dialogContent = Forms.Stack(8, Forms.Text(
            "Taldenix restarts and asks for your key: sign in to your broker, or choose your key file. It then decrypts your data. Keep it open until it finishes.",
            new string[] { }));
        if (removed.Count > 0)
        {
            // One name gives "that plugin", more give "those plugins".
            dialogContent.Children.Add(Forms.Text(
                $"Removed plugins: {string.Join(", ", removed)} kept encrypted data. It stays encrypted and becomes unreadable " +
                $"once encryption is off, unless you reinstall {(removed.Count == 1 ? "that plugin" : "those plugins")} first.",
                new string[] { }));
        }

        (bool confirmed, _) = await ConfirmDialog.AskAsync(context.Get<ModalLayer>(), "Turn off encryption", null, dialogContent, "Restart and decrypt", true);
        if (confirmed)
        {
            await RunAsync(() => Actions.RequestSecurityOffAsync());
        }
    }

    private Task ExportAsync() => RunAsync(async () =>
    {
        string file = await context.Get<IFilePicker>().PickSaveAsync("Export your Taldenix key", "taldenix.agentds-key");
        // A null path means the save dialog was dismissed, so nothing is exported and no notice
        // appears.
        if (file == null)
        {
            return;
        }

        await Actions.ExportKeyFileAsync(file);
        // Set only after the export call returns; RunAsync's closing Draw shows it.
        notice = "Key saved. Keep the file in a password manager or on a drive you keep offline. Anyone who has it can read your data.";
    });

    /// <summary>
    /// Null file means the broker gets the current key. The closing Draw in RunAsync shows the
    /// provider row; if a broker call throws, storeFile is already set while storeProviders keeps
    /// its earlier value.
    /// </summary>
    private Task ChooseStoreAsync(string file) => RunAsync(async () =>
    {
        storeFile = file;
        Uri broker = await Broker.GetBrokerUrlAsync();
        brokerHost = broker.Host;
        storeProviders = (await Broker.GetIdentityProvidersAsync(broker)).Providers;
    });

    private async Task ChooseKeyFileAsync()
    {
        IReadOnlyList<string> files = await context.Get<IFilePicker>().PickFilesAsync("Choose the key file to store");
        // Only a single chosen file goes on to the store step; zero or several files do nothing.
        if (files.Count == 1)
        {
            await ChooseStoreAsync(files[0]);
        }
    }

    /// <summary>
    /// Closes the provider row and forgets any chosen file.
    /// </summary>
    private void CancelStore()
    {
        storeProviders = null;
        storeFile = null;
    }

    private async Task StoreAsync(IdentityProviderInfo provider)
    {
        (bool confirmed, _) = await ConfirmDialog.AskAsync(context.Get<ModalLayer>(),
            "Store your key on " + brokerHost + "?",
            "You sign in to " + brokerHost + " with " + provider.DisplayName + " in your browser, and Taldenix sends " +
            (storeFile == null ? "your key" : "the key in the file you chose") + " to it. The broker keeps it under that account. " +
            "A broker that keeps a different key for the account refuses it.",
            null,
            "Continue");
        // Declining leaves the provider row open so another provider can be chosen.
        if (!confirmed)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Sends the chosen file's key when storeFile is set, otherwise the current key.
            StoreKeyResult result = await Actions.StoreKeyAsync(provider.Id, storeFile);
            notice = result switch
            {
                StoreKeyResult.Stored => brokerHost + " now keeps your key.",
                StoreKeyResult.Unchanged => brokerHost + " already keeps this key.",
                _ => null,
            };
            // Conflict maps to a null notice above and sets error instead; CancelStore still runs, so
            // the provider choices close after any result.
            if (result == StoreKeyResult.Conflict)
            {
                error = brokerHost + " keeps a different key for that account. Nothing changed.";
            }

            CancelStore();
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        // The first Draw shows disabled buttons and cleared messages before the action is awaited.
        working = true;
        error = null;
        notice = null;
        Draw();
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error(ex, "Encryption action failed");
            // For broker failures the message combines the broker's error value and its message
            // text; other failures show only their message.
            error = ex is BrokerException broker ? "The broker refused (" + broker.Error + "). " + broker.Message : ex.Message;
        }
        finally
        {
            // Runs even when cancellation propagates, so the busy flag is always reset.
            working = false;
        }

        Draw();
    }

    /// <summary>
    /// Snapshot passed from ReadAsync to Render.
    /// </summary>
    public sealed record Shown(SecurityRecord Record, ShownList<PluginEncryptionStatus> Subscribers);
}
