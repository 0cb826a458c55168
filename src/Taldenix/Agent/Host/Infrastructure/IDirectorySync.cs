namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Forces completed directory entries to durable media on supported platforms.</summary>
public interface IDirectorySync
{
    /// <summary>
    /// Call after entries in the directory are complete, so their names persist.
    /// </summary>
    void Sync(string directory);
}
