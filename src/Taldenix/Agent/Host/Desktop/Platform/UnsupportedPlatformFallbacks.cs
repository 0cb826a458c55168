namespace Taldenix.Agent.Host.Desktop.Platform;

using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Diagnostics;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;

// The fallbacks UnsupportedPlatformServices registers where the system has no backend of its own;
// like the others there, each refuses loudly instead of doing nothing.

sealed class UnsupportedFileMetadata : IFileMetadata {
    public bool CanReplaceLoadedFiles => false;

    public FileKind Read(string path) => throw new PlatformNotSupportedException(
        "Reading file metadata is not implemented on this operating system.");
}

sealed class UnsupportedFileTrash : IFileTrash {
    public Task MoveToTrashAsync(string path, CancellationToken cancellationToken) => Task.FromException(
        new PlatformNotSupportedException("Moving files to the trash is not implemented on this operating system."));
}

/// <summary>The PATH this process inherited, where no login shell is asked.</summary>
sealed class InheritedPathDiscovery : ILoginShellPathDiscovery {
    public Task<ProcessPathResult> DiscoverAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new ProcessPathResult(
            Environment.GetEnvironmentVariable("PATH") ?? string.Empty, ProcessPathSource.InheritedFallback));
    }
}

sealed class NoForegroundKeeper : IForegroundKeeper {
    public bool IsSupported => false;

    public void Start() { }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

sealed class NoNativeHangSampler : INativeHangSampler {
    public bool IsAvailable => false;

    public void Capture(int processId, string outputPath) => throw new PlatformNotSupportedException(
        "Native hang samples are not implemented on this operating system.");
}

/// <summary>Runs no command: its capabilities say why, and a start is refused with the same reason.</summary>
sealed class UnavailableCommandSandboxProvider(string reason) : ICommandSandboxProvider {
    public IProcessCatalog Processes { get; } = new ProcessCatalog();

    public SandboxCapabilities Capabilities { get; } =
        new("unavailable", false, ImmutableHashSet<CommandSandboxLevel>.Empty, false, reason);

    public ProcessCapabilities ProcessCapabilities => new(
        ImmutableHashSet<ProcessIoMode>.Empty, false, false, false, Capabilities, reason);

    public bool BuildStepsRunAtFullAccess => false;

    public Task<IManagedProcessSession> StartAsync(SandboxProcessRequest request, ResourceOwner owner,
        TimeSpan shutdownGracePeriod, CancellationToken cancellationToken = default) =>
        Task.FromException<IManagedProcessSession>(new PlatformNotSupportedException(reason));
}
