using System.Diagnostics;

namespace Taldenix.Common.Git;

/// <summary>
/// Launches git as a shell-free child process with stdin, stdout, and stderr open.
/// </summary>
/// <remarks>
/// The working directory override, stdin redirection, and output capture are behavior
/// requirements, not rendering preferences. Discovery must leave the application's working
/// directory alone. Credential protocols write to stdin, while progress and errors are read on
/// the error pipe.
/// </remarks>
public sealed class SystemGitProcessLauncher : IGitProcessLauncher
{
    /// <inheritdoc />
    public Task<IGitProcess> StartAsync(GitProcessStart start, CancellationToken cancellationToken)
    {
        // A null request would otherwise surface later as a null dereference inside
        // ProcessStartInfo setup.
        ArgumentNullException.ThrowIfNull(start);
        cancellationToken.ThrowIfCancellationRequested();

        // Without a shell, "git" is found on the PATH directly, and arguments reach git exactly as
        // given.
        ProcessStartInfo info = new("git")
        {
            WorkingDirectory = start.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList escapes each entry independently. Splicing an Arguments string is what
        // would let shell expansion or quoting rules creep into an otherwise fixed command.
        foreach (string argument in start.Arguments)
        {
            info.ArgumentList.Add(argument);
        }

        // A null value removes the inherited variable instead of setting it to an empty string.
        foreach ((string name, string? value) in start.Environment)
        {
            if (value is null)
            {
                info.Environment.Remove(name);
            }
            else
            {
                info.Environment[name] = value;
            }
        }

        // Process.Start returns null only when no new process was created, which is treated here
        // as a failure to launch.
        Process process = Process.Start(info) ?? throw new IOException("Git did not start.");
        return Task.FromResult<IGitProcess>(new SystemGitProcess(process));
    }

    private sealed class SystemGitProcess : IGitProcess
    {
        private readonly Process _process;

        public SystemGitProcess(Process process)
        {
            _process = process;
            // Exposing the base streams hands callers raw bytes, so no text decoding is imposed on
            // credential or object data.
            StandardInput = _process.StandardInput.BaseStream;
            StandardOutput = _process.StandardOutput.BaseStream;
            StandardError = _process.StandardError.BaseStream;
        }

        public Stream StandardInput { get; }

        public Stream StandardOutput { get; }

        public Stream StandardError { get; }

        public async Task<GitExit> WaitForExitAsync(CancellationToken cancellationToken)
        {
            await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // A null second value means the exit carries only the code, with no further detail.
            return new GitExit(_process.ExitCode, null);
        }

        public Task RequestStopAsync(CancellationToken cancellationToken)
        {
            // There is no portable interrupt signal, so a stop request ends the process.
            return ForceStopAsync(cancellationToken);
        }

        public Task ForceStopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Kill ends only the git process itself, not any helpers it has spawned.
                _process.Kill();
            }
            catch (InvalidOperationException)
            {
                // A process that has already exited has nothing left to kill.
            }

            return Task.CompletedTask;
        }

        public async ValueTask DisposeAsync()
        {
            // Disposing without a prior exit still stops the child, so a dropped handle never
            // leaves git running.
            await ForceStopAsync(CancellationToken.None).ConfigureAwait(false);
            _process.Dispose();
        }
    }
}
