using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Where the plugin reaches everything it was given: the remote link, the page's control, and the host services.
/// </summary>
internal sealed record RemoteServices(RemoteLink Link, RemoteControl Control, IExternalBrowser Browser,
	RemoteSignInClient SignIns, IPdfEngine Pdf, INotifier Notifications, ITaldenixAccount Account)
{
	/// <summary>Shows a toast titled with the destination's name.</summary>
	public void Toast(string text) =>
		_ = Notifications.NotifyAsync(new ToastNotification(Control.Destination?.Name ?? "Remote", text, ToastLevel.Info, null),
			CancellationToken.None);
}
