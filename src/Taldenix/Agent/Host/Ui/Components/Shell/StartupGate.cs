/*
 * Holds the main shell back behind a startup screen until the application reports it is ready, and
 * shows the vault encryption choice when startup stops to ask for it. StartupGate watches the
 * application lifetime and the vault startup, snapshots both into a Shown record in ReadAsync, and
 * Render applies that snapshot. Render builds the shell once startup is prepared and keeps it
 * invisible and click-through until ready, then drops it on closing. Status shows one control at a
 * time: a failure, the vault panel, a closing line or a progress bar. VaultStartupPanel rebuilds
 * its controls for each vault stage and keeps the typed broker address across calls to Show.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Security;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>
/// Holds the <c>Shell</c> back until startup finishes preparing, then reveals it under a
/// plain startup surface that reports its progress.
/// </summary>
public sealed class StartupGate : Watching<StartupGate.Shown>
{
    private readonly ShellContext shell;
    private readonly Func<Control> createShell;
    /// <summary>
    /// Holds the startup screen and, once built, the shell at index 0, so the screen is drawn on
    /// top of it.
    /// </summary>
    private readonly Grid layers = new();
    private readonly Border screen = new();
    private readonly StackPanel card = new() { Spacing = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    private readonly ContentControl status = new();
    /// <summary>
    /// These lines are built once and reused; Status only changes their text.
    /// </summary>
    private readonly TextBlock failureLine = Line(string.Empty, "alert");
    private readonly TextBlock closingLine = Line("Closing Taldenix…", "status");
    private readonly TextBlock stepLine = Line(string.Empty, "status");
    private readonly ProgressBar stepBar = new() { Minimum = 0, Maximum = 100 };
    private readonly StackPanel progress = new() { Spacing = 8 };
    /// <summary>
    /// Null until startup is prepared, and set back to null when closing removes the shell.
    /// </summary>
    private Control? content;
    /// <summary>
    /// Replaced at the start of every Render, before Status reads it.
    /// </summary>
    private ApplicationState state = new(false, false, false, null);
    private VaultStartupView? vault;
    /// <summary>
    /// Created on the first vault stage and then kept, so text typed into its broker box survives
    /// later renders.
    /// </summary>
    private VaultStartupPanel? vaultPanel;

    /// <summary>
    /// Builds only the screen tree here; createShell is not called until a render finds startup
    /// prepared.
    /// </summary>
    public StartupGate(ShellContext shell, Func<Control> createShell)
    {
        this.shell = shell;
        this.createShell = createShell;

        screen.Classes.Add("application-startup-screen");
        card.Classes.Add("application-startup-card");
        var mark = new Icon { Source = AppIcons.Brand, Width = 40, Height = 40 };
        mark.Classes.Add("application-startup-mark");
        card.Children.Add(mark);
        card.Children.Add(new TextBlock { Text = "Taldenix", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Classes = { "h1" } });
        card.Children.Add(status);

        AutomationProperties.SetName(stepBar, "Startup progress");
        progress.Children.Add(stepLine);
        progress.Children.Add(stepBar);

        var version = new TextBlock
        {
            Text = "v" + ApplicationVersion.Describe(typeof(StartupGate).Assembly),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
            Classes = { "application-startup-version" },
        };
        var layout = new Grid();
        layout.Children.Add(card);
        layout.Children.Add(version);
        screen.Child = layout;
        layers.Children.Add(screen);

        // The whole window is this gate, so the screen's labels and messages stay
        // selectable like the labels and rows of every other screen.
        Content = new TextSelectionScope { Child = layers };
    }

    /// <summary>The application's startup state and the vault's startup step decide what the gate shows.</summary>
    protected override IEnumerable<UiChangeSubscription> Owners =>
    [
        new UiChangeSubscription(shell.Get<ApplicationLifetime>().SubscribeChangesAsync),
        new UiChangeSubscription(shell.Get<VaultStartup>().SubscribeChangesAsync),
    ];

    /// <summary>
    /// Reads the vault view synchronously after the awaited lifetime state, so both values come
    /// from the same read.
    /// </summary>
    protected override async Task<Shown?> ReadAsync(CancellationToken cancellationToken)
        => new(
            await shell.Get<ApplicationLifetime>().GetStateAsync(cancellationToken).ConfigureAwait(true),
            shell.Get<VaultStartup>().View);

    /// <summary>
    /// For example, a state that is prepared but not ready builds the shell behind a visible screen
    /// at opacity 0; a later ready state hides the screen and sets the shell's opacity to 1.
    /// </summary>
    protected override void Render(Shown? previous, Shown current)
    {
        state = current.State;
        vault = current.Vault;
        screen.IsVisible = !state.IsReady;
        // The status is only rebuilt while the screen is showing.
        if (!state.IsReady) status.Content = Status();
        // The null check means createShell runs at most once, and inserting at index 0 keeps the
        // shell below the screen.
        if (state.IsPrepared && !state.IsClosing && content is null)
        {
            content = createShell();
            layers.Children.Insert(0, content);
        }
        // On closing, the shell is removed and let go, and the method returns early. The opacity
        // step below then never touches a detached control, and the shell is not rebuilt because
        // closing never ends; held, the detached shell would keep every plugin surface it mounted.
        if (state.IsClosing && content is not null)
        {
            // Focus moves to the closing screen first: the window and AvaloniaEdit's commands keep the
            // element focused last (a composer that closing disabled stays remembered), and with it the shell.
            screen.Focusable = true;
            screen.Focus();
            layers.Children.Remove(content);
            content = null;
            return;
        }
        // Until ready, the shell is laid out but invisible and ignores pointer input, so nothing
        // can be clicked through the screen.
        if (content is not null)
        {
            content.Opacity = state.IsReady ? 1 : 0;
            content.IsHitTestVisible = state.IsReady;
        }
    }

    /// <summary>
    /// Picks a control in this order: a failure first, then a vault stage unless closing, then the
    /// closing line, then step progress.
    /// </summary>
    private Control Status()
    {
        if (state.Failure is { } failure)
        {
            failureLine.Text = failure;
            return failureLine;
        }

        // A null view or the None stage skips the vault panel.
        if (vault is { Stage: not VaultStartupStage.None } asked && !state.IsClosing)
        {
            vaultPanel ??= new VaultStartupPanel(shell.Get<VaultStartup>());
            vaultPanel.Show(asked);
            return vaultPanel;
        }

        if (state.IsClosing) return closingLine;

        // For example, a step progress of 0.427 becomes 42.7 and rounds to 43; with no step, the
        // default label shows over an empty bar.
        stepLine.Text = state.Step?.Label ?? "Starting Taldenix…";
        stepBar.Value = Math.Round((state.Step?.Progress ?? 0) * 100);
        return progress;
    }

    /// <summary>
    /// Centers the text so every line sits under the centered title.
    /// </summary>
    private static TextBlock Line(string text, string kind)
    {
        var line = Forms.Text(text, kind);
        line.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        return line;
    }

    public sealed record Shown(ApplicationState State, VaultStartupView Vault);
}

/// <summary>
/// Shows the encryption choice the startup can stop to ask for, and carries out the
/// answer. Held by <see cref="StartupGate"/> while it waits.
/// </summary>
internal sealed class VaultStartupPanel : UserControl
{
    private readonly VaultStartup vault;
    private readonly StackPanel panel = new() { Spacing = 10 };
    private readonly StackPanel signin = new() { Spacing = 8 };
    private readonly StackPanel broker = new() { Spacing = 4 };
    private readonly TextBox url = new();
    private readonly Avalonia.Controls.Button use;
    private VaultStartupView? shown;
    /// <summary>
    /// Null until the first Show seeds it, then follows the text box, so later views never
    /// overwrite what was typed.
    /// </summary>
    private string? brokerText;
    /// <summary>
    /// Remembers the direction from the stage before Converting, for progress reports that do not
    /// say which way the data is going.
    /// </summary>
    private bool wasEncrypting;

    internal VaultStartupPanel(VaultStartup vault)
    {
        this.vault = vault;
        panel.Classes.Add("vault-startup");
        signin.Classes.Add("vault-startup-signin");
        broker.Classes.Add("vault-startup-broker");
        // Sends the typed text as it stands, untrimmed, or an empty string when nothing has been
        // seeded or typed.
        use = Forms.Button("Use this broker", "secondary", () => vault.SetBrokerAsync(brokerText ?? string.Empty));
        // Each edit updates the stored text and whether the Use button shows.
        url.TextChanged += (_, _) =>
        {
            brokerText = url.Text;
            ShowUse();
        };
        broker.Children.Add(new TextBlock { Text = "Broker" });
        broker.Children.Add(url);
        broker.Children.Add(use);
        Content = panel;
    }

    /// <summary>
    /// Builds a fresh list of controls for the current stage and gives it, with the panel's
    /// children, to KeyedChildren.Apply.
    /// </summary>
    internal void Show(VaultStartupView view)
    {
        shown = view;
        // Seeds the box from the view only once.
        if (brokerText is null)
        {
            brokerText = view.BrokerUrl;
            url.Text = view.BrokerUrl;
        }

        // Encrypt and SaveKey mark encrypting, Unlock and Decrypt mark decrypting, and any other
        // stage leaves the remembered direction as it is.
        if (view.Stage is VaultStartupStage.Encrypt or VaultStartupStage.SaveKey) wasEncrypting = true;
        if (view.Stage is VaultStartupStage.Unlock or VaultStartupStage.Decrypt) wasEncrypting = false;

        var children = new List<Control>();
        switch (view.Stage)
        {
            case VaultStartupStage.Unlock:
                children.Add(Forms.Heading("Unlock your data", 2));
                children.Add(Forms.Text("Your Taldenix data is encrypted. Sign in to your broker to unlock it."));
                children.Add(Providers(view, provider => vault.UnlockAsync(provider)));
                // ChooseTurnOff is synchronous, so its handler returns an already completed task.
                if (view.CanTurnOff)
                {
                    children.Add(Forms.Button("Turn off encryption…", "link", () =>
                    {
                        vault.ChooseTurnOff();
                        return Task.CompletedTask;
                    }, enabled: !view.Busy));
                }
                break;
            case VaultStartupStage.Encrypt:
                children.Add(Forms.Heading("Encrypt your Taldenix data", 2));
                children.Add(Forms.Text("Sign in to your broker. It creates your key, or returns the key your account already has."));
                children.Add(Providers(view, provider => vault.CreateKeyAsync(provider)));
                children.Add(Forms.Button("Don't encrypt", "secondary", () => vault.CancelAsync(), enabled: !view.Busy));
                break;
            case VaultStartupStage.SaveKey:
                children.Add(Forms.Heading("Save your key", 2));
                children.Add(Forms.Text("Store it in a password manager or on a drive you keep offline, not in a folder that syncs to the cloud. Anyone who has the file can read your data. Encryption starts after the key is saved."));
                children.Add(Forms.Row(
                    Forms.Button("Save key file…", "primary", () => vault.SaveKeyAndEncryptAsync(), enabled: !view.Busy),
                    Forms.Button("Cancel", "secondary", () => vault.CancelAsync(), enabled: !view.Busy)));
                break;
            case VaultStartupStage.Decrypt:
                children.Add(Forms.Heading("Turn off encryption", 2));
                children.Add(Forms.Text("Sign in to your broker, or choose your key file. Taldenix then decrypts your data."));
                children.Add(Providers(view, provider => vault.DecryptWithBrokerAsync(provider)));
                children.Add(Forms.Row(
                    Forms.Button("Use a key file…", "secondary", () => vault.DecryptWithKeyFileAsync(), enabled: !view.Busy),
                    Forms.Button("Keep encryption on", "secondary", () => vault.CancelAsync(), enabled: !view.Busy)));
                break;
            case VaultStartupStage.Converting:
                // The direction reported by the progress wins; without a progress report, the
                // remembered stage decides.
                var encrypting = view.Progress?.Encrypting ?? wasEncrypting;
                children.Add(Forms.Heading(encrypting ? "Encrypting your data" : "Decrypting your data", 2));
                children.Add(Forms.Text(view.Progress is { } progressValue
                    ? $"{progressValue.Done} of {progressValue.Count} stores done. Keep Taldenix open until it finishes."
                    : "Keep Taldenix open until it finishes."));
                var bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Value = view.Progress is { Count: > 0 } measured ? Math.Round((double)measured.Done * 100 / measured.Count) : 0,
                };
                AutomationProperties.SetName(bar, encrypting ? "Encryption progress" : "Decryption progress");
                children.Add(bar);
                // Retry is offered only after an error, and only once the vault is no longer busy.
                if (view.Error is not null && !view.Busy)
                    children.Add(Forms.Button("Retry", "primary", () => vault.RetryAsync()));
                break;
        }

        // The error line comes after the stage's own controls, whatever the stage.
        if (view.Error is { } error)
        {
            var line = Forms.Text(error);
            line.Classes.Add("vault-startup-error");
            children.Add(line);
        }
        else if (view.Busy && view.Stage is VaultStartupStage.Unlock or VaultStartupStage.Encrypt or VaultStartupStage.Decrypt)
        {
            children.Add(Forms.Text("Finish signing in in your browser…"));
        }

        KeyedChildren.Apply(panel.Children, children);
    }

    /// <summary>
    /// Every sign-in stage reuses the one signin panel and broker row, so the broker box keeps its
    /// text when the stage changes.
    /// </summary>
    private StackPanel Providers(VaultStartupView view, Func<string, Task> signIn)
    {
        // The broker box and its button are disabled while the vault is busy.
        url.IsEnabled = !view.Busy;
        use.IsEnabled = !view.Busy;
        ShowUse();
        var rows = new List<Control> { broker };
        // An empty provider list without an error is taken to mean the options are still loading.
        if (view.Providers.Count == 0 && view.Error is null)
            rows.Add(Forms.Text("Loading sign-in options…"));
        foreach (var provider in view.Providers)
        {
            var id = provider.Id;
            // Each button captures its own provider id for the sign-in callback.
            var button = Forms.Button("Continue with " + provider.DisplayName, "primary", () => signIn(id), enabled: !view.Busy);
            button.Classes.Add("vault-startup-provider");
            rows.Add(button);
        }
        KeyedChildren.Apply(signin.Children, rows);
        return signin;
    }

    /// <summary>
    /// Only the typed side is trimmed: "Broker/ " becomes "Broker", which matches a current
    /// "broker" regardless of case and so hides the button; null on both sides also hides it.
    /// </summary>
    private void ShowUse()
    {
        // The button is hidden while the typed broker is the one startup already uses.
        use.IsVisible = !string.Equals(brokerText?.Trim().TrimEnd('/'), shown?.BrokerUrl, StringComparison.OrdinalIgnoreCase);
    }
}
