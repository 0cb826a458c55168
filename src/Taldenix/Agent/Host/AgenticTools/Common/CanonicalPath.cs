using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// A requested path resolved onto the layout the file scope reports, without requiring the
/// final component to exist. The first existing ancestor is resolved through the scope; what
/// remains below it is appended and normalized. A null <see cref="Entry"/> reports that the
/// path does not exist.
/// </summary>
public sealed record CanonicalPath(string Path, FileEntry? Entry)
{
	/// <summary>Resolves a normalized path, or for a relative one a path below the working directory.</summary>
	public static async Task<CanonicalPath> ResolveAsync(IFileScope scope, string path, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(scope);
		ArgumentException.ThrowIfNullOrEmpty(path);
		// A NUL could cut the path short in native file APIs, so it is rejected before any lookup.
		if (path.Contains('\0', StringComparison.Ordinal))
		{
			throw new ArgumentException("The path holds a NUL character.", nameof(path));
		}

		string full;
		if (System.IO.Path.IsPathFullyQualified(path))
		{
			full = System.IO.Path.GetFullPath(path);
		}
		else
		{
			var workingDirectory = (await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false)).WorkingDirectory
				?? throw new ArgumentException("A relative path needs a working directory; name an absolute path.", nameof(path));
			full = System.IO.Path.GetFullPath(System.IO.Path.Combine(workingDirectory, path));
		}

		// Trimming lets "a/b/" and "a/b" resolve to the same entry.
		full = System.IO.Path.TrimEndingDirectorySeparator(full);
		var existing = full;
		string? below = null;
		while (true)
		{
			var entry = await scope.GetInfoAsync(existing, cancellationToken).ConfigureAwait(false);
			if (entry is not null)
			{
				// Only the existing ancestor takes the scope's spelling; the missing tail is kept
				// as typed. For /w/src/new.cs where only /w/src exists, the result is the scope's
				// /w/src joined with new.cs, with a null entry.
				return below is null
					? new CanonicalPath(entry.Path, entry)
					: new CanonicalPath(System.IO.Path.Join(entry.Path, below), null);
			}

			var parent = System.IO.Path.GetDirectoryName(existing);
			if (parent is null)
			{
				// Nothing up to the root exists, so the normalized input path is returned with a
				// null entry.
				return new CanonicalPath(full, null);
			}

			var name = System.IO.Path.GetFileName(existing);
			below = below is null ? name : System.IO.Path.Join(name, below);
			existing = parent;
		}
	}

	/// <summary>
	/// Resolves a requested path and gates the operation on its canonical result, translating
	/// denials and unreadable paths into the family diagnostics; both are returned with
	/// <paramref name="requested"/> so callers name the path the user asked about.
	/// </summary>
	public static Task<(CanonicalPath? Path, ToolDiagnostic? Diagnostic)> ResolveCheckedAsync(
		AgentToolExecutionContext context, string field, string requested, ToolEffect effect, CancellationToken cancellationToken = default)
		=> ResolveCheckedAsync(context, field, requested, null, effect, cancellationToken);

	/// <summary>
	/// Resolves relative to an explicit folder rather than the working directory, for tools
	/// grounded in a discovered workspace.
	/// </summary>
	public static async Task<(CanonicalPath? Path, ToolDiagnostic? Diagnostic)> ResolveCheckedAsync(
		AgentToolExecutionContext context, string field, string requested, string? relativeTo, ToolEffect effect,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(context);
		CanonicalPath path;
		try
		{
			// relativeTo only anchors relative requests; an absolute request ignores it.
			var absolute = relativeTo is null || System.IO.Path.IsPathFullyQualified(requested)
				? requested
				: System.IO.Path.GetFullPath(System.IO.Path.Combine(relativeTo, requested));
			path = await ResolveAsync(context.Files, absolute, cancellationToken).ConfigureAwait(false);
		}
		catch (UnauthorizedAccessException)
		{
			return (null, ToolErrors.Denied(requested));
		}
		catch (ArgumentException) // relative request, but the conversation has no working directory
		{
			return (null, ToolErrors.InvalidInput(field, "must be an absolute path, because this conversation has no working directory"));
		}
		catch (IOException exception)
		{
			return (null, ToolErrors.IoFailure(requested, exception.Message));
		}

		// The policy is checked on the canonical path, so a relative or differently spelled
		// request cannot bypass a rule on the real location.
		var decision = await context.OperationPolicy.CheckAsync(new PathOperation(path.Path, effect), cancellationToken).ConfigureAwait(false);
		return decision.Allowed ? (path, null) : (null, ToolErrors.Denied(requested));
	}
}
