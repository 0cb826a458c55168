using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>A native message dialog this platform does not have: every request goes unanswered.</summary>
internal sealed class UnsupportedNativeShellDialog : INativeShellDialog
{
	public Task<string?> ShowAsync(NativeShellDialogRequest request, CancellationToken cancellationToken)
	{
		// A null request is still rejected so callers get the same argument checks on every
		// platform.
		ArgumentNullException.ThrowIfNull(request);
		// Null is the documented "no answer", so callers proceed as if no button was chosen.
		return Task.FromResult<string?>(null);
	}
}
