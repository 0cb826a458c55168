using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Common.UI.Code;

namespace Taldenix.Git.Contracts;

/// <summary>
/// Read-only file loading and comparison at the Host-selected repository owner. Every
/// call carries the host-scope target of the owner.
/// </summary>
public interface IRemoteGitFileReads
{
    /// <summary>Load text content for a version of a repo-relative path at the owner.</summary>
    Task<string> ReadTextAsync(HostScopeTarget owner, string path, FileVersion version, CancellationToken cancellationToken);

    /// <summary>Load raw PDF bytes for a version of a repo-relative path at the owner.</summary>
    Task<byte[]> ReadPdfAsync(HostScopeTarget owner, string path, FileVersion version, CancellationToken cancellationToken);

    /// <summary>Compare two versions of a repo-relative path at the owner, returning structured hunks and metadata.</summary>
    Task<RemoteFileComparison> CompareAsync(HostScopeTarget owner, string path, FileVersion content, FileVersion baseline, CancellationToken cancellationToken);
}
