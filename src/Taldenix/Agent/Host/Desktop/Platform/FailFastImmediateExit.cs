using Taldenix.Agent.Host.Core;

namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>Forces the process to end when an orderly exit did not finish.</summary>
internal sealed class FailFastImmediateExit : IImmediateExit
{
	/// <summary>
	/// FailFast ends the process at once without running finalizers or cleanup; the code appears
	/// only in the message, not as the process exit status.
	/// </summary>
	public void Exit(int code) =>
		Environment.FailFast($"Forced exit backstop (exit code {code}): orderly exit did not finish.");
}
