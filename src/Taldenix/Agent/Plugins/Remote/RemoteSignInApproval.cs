/*
 * A collapsible form that sends a typed sign-in code to the bound account's
 * ApproveDeviceSignInAsync and shows the outcome in a status line beneath it. The Approve button
 * is enabled only while an account is bound, no approval is running and the code has
 * non-whitespace text; each change to any of those calls Enable to recompute it. Bind may be
 * called at any time, and binding null disables the form.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Approves another device's sign-in: the code a headless Harness showed, entered on the device that already holds the account.</summary>
internal sealed class RemoteSignInApproval : UserControl
{
    private readonly TextBox code;
    private readonly TextBlock result;
    private readonly Button approve;
    private ITaldenixAccount? account;
    /// <summary>
    /// True for the whole request, so further clicks cannot start a second approval meanwhile.
    /// </summary>
    private bool approving;

    public RemoteSignInApproval()
    {
        code = new TextBox { PlaceholderText = "Code, such as BCDF-GHJK" };
        code.Classes.Add("panel-search");
        Avalonia.Automation.AutomationProperties.SetName(code, "Sign-in code");
        result = PanelParts.Status(string.Empty);
        result.IsVisible = false;
        approve = PanelParts.TextButton("Approve", "secondary", ApproveAsync);
        code.TextChanged += (_, _) => Enable();
        Enable();

        Content = PanelParts.CollapsibleSection(
            "Sign in a Harness with its code",
            Forms.Stack(0, PanelParts.FlatRow(code, approve), result),
            false, false, out _);
    }

    /// <summary>The device this machine signed in with, if there is one. Without it the form cannot work.</summary>
    public void Bind(ITaldenixAccount? signedIn)
    {
        account = signedIn;
        Enable();
    }

    private async Task ApproveAsync()
    {
        // Read once, so the null check and the call use the same account even if Bind runs during
        // the await.
        ITaldenixAccount? signedIn = account;
        if (signedIn is null || string.IsNullOrWhiteSpace(code.Text)) return;
        approving = true;
        Enable();
        try
        {
            string name = await signedIn.ApproveDeviceSignInAsync(code.Text.Trim(), CancellationToken.None).ConfigureAwait(true);
            Say($"Approved. {name} is signing in.", false);
            // Cleared only on success, so a rejected code stays in the box to be corrected.
            code.Text = string.Empty;
        }
        catch (KeyNotFoundException)
        {
            Say("No Harness is waiting with that code. Check it, or run login again for a new one.", true);
        }
        catch (Exception exn) when (exn is OAuthSignInRequiredException or HttpRequestException or InvalidOperationException)
        {
            Say($"The code was not approved: {exn.Message}", true);
        }
        finally
        {
            // Runs on every exit, including exceptions not caught above, so the button never stays
            // disabled.
            approving = false;
            Enable();
        }
    }

    private void Say(string text, bool error)
    {
        result.Text = text;
        // Set adds or removes the class, so a success after a failure loses the error styling.
        result.Classes.Set("error", error);
        result.IsVisible = true;
    }

    private void Enable() => approve.IsEnabled = account is not null && !approving && !string.IsNullOrWhiteSpace(code.Text);
}
