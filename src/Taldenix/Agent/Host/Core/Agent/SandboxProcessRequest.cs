namespace Taldenix.Agent.Host.Core.Agent;

using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Agent.Tools;

/// <summary>Describes one process which must run inside its requested real sandbox.</summary>
/// <param name="Executable">The existing executable to invoke.</param>
/// <param name="Arguments">The process arguments after <paramref name="Executable"/>.</param>
/// <param name="WorkingDirectory">The existing process working directory.</param>
/// <param name="Policy">The exact resolved authority under which the process must run.</param>
/// <param name="Environment">An optional complete replacement for inherited environment variables.</param>
/// <param name="IoMode">The hidden batch or interactive terminal process I/O mode.</param>
/// <param name="InitialSize">The initial <see cref="ProcessIoMode.InteractiveTerminal" /> size.</param>
/// <param name="Scope">Optional target-host identity and egress scope.</param>
/// <param name="TemporaryDirectory">An optional existing private scratch directory for mediation material.</param>
public sealed record SandboxProcessRequest(
	string Executable, IReadOnlyList<string> Arguments, string WorkingDirectory, ExecutionPolicy Policy,
	IReadOnlyDictionary<string, string>? Environment = null, ProcessIoMode IoMode = ProcessIoMode.RedirectedPipe,
	TerminalSize? InitialSize = null, HostScopeTarget? Scope = null, string? TemporaryDirectory = null) {
	/// <summary>Gets retention for <see cref="ProcessIoMode.RedirectedPipe"/> output.</summary>
	public ProcessOutputRetention OutputRetention { get; init; }
}
