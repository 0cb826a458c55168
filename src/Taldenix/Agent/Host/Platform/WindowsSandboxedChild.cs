/*
 * Adapts a process spawned in the Mxc sandbox to IWindowsChild. Start, kill and wait failures
 * surface as MxcException and are rethrown as InvalidOperationException, the type
 * WindowsProcessSession catches when stopping fails. The exit wait begins in the constructor, so
 * Exited is ready as soon as the child exists.
 */
using System.Runtime.Versioning;
using Microsoft.Mxc.Sdk.V1;

namespace Taldenix.Agent.Host.Platform;

[SupportedOSPlatform("windows")]
internal sealed class WindowsSandboxedChild : IWindowsChild
{
    private readonly MxcProcess process;

    private WindowsSandboxedChild(MxcProcess process)
    {
        this.process = process;
        var pid = process.Id;
        // A process id of zero is reported as no id.
        Id = pid == 0 ? null : (int)pid;
        StandardInput = process.StandardInput;
        StandardOutput = process.StandardOutput;
        StandardError = process.StandardError;
        // Starts waiting immediately; a wait failure faults Exited instead of throwing here.
        Exited = WaitAsync();
    }

    public int? Id { get; }
    public Stream? StandardInput { get; }
    public Stream? StandardOutput { get; }
    public Stream? StandardError { get; }
    public Task<int> Exited { get; }

    internal static async Task<WindowsSandboxedChild> StartAsync(ContainerRequest request, CancellationToken cancellationToken)
    {
        try { return new WindowsSandboxedChild(await MxcContainer.SpawnAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false)); }
        catch (MxcException exception) { throw new InvalidOperationException($"The Windows sandbox could not start the command: {exception.Message}", exception); }
    }

    public void Kill()
    {
        try { process.Kill(); }
        catch (MxcException exception) { throw new InvalidOperationException($"The Windows sandbox could not stop the command: {exception.Message}", exception); }
    }

    private async Task<int> WaitAsync()
    {
        try
        {
            var result = await process.WaitAsync().ConfigureAwait(false);
            return result.ExitCode;
        }
        catch (MxcException exception) { throw new InvalidOperationException($"The Windows sandbox could not observe the command: {exception.Message}", exception); }
    }

    public void Dispose() => process.Dispose();
}
