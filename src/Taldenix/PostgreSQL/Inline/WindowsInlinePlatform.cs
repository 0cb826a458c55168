/*
 * Provides the Windows x64 version of the inline PostgreSQL platform: a support check, a scratch
 * directory taken from TEMP, and process start, identity, lookup and stop operations handed to
 * InlineProcesses. StartProcess reads ScratchDirectory first, so a missing or relative TEMP fails
 * before any launch. Postmaster shutdown passes SignalAsync to InlineProcesses as the way to send
 * a signal through the process's named pipe.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.LocalServices;

namespace Taldenix.PostgreSQL.Inline;

internal sealed class WindowsInlinePlatform : IInlinePlatform
{
    public IServicePlatform Services { get; } = new Taldenix.LocalServices.Platform.Windows.ServicePlatform();
    public ServiceFileSystem Files { get; } = new Taldenix.LocalServices.Platform.Windows.WindowsServiceFileSystem();

    public void EnsureSupported()
    {
        // The check uses the architecture of the running process, not the operating system.
        if (System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.X64)
            throw UnsupportedInlinePlatform.Unsupported();
    }

    public string ScratchDirectory
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("TEMP");
            // An empty, unset or relative TEMP all throw. For example, "C:\Temp\" passes and comes
            // back as "C:\Temp".
            if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
                throw new InvalidOperationException("The PostgreSQL service launch did not supply an absolute TEMP.");
            return Path.TrimEndingDirectorySeparator(path);
        }
    }

    public Process StartProcess(string executable, IReadOnlyList<string> arguments, string workingDirectory)
    {
        var scratch = ScratchDirectory;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Keys ignore case, so a differently cased name such as "Path" would overwrite the same
        // entry.
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["USERPROFILE"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ["SystemRoot"] = windows,
            ["ComSpec"] = Path.Combine(windows, "System32", "cmd.exe"),
            ["PATH"] = Path.Combine(windows, "System32"),
            ["TEMP"] = scratch,
            ["TMP"] = scratch,
        };
        return InlineProcesses.Start(executable, arguments, workingDirectory, environment);
    }

    public ProcessIdentity ReadIdentity(Process process) => InlineProcesses.Identity(process);
    public Process? OpenMatchingProcess(ProcessIdentity identity) => InlineProcesses.OpenMatching(identity);
    public Task StopPostmasterAsync(PostmasterIdentity identity, CancellationToken token) =>
        InlineProcesses.StopPostmasterAsync(identity, SignalAsync, token);
    public Task TerminateChildAsync(Process process, CancellationToken token) =>
        InlineProcesses.TerminateChildAsync(process, token);

    private static async Task SignalAsync(Process process, PostmasterSignal signal)
    {
        // The pipe name uses the invariant culture, so the digits of the process id are not
        // localized.
        using var pipe = new NamedPipeClientStream(".", "pgsignal_" +
            process.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), PipeDirection.InOut);
        try
        {
            // The timeout is in milliseconds. If the pipe does not connect in time, the
            // TimeoutException is rethrown below as an IOException.
            await pipe.ConnectAsync(1000).ConfigureAwait(false);
            pipe.WriteByte((byte)signal);
            await pipe.FlushAsync().ConfigureAwait(false);
            // The process must echo the same byte back. ReadByte returns -1 at end of stream, so a
            // pipe closed without a reply also fails this check.
            if (pipe.ReadByte() != (int)signal)
                throw new IOException($"PostgreSQL process {process.Id} did not acknowledge the shutdown signal.");
        }
        catch (TimeoutException failure)
        {
            throw new IOException($"PostgreSQL process {process.Id} did not answer its signal pipe.", failure);
        }
    }
}
