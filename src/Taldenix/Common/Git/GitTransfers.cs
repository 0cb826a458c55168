/*
 * Runs git clone, fetch and push for callers and checks every argument before a git process
 * starts. Each operation resolves its repository and asks the path policy for write access. It
 * then holds a lock from the lock set, keyed on the common git directory (for a clone, on
 * destination/.git), until it returns. Fetch reads its destination refs before and after the git
 * run, so refs that changed are reported even when the fetch fails. Push reads git's porcelain
 * output for its one destination ref, and any evidence it cannot confirm becomes an Unknown
 * outcome, never a retry.
 */
namespace Taldenix.Common.Git;

using System.Text;

internal sealed class GitTransfers(GitCommands git, GitRepositoryReader reader, GitRepositoryLocks locks, IGitPathPolicy paths)
{
	/// <summary>
	/// Used only by ReadRemoteRefsAsync, which hands it to the reader. It defaults to 30 seconds
	/// and can be set only at construction.
	/// </summary>
	internal TimeSpan RemoteReadTimeout { get; init; } = TimeSpan.FromSeconds(30);

	internal async Task<GitRepositorySnapshot> CloneAsync(GitCloneRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentException.ThrowIfNullOrWhiteSpace(request.RemoteUrl);
		ArgumentException.ThrowIfNullOrWhiteSpace(request.DestinationPath);
		if (!Path.IsPathFullyQualified(request.DestinationPath)) throw new ArgumentException("Clone requires an exact absolute destination.", nameof(request));
		if (request.RemoteUrl.Contains('\0') || request.DestinationPath.Contains('\0') || request.Ref is not null && (string.IsNullOrWhiteSpace(request.Ref) || request.Ref.Contains('\0'))) throw new ArgumentException("Clone arguments must be nonempty and contain no null characters.", nameof(request));
		var destination = paths.Resolve(request.DestinationPath);
		await paths.RequireWriteAsync([destination], cancellationToken).ConfigureAwait(false);
		// The lock key is the future .git path, so it matches the common directory that the
		// identity check at the end expects.
		using var operation = await locks.EnterAsync(Path.Combine(destination, ".git"), cancellationToken).ConfigureAwait(false);
		// The existence check runs only once the lock is held. A destination that already exists
		// aborts before git runs.
		if (GitPathChecks.NamedPathExists(request.DestinationPath)) throw new IOException("The clone destination already exists.");
		var parent = await paths.GetCloneWorkingDirectoryAsync(destination, cancellationToken).ConfigureAwait(false);
		// A full ref or full object ID is taken as a revision; other refs become branch names. For
		// example, "refs/tags/v1" or a 40-hex ID takes the revision path, while "main" yields
		// --branch=main.
		var revision = request.Ref is { } value && (value.StartsWith("refs/", StringComparison.Ordinal) || value.Length is 40 or 64 && value.All(char.IsAsciiHexDigit)) ? value : null;
		List<string> arguments = ["-c", "submodule.recurse=false", "clone", "--no-recurse-submodules", "--no-local", "--origin", "origin"];
		// A revision cannot go through --branch, so the clone skips checkout, and the revision is
		// fetched and checked out detached below.
		if (revision is not null) arguments.Add("--no-checkout"); else if (request.Ref is not null) arguments.Add("--branch=" + request.Ref);
		arguments.AddRange(["--", request.RemoteUrl, destination]);
		GitOperationChecks.Check(await git.RunAsync(parent, arguments, cancellationToken).ConfigureAwait(false), "clone repository");
		if (revision is not null)
		{
			GitOperationChecks.Check(await git.RunAsync(destination, ["-c", "submodule.recurse=false", "fetch", "--no-recurse-submodules", "--no-tags", "origin", revision], cancellationToken).ConfigureAwait(false), "clone repository");
			GitOperationChecks.Check(await git.RunAsync(destination, ["-c", "submodule.recurse=false", "checkout", "--no-recurse-submodules", "--detach", "FETCH_HEAD"], cancellationToken).ConfigureAwait(false), "clone repository");
		}
		// A failed inspection throws, and the partial clone is left in place.
		var snapshot = await reader.InspectAsync(destination, cancellationToken).ConfigureAwait(false) ?? throw new IOException("Git did not leave a readable clone; no automatic cleanup was attempted.");
		// The worktree and common directory reported by git must be exactly the resolved
		// destination and destination/.git; any other layout is refused.
		return snapshot.WorktreePath != destination || snapshot.CommonDirectory != paths.Resolve(Path.Combine(destination, ".git"))
			? throw new IOException("The clone identity changed; no automatic cleanup was attempted.")
			: snapshot;
	}

	internal async Task<GitFetchResult> FetchAsync(GitFetchRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		ArgumentException.ThrowIfNullOrWhiteSpace(request.RemoteName);
		ArgumentNullException.ThrowIfNull(request.Refs);
		// Copied once so the validation, the git arguments and the destination list all see the
		// same refs.
		var refs = request.Refs.ToArray();
		if (request.RemoteName.StartsWith('-') || request.RemoteName.Contains('\0') || refs.Length == 0) throw new ArgumentException("Fetch requires a configured remote and an explicit nonempty ref set.", nameof(request));
		foreach (var value in refs)
		{
			if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny("\0*?[\\".ToCharArray()) >= 0 || value.StartsWith('-') || value.StartsWith('+') || value.StartsWith('^')) throw new ArgumentException("Fetch refs must be exact sources or source:destination mappings, without force or patterns.", nameof(request));
			var parts = value.Split(':');
			// Accepts "main" or "main:refs/remotes/origin/main". It rejects "main:origin/main"
			// (destination not under refs/), "a:" (empty part) and "a:b:c" (three parts).
			if (parts.Length is 1 or 2 && parts.All(part => !string.IsNullOrWhiteSpace(part)) && (parts.Length == 1 || parts[1].StartsWith("refs/", StringComparison.Ordinal))) continue;
			throw new ArgumentException("A fetch mapping needs a nonempty source and a full destination ref.", nameof(request));
		}
		var layout = await reader.LocateAsync(request.RepositoryPath, cancellationToken).ConfigureAwait(false) ?? throw new DirectoryNotFoundException("The fetch repository is unavailable.");
		await paths.RequireWriteAsync([layout.CommonDirectory], cancellationToken).ConfigureAwait(false);
		using var operation = await locks.EnterAsync(layout.CommonDirectory, cancellationToken).ConfigureAwait(false);
		// Fails unless the remote name is already configured in the repository.
		GitOperationChecks.Check(await git.RunAsync(layout.WorktreePath, ["remote", "get-url", "--", request.RemoteName], cancellationToken).ConfigureAwait(false), "resolve configured fetch remote");
		// Each side of every mapping must pass git's own ref-name rules, with one-level names
		// allowed.
		foreach (var reference in refs) foreach (var part in reference.Split(':')) GitOperationChecks.Check(await git.RunAsync(layout.WorktreePath, ["check-ref-format", "--allow-onelevel", part], cancellationToken).ConfigureAwait(false), "validate fetch reference");
		// Only mapped refs have a destination to compare, and duplicates are removed so each is
		// read and reported once.
		var destinations = refs.Select(reference => reference.Split(':')).Where(parts => parts.Length == 2).Select(parts => parts[1]).Distinct(StringComparer.Ordinal).ToArray();
		var before = await ReadDestinationsAsync(layout.WorktreePath, destinations, cancellationToken).ConfigureAwait(false);
		// The git result is not checked here, so the after snapshot and the ref updates are still
		// gathered when the fetch fails.
		var result = await git.RunAsync(layout.WorktreePath, ["fetch", "--atomic", "--no-all", "--no-prune", "--no-prune-tags", "--no-tags", "--no-recurse-submodules", "--no-auto-maintenance", "--no-write-commit-graph", "--refmap=", "--", request.RemoteName, .. refs], cancellationToken).ConfigureAwait(false);
		var after = await ReadDestinationsAsync(layout.WorktreePath, destinations, cancellationToken).ConfigureAwait(false);
		var updates = new List<GitRefUpdate>();
		foreach (var destination in destinations)
		{
			// A ref that did not exist reads as null. A newly created ref is reported with a null
			// previous commit, and a deleted one with a null current commit.
			var previous = before.GetValueOrDefault(destination);
			var current = after.GetValueOrDefault(destination);
			if (!string.Equals(previous, current, StringComparison.Ordinal)) updates.Add(new(destination, previous, current));
		}
		// Only exit code 0 with no diagnostic counts as success. Otherwise the message says
		// whether refs had already changed, plus git's stated reason when there is one.
		return result.Exit is { ExitCode: 0, Diagnostic: null } ? new GitFetchResult(request.RemoteName, updates.AsReadOnly()) : new(request.RemoteName, updates.AsReadOnly(), (updates.Count == 0 ? "Fetch did not complete successfully; inspect repository state before another action. No retry or cleanup was attempted." : "Fetch did not complete successfully after changing refs; inspect repository state before another action. No retry or cleanup was attempted.") + (GitOperationChecks.Reason(result.Errors) is { } reason ? " " + reason : string.Empty));
	}

	private async Task<IReadOnlyDictionary<string, string>> ReadDestinationsAsync(string worktree, string[] destinations, CancellationToken cancellationToken)
	{
		Dictionary<string, string> commits = new(StringComparer.Ordinal);
		// With no mapped destinations there is nothing to read, and git is not run.
		if (destinations.Length == 0) return commits;
		List<string> arguments = ["for-each-ref", "--format=%(objectname) %(refname)", "--"];
		arguments.AddRange(destinations);
		var output = await git.RunReadAsync(worktree, arguments, null, default, cancellationToken).ConfigureAwait(false);
		GitOperationChecks.Check(output, "read fetch destinations");
		// The decoder throws on invalid UTF-8 instead of substituting characters, so damaged
		// output cannot produce ref names.
		var text = new UTF8Encoding(false, true).GetString(output.Output);
		// Output must end with a newline. A cut-off last line is treated as incomplete and
		// rejected.
		if (text.Length != 0 && !text.EndsWith('\n')) throw new InvalidDataException("Git returned incomplete fetch evidence.");
		foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			var split = line.IndexOf(' ');
			if (split < 0 || !ObjectId(line[..split])) throw new InvalidDataException("Git returned invalid fetch identities.");
			var destination = line[(split + 1)..];
			// for-each-ref also matches names that only begin with a pattern, so only refs whose
			// whole name was requested are kept.
			if (destinations.Contains(destination, StringComparer.Ordinal)) commits[destination] = line[..split];
		}
		return commits;
	}

	/// <summary>
	/// Full object IDs only: 40 hex digits for SHA-1 or 64 for SHA-256.
	/// </summary>
	private static bool ObjectId(string value) => value.Length is 40 or 64 && value.All(char.IsAsciiHexDigit);

internal async Task<GitPushResult> PushAsync(GitPushRequest request, CancellationToken cancellationToken = default)
{
	ArgumentNullException.ThrowIfNull(request);
	ArgumentException.ThrowIfNullOrWhiteSpace(request.RemoteName);
	ArgumentException.ThrowIfNullOrWhiteSpace(request.Source);
	ArgumentException.ThrowIfNullOrWhiteSpace(request.DestinationBranchRef);
	if (request.RemoteName.StartsWith('-') || request.RemoteName.Contains('\0') || !request.DestinationBranchRef.StartsWith("refs/heads/", StringComparison.Ordinal)) throw new ArgumentException("Push requires a configured remote and an exact destination branch ref.", nameof(request));
	// A normal push takes no expected commit. A lease push may take one, and any expected commit
	// must be a full ID.
	if (!Enum.IsDefined(request.Mode) || request.Mode == GitPushMode.Normal && request.ExpectedRemoteOid is not null || request.ExpectedRemoteOid is not null && !ObjectId(request.ExpectedRemoteOid)) throw new ArgumentException("Only a lease push takes an expected remote commit, and every expected commit is a full ID.", nameof(request));
	var layout = await reader.LocateAsync(request.RepositoryPath, cancellationToken).ConfigureAwait(false) ?? throw new DirectoryNotFoundException("The push repository is unavailable.");
	await paths.RequireWriteAsync([layout.CommonDirectory], cancellationToken).ConfigureAwait(false);
	using var operation = await locks.EnterAsync(layout.CommonDirectory, cancellationToken).ConfigureAwait(false);
	var reference = await git.RunAsync(layout.WorktreePath, ["check-ref-format", request.DestinationBranchRef], cancellationToken).ConfigureAwait(false);
	GitOperationChecks.Check(reference, "validate destination branch");
	// The result is discarded; the call only has to succeed, and it throws for a remote it cannot
	// read.
	await reader.ReadPushUrlAsync(layout.WorktreePath, request.RemoteName, cancellationToken).ConfigureAwait(false);
	// The branch is pushed from a resolved commit rather than the caller's source text, so the
	// name cannot move between resolution and push.
	var source = await reader.ResolveCommitAsync(layout.WorktreePath, request.Source, cancellationToken).ConfigureAwait(false);
	// This is the last point where cancellation throws. Once the push has started, cancellation is
	// reported as an unknown outcome.
	cancellationToken.ThrowIfCancellationRequested();
	// With no expected commit, the lease argument ends in "ref:" with nothing after the colon; the
	// expected ID is lowercased.
	var leaseArgument = request.Mode == GitPushMode.Lease ? "--force-with-lease=" + request.DestinationBranchRef + ":" + request.ExpectedRemoteOid?.ToLowerInvariant() : "--no-force-with-lease";
	GitRunResult result;
	try
	{
		// The -c settings override the remote's mirror setting and upstream auto-setup for this
		// run only. Every other flag pins the push to the single source:destination refspec.
		result = await git.RunAsync(layout.WorktreePath, ["-c", "remote." + request.RemoteName + ".mirror=false", "-c", "push.autoSetupRemote=false", "push", "--porcelain", "--no-mirror", "--no-all", "--no-follow-tags", "--no-force", leaseArgument, "--no-force-if-includes", "--recurse-submodules=no", "--", request.RemoteName, source + ":" + request.DestinationBranchRef], cancellationToken).ConfigureAwait(false);
	}
	catch (Exception error) when (error is IOException or OperationCanceledException)
	{
		// IO failure or cancellation mid-push may come after the remote has changed, so the result
		// is Unknown rather than an exception.
		return UnknownPush(request.DestinationBranchRef);
	}
	return ReadPushResult(request.DestinationBranchRef, request.Mode, result);
}

	internal Task<GitRemoteRefsResult> ReadRemoteRefsAsync(GitRemoteRefsRequest request, CancellationToken cancellationToken = default)
	{
		return reader.ReadRemoteRefsAsync(request, RemoteReadTimeout, cancellationToken);
	}

	private static GitPushResult ReadPushResult(string destination, GitPushMode mode, GitRunResult result)
	{
		// Never treat a malformed, duplicate, or conflicting porcelain line for the
		// destination ref as success.
		string text;
		try
		{
			text = new UTF8Encoding(false, true).GetString(result.Output);
		}
		catch (DecoderFallbackException)
		{
			// Git may report the fact that it updated a ref even when it also fails afterward.
			// Invalid evidence stays uncertain and never becomes an automatic retry or success.
			return UnknownPush(destination, result);
		}
		// Output cut off without a final newline is never trusted.
		if (text.Length != 0 && !text.EndsWith('\n')) return UnknownPush(destination, result);
		GitPushOutcome? outcome = null;
		foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
		{
			var fields = line.Split('\t');
			// Porcelain ref lines have three tab-separated fields: flag, source:destination and
			// summary. Other lines, such as "To" or "Done", are skipped.
			if (fields.Length != 3 || fields[0].Length != 1) continue;
			var separator = fields[1].LastIndexOf(':');
			// The destination is taken after the last colon, so only lines for the requested
			// remote ref count.
			if (separator < 0 || fields[1][(separator + 1)..] != destination) continue;
			// Porcelain result flags are single bytes. Compare exactly rather than by culture so
			// a full-width look-alike cannot borrow this remote ref's success or rejection flag.
			var value = fields[0][0] switch
			{
				' ' or '*' or '=' => GitPushOutcome.Accepted,
				'+' when mode == GitPushMode.Lease => GitPushOutcome.Accepted,
				'!' when fields[2].StartsWith("[rejected]", StringComparison.Ordinal) || fields[2].StartsWith("[remote rejected]", StringComparison.Ordinal) => GitPushOutcome.Rejected,
				_ => GitPushOutcome.Unknown,
			};
			// A second line for the same destination makes the result Unknown, even if both lines
			// agree.
			if (outcome is not null) return UnknownPush(destination, result);
			outcome = value;
		}
		// No matching line, or an unrecognised flag, gives Unknown.
		if (outcome is null or GitPushOutcome.Unknown) return UnknownPush(destination, result);
		// An accepted update on a non-clean exit keeps the Accepted outcome but carries a warning.
		// A clean exit leaves the diagnostic null.
		string? diagnostic = outcome == GitPushOutcome.Rejected ? "Git rejected the requested branch update." : result.Exit is { ExitCode: 0, Diagnostic: null } ? null : "Git acknowledged the ref update but did not complete cleanly; inspect remote state before another action.";
		return new GitPushResult(Array.AsReadOnly(new[] { new GitPushRefResult(destination, outcome.Value, diagnostic) }), diagnostic);
	}

	private static GitPushResult UnknownPush(string destination, GitRunResult? result = null)
	{
		// Git's error reason is appended only when a run result exists; the exception path passes
		// none.
		var message = "Remote acceptance was not confirmed. Inspect remote state before another action; no automatic retry was attempted." + (result is not null && GitOperationChecks.Reason(result.Errors) is { } reason ? " " + reason : string.Empty);
		return new GitPushResult(Array.AsReadOnly(new[] { new GitPushRefResult(destination, GitPushOutcome.Unknown, message) }), message);
	}
}
