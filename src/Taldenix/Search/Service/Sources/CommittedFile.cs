using Taldenix.Search.Contracts;

namespace Taldenix.Search.Service.Sources;

/// <summary>
/// A single tracked file captured from a committed tree.
/// <para>
/// <paramref name="ObjectId"/> is used for change detection and carried verbatim into
/// <see cref="Taldenix.Search.Contracts.SearchResult.ObjectId"/>. <paramref name="Mode"/> is the underlying Git
/// octal tree-mode string (e.g. <c>100644</c>, <c>100755</c>, <c>120000</c> for a
/// symlink).
/// </para>
/// </summary>
/// <param name="RelativePath">Path relative to the repository root, forward slashes.</param>
/// <param name="ObjectId">Git object hash for this entry (40 hex) or a surrogate id for packaged sources.</param>
/// <param name="Mode">Tree-mode string from Git (<c>100644</c>, <c>100755</c>, <c>120000</c>) or a synthetic value for non-Git sources.</param>
/// <param name="Content">Decoded file content.</param>
internal sealed record CommittedFile(
    string RelativePath,
    string ObjectId,
    string Mode,
    CapturedFile Content);
