using System.Text.Json;
using Taldenix.LocalServices;

namespace Taldenix.PostgreSQL.Inline;

/// <summary>One owned store holding a pointer file beside generation directories.</summary>
/// <remarks>
/// Layout:
/// <code>
/// {store}/clusters/{generation}/...   data directories, one per generation
/// {store}/upgrades/{candidate}/...    pg_upgrade staging
/// {store}/current.json                {storeId, generation, major} — the commit marker
/// {store}/operation.json              in-flight operation record
/// </code>
/// Both files are published through <see cref="ServiceDirectory.PublishPrivateFile"/>; nothing here writes a file directly.
/// </remarks>
internal sealed class ClusterStore : IDisposable
{
    private const string CurrentFile = "current.json";
    private const string OperationFile = "operation.json";

    private readonly ServiceDirectory directory;

    private ClusterStore(string path, ServiceDirectory directory)
    {
        Path = path;
        this.directory = directory;
    }

    internal string Path { get; }

    /// <summary>
    /// The stored path is made absolute so directories derived from it stay the same if the working
    /// directory changes.
    /// </summary>
    internal static ClusterStore Open(ServiceFileSystem files, string storePath) =>
        new(System.IO.Path.GetFullPath(storePath), files.OpenPrivateDirectory(storePath));

    /// <summary>
    /// Returns null when the store directory does not exist, rather than creating it as Open does.
    /// </summary>
    internal static ClusterStore? OpenExisting(ServiceFileSystem files, string storePath) =>
        files.OpenExistingPrivateDirectory(storePath) is { } directory
            ? new ClusterStore(System.IO.Path.GetFullPath(storePath), directory) : null;

    internal CurrentCluster? ReadCurrent() => Read<CurrentCluster>(CurrentFile);

    internal ClusterOperation? ReadOperation() => Read<ClusterOperation>(OperationFile);

    internal void PublishCurrent(CurrentCluster current) =>
        directory.PublishPrivateFile(CurrentFile, JsonSerializer.SerializeToUtf8Bytes(current, InlineJson.Options), maximumBytes: 4096);

    internal void PublishOperation(ClusterOperation operation) =>
        directory.PublishPrivateFile(OperationFile, JsonSerializer.SerializeToUtf8Bytes(operation, InlineJson.Options), maximumBytes: 4096);

    /// <summary>
    /// Deletes by full path, outside the private directory handle; File.Delete does not throw when
    /// the file is already absent.
    /// </summary>
    internal void RemoveOperation() => File.Delete(System.IO.Path.Combine(Path, OperationFile));

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each generation maps to exactly one
    /// directory name.
    /// </summary>
    internal string ClusterDirectory(Guid generation) => System.IO.Path.Combine(Path, "clusters", generation.ToString("N"));

    internal string StagingDirectory(Guid candidate) => System.IO.Path.Combine(Path, "upgrades", candidate.ToString("N"));

    /// <summary>True when any generation directory survives: proof the store was once initialised, even with a corrupt pointer file.</summary>
    internal bool HasClusterDirectories()
    {
        var root = System.IO.Path.Combine(Path, "clusters");
        return Directory.Exists(root) && Directory.EnumerateDirectories(root).Any();
    }

    private T? Read<T>(string name) where T : class
    {
        // A null result means the record is absent, which is reported as null and not as
        // corruption.
        var bytes = directory.ReadPrivateFile(name, maximumBytes: 4096);
        if (bytes is null) return null;
        // A literal JSON null deserialises to null and is treated as corrupt, like malformed JSON,
        // so null from this method always means the file is absent.
        try { return JsonSerializer.Deserialize<T>(bytes, InlineJson.Options) ?? throw new InvalidDataException($"The PostgreSQL store record {name} is empty."); }
        catch (JsonException exception) { throw new InvalidDataException($"The PostgreSQL store record {name} is corrupt.", exception); }
    }

    public void Dispose() => directory.Dispose();
}

/// <summary>The single commit marker: which generation is current, and the major its data directory was initialised at.</summary>
internal sealed record CurrentCluster(Guid StoreId, Guid Generation, int Major);
