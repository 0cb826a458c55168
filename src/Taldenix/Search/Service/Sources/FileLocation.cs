namespace Taldenix.Search.Service.Sources;

using System;

/// <summary>Where a file record lives.</summary>
/// <param name="SourceId">The containing source, or null.</param>
/// <param name="Path">The file's path.</param>
/// <param name="RelativePath">The source-relative name.</param>
/// <param name="RepositoryId">The repository registry row for a git occurrence.</param>
/// <param name="GitObjectId">The git object id.</param>
/// <param name="GitMode">The git file mode.</param>
/// <param name="WorktreeId">The linked worktree, if any.</param>
internal sealed record FileLocation(
	Guid? SourceId,
	string Path,
	string RelativePath,
	Guid? RepositoryId = null,
	string GitObjectId = null,
	string GitMode = null,
	Guid? WorktreeId = null);
