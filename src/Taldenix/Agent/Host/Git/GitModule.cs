/*
 * Holds the host's shared Git services: repository locks, the mutation fence, the scope and
 * file-scope factories, and the detected Git capabilities. Create builds the module.
 * ReadCapabilitiesAsync must complete before Capabilities is read, otherwise that property throws.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Host.Git;

internal sealed class GitModule
{
    internal GitRepositoryLocks Locks { get; } = new();
    internal GitMutationFence Fence { get; } = new();
    private readonly ICommandSandboxProvider processes;
    private GitCapabilities? capabilities;

    private GitModule(
        ICommandSandboxProvider processes,
        Func<HostScopeTarget, CancellationToken, Task<IFileScope>> scopes,
        IFileScopeFactory files)
    {
        this.processes = processes;
        Scopes = scopes;
        Files = files;
    }

    internal Func<HostScopeTarget, CancellationToken, Task<IFileScope>> Scopes { get; }
    internal IFileScopeFactory Files { get; }
    /// <summary>
    /// This volatile read pairs with the Volatile.Write in ReadCapabilitiesAsync, so a reader on
    /// another thread sees the published value.
    /// </summary>
    internal GitCapabilities Capabilities => Volatile.Read(in capabilities)
        ?? throw new InvalidOperationException("Git has not read its capabilities yet.");

    internal static GitModule Create(
        ICommandSandboxProvider processes,
        Func<HostScopeTarget, CancellationToken, Task<IFileScope>> scopes,
        IFileScopeFactory files)
        => new(processes, scopes, files);

    internal async Task ReadCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Git is probed only when the provider supports both the read-only redirected IO mode and
        // the read-only sandbox level. Otherwise the capabilities record Git as unavailable with a
        // reason, and no process starts. The probe runs from AppContext.BaseDirectory.
        var value = processes.ProcessCapabilities.SupportedIoModes.Contains(ProcessIoMode.ReadOnlyRedirected)
            && processes.Capabilities.SupportedLevels.Contains(CommandSandboxLevel.ReadOnly)
                ? await GitVersion.ReadAsync(
                    new HostGitProcesses(ProbeStartAsync, scope: null!),
                    AppContext.BaseDirectory,
                    cancellationToken).ConfigureAwait(false)
                : new GitCapabilities(false,
                    "Git requires the host's read-only redirected process provider.");
        Volatile.Write(ref capabilities, value);
    }

    private async Task<IProcessSession> ProbeStartAsync(
        ProcessStartRequest request,
        CancellationToken cancellationToken)
        => await processes.StartAsync(new SandboxProcessRequest(
            request.Executable,
            request.Arguments,
            request.WorkingDirectory,
            ExecutionPolicyResolver.Resolve(PermissionMode.ReadOnly, [], null, null, null))
        {
            OutputRetention = ProcessOutputRetention.Diagnostic
        }, new ResourceOwner(null, null, null, null), TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
}
