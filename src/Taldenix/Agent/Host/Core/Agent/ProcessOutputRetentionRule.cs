/*
 * Checks a process output retention setting against its I/O mode, and throws for undefined
 * retention values or for live-only retention on an interactive terminal.
 */
namespace Taldenix.Agent.Host.Core.Agent;

using Taldenix.Agent.Sdk;

internal static class ProcessOutputRetentionRule {
	/// <summary>
	/// Either exception names parameterName as the offending argument, so callers pass their own
	/// parameter name.
	/// </summary>
	internal static void Require(ProcessIoMode ioMode, ProcessOutputRetention retention, string parameterName) {
		if (!Enum.IsDefined(retention)) {
			throw new ArgumentOutOfRangeException(parameterName, "Unknown process output retention.");
		}
		if (retention == ProcessOutputRetention.LiveOnly && ioMode == ProcessIoMode.InteractiveTerminal) {
			throw new ArgumentException("Live-only output requires redirected input and output.", parameterName);
		}
	}
}
