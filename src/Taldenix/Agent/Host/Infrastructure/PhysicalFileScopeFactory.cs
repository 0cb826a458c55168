using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Creates the host's <see cref="PhysicalFileScope"/>s on the real file system. Every scope it
/// makes shares one <see cref="FileMutationCoordinator"/>, so two scopes writing the same path wait
/// for each other.
/// </summary>
public sealed class PhysicalFileScopeFactory(Serilog.ILogger logger, IFileMetadata metadata, IFileTrash trash) : IFileScopeFactory
{
    private readonly FileMutationCoordinator mutations = new();

    public IManagedFileScope Create(Func<FileScopeSnapshot> readCurrent, Func<CancellationToken, Task<ExecutionPolicy>> readPolicy,
        Func<CancellationToken, Task<string?>>? readDataStore = null)
    {
        ArgumentNullException.ThrowIfNull(readCurrent);
        ArgumentNullException.ThrowIfNull(readPolicy);
        return new PhysicalFileScope(readCurrent, readPolicy, logger, metadata, mutations, trash,
            readDataStore ?? (_ => Task.FromResult<string?>(null)));
    }
}
