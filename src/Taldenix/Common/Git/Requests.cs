using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Taldenix.Common.Git;

/// <summary>
/// Commits the repository's staged changes with a required message.
/// </summary>
/// <param name="Repository">The non-empty absolute path to a Git worktree or bare repository.</param>
/// <param name="Message">The non-empty commit message.</param>
public sealed record GitCommitStagedRequest(
	string Repository,
	string Message
);

/// <summary>
/// Identifies an edited file or an entry in the Git index.
/// </summary>
/// <param name="Repository">The non-empty absolute path to a Git worktree or bare repository.</param>
/// <param name="Path">The repository-relative path; an uppercase stage selector such as P:path or S:path may precede it.</param>
/// <param name="MaximumBytes">The index blob size, in bytes, that may be converted to text in memory.</param>
public sealed record GitIndexFileRequest(
	string Repository,
	string Path,
	long MaximumBytes
);

/// <summary>
/// Streamed bytes from an immutable Git index revision.
/// </summary>
/// <param name="Present">True when the entry exists in that index revision.</param>
/// <param name="Mode">The Git mode, normally 100644 or 100755, when present.</param>
/// <param name="Content">A readable stream that the caller must dispose; null when the entry is absent.</param>
public sealed record GitIndexFileContent(
	bool Present,
	string Mode,
	Stream Content
) : IAsyncDisposable
{
	/// <summary>
	/// Disposes the underlying blob stream.
	/// </summary>
	/// <returns>A task that completes when the stream has been disposed.</returns>
	public ValueTask DisposeAsync()
	{
		// Content is null when the entry is absent, so the null-conditional call yields no task
		// and the fallback returns an already completed ValueTask; the absent case then disposes
		// nothing and never throws. Only the stream is released, and Present and Mode are left as
		// they were, so the record may still be read after disposal but its Content must not be.
		// The caller owns this record and must dispose it exactly once, typically with await
		// using, because this method keeps no flag that would make a second call return without
		// touching the stream again.
		return Content?.DisposeAsync() ?? ValueTask.CompletedTask;
	}
}

/// <summary>
/// Identifies one repository-relative file for commit-history browsing.
/// </summary>
/// <param name="Repository">The non-empty absolute path to a Git worktree or bare repository.</param>
/// <param name="Revision">The non-empty commit, tag, ref, or HEAD revision whose ancestry is browsed.</param>
/// <param name="Path">The repository-relative file path, using forward slashes.</param>
/// <param name="Limit">The nonnegative number of file versions requested; zero probes whether history continues.</param>
/// <param name="Skip">The nonnegative number of file versions omitted from the start of the browse request.</param>
public sealed record GitFileHistoryRequest(
	string Repository,
	string Revision,
	string Path,
	int Limit,
	int Skip = 0
);

/// <summary>
/// A commit that changed the requested file, together with the file path selected from its first parent.
/// </summary>
/// <param name="Commit">The commit where the file's blob changed or where its path first ceased to resolve.</param>
/// <param name="Path">The repository-relative path at that commit; for renames it is the old path.</param>
public sealed record GitFileVersion(
	GitCommitSummary Commit,
	string Path
);

/// <summary>
/// One page of file-version history.
/// </summary>
/// <param name="ResolvedOid">The resolved commit used for this browse session.</param>
/// <param name="Versions">The requested page of newest-first file versions.</param>
/// <param name="HasMore">True when another file version exists after this page.</param>
public sealed record GitFileHistoryPage(
	string ResolvedOid,
	IReadOnlyList<GitFileVersion> Versions,
	bool HasMore
);

/// <summary>
/// Identifies one file or index entry in a repository.
/// </summary>
/// <param name="Repository">The non-empty absolute path to a Git worktree or bare repository.</param>
/// <param name="Path">The repository-relative path.</param>
public sealed record GitFileActionRequest(
	string Repository,
	string Path
);
