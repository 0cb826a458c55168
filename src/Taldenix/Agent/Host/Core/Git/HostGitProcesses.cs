/*
 * Adapts the host's process-start delegate into the Git launcher interface, so every Git command
 * runs as "git" under the given scope in read-only redirected mode with the caller's environment.
 * StartAsync builds the request, starts the session and wraps it in Process. Process forwards
 * streams, waits, stop requests and disposal to that session.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Core.Git;

internal sealed class HostGitProcesses(
    Func<ProcessStartRequest, CancellationToken, Task<IProcessSession>> startProcess,
    HostScopeTarget scope)
    : IGitProcessLauncher
{
    public async Task<IGitProcess> StartAsync(GitProcessStart start, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(start);
        var request = new ProcessStartRequest("git", start.Arguments, start.WorkingDirectory,
            scope, ProcessIoMode.ReadOnlyRedirected, start.Environment)
        {
            OutputRetention = start.Kind == GitProcessKind.Read
                ? ProcessOutputRetention.Diagnostic
                : ProcessOutputRetention.Stream
        };
        IProcessSession session;
        try
        {
            session = await startProcess(request, cancellationToken).ConfigureAwait(false);
        }
        catch (ToolOperationDeniedException) when
            (start.Arguments.Contains("ls-remote", StringComparer.Ordinal))
        {
            throw new ToolOperationDeniedException(new OperationDecision(
                false, "denied",
                "Reading the remote's refs is outside this conversation's permissions."));
        }
        return new Process(session);
    }

    private sealed class Process(IProcessSession session) : IGitProcess
    {
        /// <summary>
        /// Each stream property throws when the session has no stream for it, so callers never
        /// receive a null stream.
        /// </summary>
        public Stream StandardInput => session.StandardInput
            ?? throw new InvalidOperationException("Git started without redirected input.");
        public Stream StandardOutput => session.StandardOutput
            ?? throw new InvalidOperationException("Git started without redirected output.");
        public Stream StandardError => session.StandardError
            ?? throw new InvalidOperationException("Git started without redirected errors.");
        public async Task<GitExit> WaitForExitAsync(CancellationToken cancellationToken)
        {
            // The session's result is narrowed to the exit code and diagnostic that GitExit
            // carries.
            var result = await session.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return new GitExit(result.ExitCode, result.Diagnostic);
        }
        public Task RequestStopAsync(CancellationToken cancellationToken)
            => session.RequestStopAsync(cancellationToken);
        public Task ForceStopAsync(CancellationToken cancellationToken)
            => session.ForceStopAsync(cancellationToken);
        public ValueTask DisposeAsync() => session.DisposeAsync();
    }
}
