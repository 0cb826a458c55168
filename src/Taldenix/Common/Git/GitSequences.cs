using Taldenix.Common.Git;

namespace Taldenix.Common.Git;

/// <summary>Starts, continues and aborts a rebase, a cherry-pick, or a merge.
/// A start names its work; continue and abort take no operand, because the state being driven is
/// the repository's own. Every request begins with the operation gate and then reads the worktree
/// fresh: what Git stopped at is Git's fact, never the literal the caller holds.</summary>
internal sealed class GitSequences
{
  /// <summary>
  /// CommitLimit is the upper bound for a cherry-pick start, and through the skip loop it also
  /// bounds the number of skips.
  /// </summary>
  private const int CommitLimit = 64;
  private const string Rebase = "rebase";
  private const string CherryPick = "cherry-pick";
  private const string Merge = "merge";
  /// <summary>
  /// NamedChanges is the largest number of unsaved paths quoted in the refusal message.
  /// </summary>
  private const int NamedChanges = 5;
  private readonly GitCommands git;
  private readonly GitRepositoryReader reader;
  private readonly GitRepositoryLocks locks;
  private readonly IGitPathPolicy paths;

  public GitSequences(
    GitCommands git, GitRepositoryReader reader, GitRepositoryLocks locks, IGitPathPolicy paths)
  {
    this.git = git;
    this.reader = reader;
    this.locks = locks;
    this.paths = paths;
  }

  /// <summary>Starts, continues or aborts a rebase.</summary>
  internal async Task<GitSequenceResult> RebaseAsync(
    GitRebaseRequest request, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    RequireAction(request.Action);
    if (request.Action == GitSequenceAction.Start
        && string.IsNullOrWhiteSpace(request.Upstream))
    {
      throw new ArgumentException(
        "A rebase start needs the upstream to rebase onto.", nameof(request));
    }
    (IDisposable entered, GitWorkingState state) = await EnterAsync(
      request.Repository, cancellationToken).ConfigureAwait(false);
    using IDisposable operation = entered;
    string? since;
    string[] arguments;
    if (request.Action == GitSequenceAction.Start)
    {
      await RequireStartAsync(state, cancellationToken).ConfigureAwait(false);
      // The upstream is resolved to an object ID before the run, so Git is handed a commit rather
      // than a name that could move.
      since = await reader
        .ResolveCommitAsync(state.Worktree, request.Upstream, cancellationToken)
        .ConfigureAwait(false);
      // updateRefs is forced off so that only the current branch moves. Autostash is off because
      // unsaved changes are refused beforehand. Rerere is told not to stage resolutions on its
      // own.
      arguments =
      [
        "-c", "rebase.updateRefs=false",
        Rebase, "--rebase-merges",
        "--no-autostash", "--no-autosquash", "--no-rerere-autoupdate",
        since,
      ];
    }
    else
    {
      RequireInProgress(state, Rebase, request.Action);
      // A continue counts created commits from the rebase's onto commit. An abort counts none.
      since = request.Action == GitSequenceAction.Continue ? ReadOnto(state) : null;
      arguments =
      [
        Rebase,
        request.Action == GitSequenceAction.Continue ? "--continue" : "--abort",
      ];
    }
    return await DispatchAsync(
      new Dispatch(state, Rebase, request.Action, since, []),
      arguments,
      cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Cherry-picks a start's commits at the worktree's current head, continues, or
  /// aborts.</summary>
  /// <remarks>The commits are named as object IDs, so Git resolves no ref the request never
  /// saw; ordinary commits only, a merge commit is refused (<c>-m</c> needs a parent).</remarks>
  internal async Task<GitSequenceResult> CherryPickAsync(
    GitCherryPickRequest request, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(request.Commits);
    RequireAction(request.Action);
    if (request.Action == GitSequenceAction.Start)
    {
      int selected = request.Commits.Count;
      // A start must name 1 to CommitLimit commits; continue and abort ignore the list.
      if (selected == 0 || selected > CommitLimit)
      {
        throw new ArgumentException(
          $"A cherry-pick start names 1 to {CommitLimit} commits.", nameof(request));
      }
    }
    (IDisposable entered, GitWorkingState state) = await EnterAsync(
      request.Repository, cancellationToken).ConfigureAwait(false);
    using IDisposable operation = entered;
    IReadOnlyList<string> sources;
    string[] arguments;
    if (request.Action == GitSequenceAction.Start)
    {
      await RequireStartAsync(state, cancellationToken).ConfigureAwait(false);
      sources = await reader
        .ResolveCommitsAsync(state.Worktree, request.Commits, cancellationToken)
        .ConfigureAwait(false);
      // Every source is checked before Git runs, so a merge or empty commit refuses the whole
      // start with nothing changed.
      foreach (string source in sources)
      {
        await RequireOrdinaryAsync(state, source, cancellationToken).ConfigureAwait(false);
      }
      arguments =
      [
        CherryPick,
        "--no-rerere-autoupdate",
        .. sources,
      ];
    }
    else
    {
      RequireInProgress(state, CherryPick, request.Action);
      sources = request.Action == GitSequenceAction.Continue
        ? await ReadRemainingPicksAsync(state, cancellationToken).ConfigureAwait(false)
        : [];
      arguments =
      [
        CherryPick,
        request.Action == GitSequenceAction.Continue ? "--continue" : "--abort",
      ];
    }
    // The head before a start; an abort restored a head this process never read, which is the
    // guard's point, so it carries none.
    string? since = request.Action == GitSequenceAction.Abort ? null : state.Head;
    return await DispatchAsync(
      new Dispatch(state, CherryPick, request.Action, since, sources),
      arguments,
      cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Starts, continues, or aborts a merge.</summary>
  internal async Task<GitSequenceResult> MergeAsync(
    GitMergeRequest request, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    RequireAction(request.Action);
    // The message goes to Git as a separate argument, and a null character could not pass through
    // a process argument.
    if (request.Action == GitSequenceAction.Start
        && (string.IsNullOrWhiteSpace(request.Source)
          || string.IsNullOrWhiteSpace(request.Message)
          || request.Message.Contains('\0')))
    {
      throw new ArgumentException(
        "A merge start needs the source to merge and a message without null characters.",
        nameof(request));
    }
    (IDisposable entered, GitWorkingState state) = await EnterAsync(
      request.Repository, cancellationToken).ConfigureAwait(false);
    using IDisposable operation = entered;
    string[] arguments;
    if (request.Action == GitSequenceAction.Start)
    {
      await RequireStartAsync(state, cancellationToken).ConfigureAwait(false);
      string source = await reader
        .ResolveCommitAsync(state.Worktree, request.Source, cancellationToken)
        .ConfigureAwait(false);
      arguments =
      [
        Merge,
        "--no-ff",
        "--no-edit",
        "-m",
        request.Message!,
        source,
      ];
    }
    else
    {
      RequireInProgress(state, Merge, request.Action);
      arguments =
      [
        Merge,
        request.Action == GitSequenceAction.Continue ? "--continue" : "--abort",
      ];
    }
    // As for a cherry-pick, an abort has no base to count from.
    string? since = request.Action == GitSequenceAction.Abort ? null : state.Head;
    return await DispatchAsync(
      new Dispatch(state, Merge, request.Action, since, []),
      arguments,
      cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Serializes the mutation, then refuses a worktree whose state moved while this
  /// request waited.</summary>
  private async Task<(IDisposable Lock, GitWorkingState State)> EnterAsync(
    string repository, CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(repository);
    GitRepositoryReader.GitLayout layout =
      await reader.LocateAsync(repository, cancellationToken).ConfigureAwait(false)
      ?? throw new DirectoryNotFoundException("The worktree is unavailable.");
    // The resolved request path must equal the worktree root exactly, so a subdirectory is refused
    // before any lock is taken.
    if (paths.Resolve(repository) != layout.WorktreePath)
    {
      throw new ArgumentException(
        "A rebase, cherry-pick or merge requires the worktree root, not a subdirectory.",
        nameof(repository));
    }
    // Both the shared Git directory and the worktree are written by these operations, so both must
    // pass the write policy.
    await paths.RequireWriteAsync(
      [layout.CommonDirectory, layout.WorktreePath], cancellationToken).ConfigureAwait(false);
    IDisposable operation = await locks.EnterAsync(
      layout.CommonDirectory, cancellationToken).ConfigureAwait(false);
    // On success the caller owns the lock and releases it. On any failure before the return, the
    // lock is released here, so a failed read cannot leave the repository gated.
    try
    {
      // The state is read only after the gate is held, so a state from before the wait is never
      // used. A null read means the worktree vanished or changed meanwhile.
      GitWorkingState state = await reader
        .ReadWorkingStateAsync(layout.WorktreePath, cancellationToken).ConfigureAwait(false)
        ?? throw new IOException(
          "The worktree changed while waiting for its operation gate.");
      return (operation, state);
    }
    catch
    {
      operation.Dispose();
      throw;
    }
  }

  /// <summary>Refuses a start while a sequence is in progress or any change is unsaved. A start
  /// under an unsaved change would fold that change into history, including the worktree content
  /// behind an absent index.</summary>
  private async Task RequireStartAsync(GitWorkingState state, CancellationToken cancellationToken)
  {
    if (state.OperationKind is { } kind)
    {
      throw new GitOperationException(
        GitFailure.NotClean,
        $"A {kind} is in progress; finish or abort it first. Nothing changed.");
    }
    // Untracked files ('?') do not block a start; every other status does.
    string[] unsaved = state.Changes
      .Where(change => change.IndexStatus != '?')
      .Select(change => change.Path)
      .ToArray();
    if (unsaved.Length == 0)
    {
      return;
    }
    // At most NamedChanges paths are offered, and only those the reader permits are named. An
    // empty result still refuses, but with the generic message.
    IReadOnlyList<string> named = await reader
      .PermittedAsync(state.Worktree, unsaved.Take(NamedChanges), cancellationToken)
      .ConfigureAwait(false);
    throw new GitOperationException(
      GitFailure.NotClean,
      named.Count == 0
        ? "The index or worktree has uncommitted changes. Nothing changed."
        : $"The index or worktree has uncommitted changes, such as {string.Join(", ", named)}. "
          + "Nothing changed.");
  }

  /// <summary>Refuses a continue or abort when the indicated kind is not the process's current
  /// state, and a continue while conflicts remain. Under a concurrent process this is advisory:
  /// the worktree may move between the read and Git's own check.</summary>
  private static void RequireInProgress(
    GitWorkingState state, string kind, GitSequenceAction action)
  {
    if (state.OperationKind != kind)
    {
      throw new GitOperationException(
        GitFailure.StaleState,
        $"No {kind} is in progress; read the status again. Nothing changed.");
    }
    if (action == GitSequenceAction.Continue && state.ConflictedPaths.Count != 0)
    {
      throw new GitOperationException(
        GitFailure.NotClean,
        $"The {kind} has unmerged paths; resolve and stage them before continuing. Nothing was "
        + "run.");
    }
  }

  /// <summary>Refuses a start whose commit is a merge or empty. <c>--allow-empty</c> is never
  /// passed, so Git would itself stop on an empty commit; the host answers that case itself,
  /// before any mutation.</summary>
  private async Task RequireOrdinaryAsync(
    GitWorkingState state, string commit, CancellationToken cancellationToken)
  {
    byte[] listing = await reader
      .ReadAsync(state.Worktree, ["rev-list", "--parents", "-n", "1", commit, "--"], cancellationToken)
      .ConfigureAwait(false);
    string[] line = Lines(listing);
    if (line.Length != 1)
    {
      throw new InvalidDataException("Git returned an invalid commit listing.");
    }
    // The listing line is the commit followed by its parents. Zero parents means a root commit;
    // more than one means a merge.
    string[] parents = line[0].Split(' ')[1..];
    if (parents.Length > 1)
    {
      throw new ArgumentException(
        $"Commit {Short(commit)} is a merge commit; a cherry-pick applies ordinary commits only.",
        nameof(commit));
    }
    // A root commit has no parent tree; the empty-tree object stands in, and its ID depends
    // on the repository's hash algorithm rather than being one constant.
    string[] trees = Lines(await reader.ReadAsync(
      state.Worktree,
      parents.Length == 0
        ? ["rev-parse", $"{commit}^{{tree}}"]
        : ["rev-parse", $"{commit}^{{tree}}", $"{commit}^1^{{tree}}"],
      cancellationToken).ConfigureAwait(false));
    // Git must print one tree for the commit and one for its first parent when it has one, so the
    // count is parents plus one.
    if (trees.Length != parents.Length + 1)
    {
      throw new InvalidDataException("Git returned invalid commit trees.");
    }
    // A commit whose tree equals its baseline changes no file. For a root commit, the baseline is
    // the empty tree.
    string baseline = parents.Length == 0 ? EmptyTree(state.ObjectFormat) : trees[1];
    if (string.Equals(trees[0], baseline, StringComparison.Ordinal))
    {
      throw new ArgumentException(
        $"Commit {Short(commit)} starts empty; a cherry-pick applies commits that change files.",
        nameof(commit));
    }
  }

  /// <summary>Runs one mutating Git command and classifies the state it left.</summary>
  /// <remarks>An I/O failure or a cancellation while Git runs is absorbed as
  /// <see cref="GitSequenceState.Unknown"/>, because the spawned Git may have begun its
  /// transaction before the cancellation reached it; the next read decides.</remarks>
  private async Task<GitSequenceResult> DispatchAsync(
    Dispatch dispatch, string[] arguments, CancellationToken cancellationToken)
  {
    GitRunResult result;
    try
    {
      result = await git
        .RunSequenceAsync(dispatch.Before.Worktree, arguments, cancellationToken)
        .ConfigureAwait(false);
      // Only a cherry-pick start or continue can stop on a pick that became empty; an abort must
      // not be followed by skips.
      if (dispatch.Kind == CherryPick && dispatch.Action != GitSequenceAction.Abort)
      {
        result = await SkipAppliedPicksAsync(dispatch, result, cancellationToken)
          .ConfigureAwait(false);
      }
    }
    catch (Exception exception) when (exception is IOException or OperationCanceledException)
    {
      // The lock is still held here and is released by the caller's using, so the Unknown result
      // never leaves the gate open.
      return Unknown(dispatch.Kind);
    }
    try
    {
      return await ClassifyAsync(dispatch, result, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException)
    {
      return Unknown(dispatch.Kind);
    }
  }

  /// <summary>Skips picks that stopped because they became empty: while a cherry-pick is stopped
  /// with no unmerged path and nothing staged, the pick is skipped and the sequence goes on.
  /// Bounded by the number of source commits, so the loop cannot run away.</summary>
  private async Task<GitRunResult> SkipAppliedPicksAsync(
    Dispatch dispatch, GitRunResult result, CancellationToken cancellationToken)
  {
    string worktree = dispatch.Before.Worktree;
    // Each pass skips at most one pick, so the number of sources bounds the passes. On a continue,
    // the sources are the picks still owed.
    for (int skips = 0; skips < dispatch.Sources.Count; skips++)
    {
      GitWorkingState? during = await reader
        .ReadWorkingStateAsync(worktree, cancellationToken).ConfigureAwait(false);
      // A missing CHERRY_PICK_HEAD means the sequence finished or stopped for a reason other than
      // an empty pick, so there is nothing to skip.
      if (during is null || !File.Exists(during.OperationPaths.CherryPickHead))
      {
        break; // no cherry-pick is stopped
      }
      byte[] unmerged = await reader
        .ReadAsync(worktree, ["ls-files", "-u", "-z"], cancellationToken)
        .ConfigureAwait(false);
      // Any unmerged entry is a real conflict, and it stays for the operator.
      if (unmerged.Length != 0)
      {
        break;
      }
      // `diff --cached --quiet` exits 0 when nothing is staged and 1 otherwise; any other
      // status fails the probe and the stop stays the operator's.
      GitRunResult comparison = await git.RunReadAsync(
        worktree, ["diff", "--cached", "--quiet"], cancellationToken: cancellationToken)
        .ConfigureAwait(false);
      if (comparison.Exit is { ExitCode: 0, Diagnostic: null })
      {
        // The skip's result replaces the original, so the classification sees the last Git run.
        result = await git.RunSequenceAsync(
          worktree, [CherryPick, "--skip"], cancellationToken).ConfigureAwait(false);
        continue;
      }
      if (comparison.Exit is { ExitCode: 1, Diagnostic: null })
      {
        break; // staged changes: stop for the operator, never skip over them
      }
      // Any other outcome goes through the shared check. The loop then ends without skipping.
      GitOperationChecks.Check(comparison, "read the staged changes");
      break;
    }
    return result;
  }

  private async Task<GitSequenceResult> ClassifyAsync(
    Dispatch dispatch, GitRunResult result, CancellationToken cancellationToken)
  {
    GitWorkingState before = dispatch.Before;
    GitWorkingState? after = await reader
      .ReadWorkingStateAsync(before.Worktree, cancellationToken).ConfigureAwait(false);
    if (after is null)
    {
      return Unknown(dispatch.Kind);
    }
    // A run counts as a clean exit only with exit code 0 and no diagnostic; a zero code that
    // carries a diagnostic is treated as a failure.
    bool exited = result.Exit.ExitCode == 0 && result.Exit.Diagnostic == null;
    // The state comes from the worktree read after the run, not from the exit code alone. An
    // in-progress operation of the same kind is Conflicted when unmerged paths remain and Stopped
    // otherwise. A different kind in progress is Unknown. With nothing in progress, a clean exit
    // is Aborted or Completed. A failed exit that left head and changes exactly as before is
    // Refused; anything else is Unknown.
    GitSequenceState state = after.OperationKind is { } kind
      ? kind == dispatch.Kind
        ? after.ConflictedPaths.Count == 0
          ? GitSequenceState.Stopped
          : GitSequenceState.Conflicted
        : GitSequenceState.Unknown
      : exited
        ? dispatch.Action == GitSequenceAction.Abort
          ? GitSequenceState.Aborted
          : GitSequenceState.Completed
        : after.Head == before.Head && after.Changes.SequenceEqual(before.Changes)
          ? GitSequenceState.Refused
          : GitSequenceState.Unknown;
    // Only these states can have written commits, so only they list created and skipped commits;
    // Refused, Aborted and Unknown report none.
    bool progressed = state is GitSequenceState.Completed or GitSequenceState.Conflicted
      or GitSequenceState.Stopped;
    // A null Since means no commits are listed. That covers an abort, and also a rebase continue
    // whose onto file was absent or malformed.
    IReadOnlyList<string> created = progressed && dispatch.Since is { } since
      ? Lines(await reader.ReadAsync(
          before.Worktree,
          dispatch.Kind == Merge
            // The first-parent line only, so the merged branch's own history is not listed.
            ? ["rev-list", "--reverse", "--first-parent", $"{since}..HEAD", "--"]
            : ["rev-list", "--reverse", $"{since}..HEAD", "--"],
          cancellationToken).ConfigureAwait(false))
      : [];
    // The source commits this attempt did not take, matched by patch ID against what the run
    // filed.
    IReadOnlyList<string> skipped = progressed && dispatch.Kind == CherryPick
      ? await ReadSkippedAsync(after, dispatch.Sources, created, cancellationToken)
        .ConfigureAwait(false)
      : [];
    IReadOnlyList<string> moved = await reader
      .PermittedAsync(after.Worktree, after.ConflictedPaths, cancellationToken)
      .ConfigureAwait(false);
    return new GitSequenceResult(
      after.Head,
      after.BranchRef,
      moved,
      state,
      created,
      Explain(dispatch.Kind, state))
    { SkippedCommits = skipped };
  }

  /// <summary>The source commits the run did not take. While the cherry-pick is still in
  /// progress, only the sources ahead of <c>CHERRY_PICK_HEAD</c> count as processed; a processed
  /// source is taken when its patch ID matches that of a created commit.</summary>
  private async Task<IReadOnlyList<string>> ReadSkippedAsync(
    GitWorkingState after,
    IReadOnlyList<string> sources,
    IReadOnlyList<string> created,
    CancellationToken cancellationToken)
  {
    IReadOnlyList<string> processed = sources;
    if (after.OperationKind is not null)
    {
      string? current = ReadHead(
        after.OperationPaths.CherryPickHead, after.ObjectFormat);
      // With no readable CHERRY_PICK_HEAD, or a head outside the sources, the index is -1 and
      // nothing counts as processed. For example, with sources [a, b, c] stopped at b, only a is
      // processed.
      int pending = current is null
        ? -1
        : sources.ToList().FindIndex(
          source => string.Equals(source, current, StringComparison.OrdinalIgnoreCase));
      processed = pending < 0 ? [] : [.. sources.Take(pending)];
    }
    if (processed.Count == 0)
    {
      return [];
    }
    Dictionary<string, string> patches = await ReadPatchIdsAsync(
      after.Worktree, [.. processed, .. created], cancellationToken).ConfigureAwait(false);
    // The set holds the patch IDs of the commits the run created, so a source is matched by
    // content rather than by object ID, which a cherry-pick always changes.
    HashSet<string> applied = [.. created
      .Where(patches.ContainsKey)
      .Select(commit => patches[commit])];
    // A processed source with no patch ID, such as one whose diff is empty, or one whose patch
    // matches no created commit, is reported as skipped.
    return [.. processed.Where(
      source => !patches.TryGetValue(source, out string? patch) || !applied.Contains(patch))];
  }

  /// <summary>One stable (order-independent) patch-id per commit — the commit's diff content
  /// identity, read from objects only, no worktree involved.</summary>
  private async Task<Dictionary<string, string>> ReadPatchIdsAsync(
    string worktree, IReadOnlyList<string> commits, CancellationToken cancellationToken)
  {
    byte[] patches = await reader.ReadAsync(
      worktree,
      [
        "log",
        "--no-walk=unsorted",
        "-p",
        "--no-color",
        "--no-ext-diff",
        "--no-textconv",
        "--no-decorate",
        "--no-show-signature",
        "--format=commit %H",
        .. commits.Distinct(StringComparer.Ordinal),
        "--",
      ],
      cancellationToken).ConfigureAwait(false);
    GitRunResult identities = await git.RunReadAsync(
      worktree, ["patch-id", "--stable"], input: patches, cancellationToken: cancellationToken)
      .ConfigureAwait(false);
    GitOperationChecks.Check(identities, "read patch IDs");
    // The keys are compared case-insensitively, to match the lookups in ReadSkippedAsync that use
    // OrdinalIgnoreCase.
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (string line in Lines(identities.Output))
    {
      string[] pair = line.Split(' ');
      if (pair.Length != 2)
      {
        throw new InvalidDataException("Git returned an invalid patch ID.");
      }
      // patch-id prints "<patch-id> <commit>" per line, so the map is keyed by commit. A commit
      // whose diff is empty prints no line and so has no entry.
      result[pair[1]] = pair[0];
    }
    return result;
  }

  /// <summary>Reads the not-yet-picked commits of an active cherry-pick from the sequencer's
  /// <c>todo</c> file, one <c>pick &lt;hash&gt; &lt;subject&gt;</c> line per remaining
  /// commit.</summary>
  private async Task<IReadOnlyList<string>> ReadRemainingPicksAsync(
    GitWorkingState state, CancellationToken cancellationToken)
  {
    string todo = Path.Combine(state.OperationPaths.Sequencer, "todo");
    if (!File.Exists(todo))
    {
      return [];
    }
    var named = new List<string>();
    foreach (string line in await File.ReadAllLinesAsync(todo, cancellationToken)
      .ConfigureAwait(false))
    {
      // The split is limited to 3, so the subject stays in one part whatever spaces it holds.
      string[] parts = line.Split(' ', 3);
      if (parts.Length >= 2 && parts[0] == "pick")
      {
        named.Add(parts[1]);
      }
    }
    if (named.Count == 0)
    {
      return [];
    }
    IReadOnlyList<string> resolved = await reader.ResolveCommitsAsync(
      state.Worktree, named, cancellationToken).ConfigureAwait(false);
    // When CHERRY_PICK_HEAD names the todo's first commit, that pick is the one in progress and
    // only the rest are still owed; otherwise the whole todo is.
    string? current = ReadHead(state.OperationPaths.CherryPickHead, state.ObjectFormat);
    // resolved[0] exists here because named was non-empty.
    return current is not null && string.Equals(resolved[0], current, StringComparison.OrdinalIgnoreCase)
      ? [.. resolved.Skip(1)]
      : resolved;
  }

  /// <summary>The commit the rebase is onto, from <c>rebase-merge/onto</c>, or <c>null</c> when
  /// the file is absent or malformed.</summary>
  private static string? ReadOnto(GitWorkingState state)
  {
    string path = Path.Combine(state.OperationPaths.RebaseMerge, "onto");
    if (File.Exists(path))
    {
      // Only the trailing newlines are removed; anything else left fails the object ID check, and
      // the result is null.
      string onto = File.ReadAllText(path).TrimEnd('\n');
      if (GitPaths.IsObjectId(onto.AsSpan(), state.ObjectFormat))
      {
        return onto;
      }
    }
    return null;
  }

  /// <summary>The active cherry-pick's commit, or <c>null</c> when the file is absent or malformed.
  /// <c>CHERRY_PICK_HEAD</c> is one object ID followed by a newline.</summary>
  private static string? ReadHead(string path, GitObjectFormat format)
  {
    if (File.Exists(path))
    {
      string head = File.ReadAllText(path).TrimEnd('\n');
      if (GitPaths.IsObjectId(head.AsSpan(), format))
      {
        return head;
      }
    }
    return null;
  }

  private static void RequireAction(GitSequenceAction action)
  {
    // This refuses numeric values cast into the enum that name no action.
    if (!Enum.IsDefined(action))
    {
      throw new ArgumentException("Unknown sequence action.", nameof(action));
    }
  }

  /// <summary>A cancelled spawn absorbed as <see cref="GitSequenceState.Unknown"/>, with the
  /// guidance a caller shows when the state itself could not be named.</summary>
  private static GitSequenceResult Unknown(string kind) => new(
    null,
    null,
    [],
    GitSequenceState.Unknown,
    [],
    $"The outcome of the {kind} is unknown; inspect the status before any retry.");

  /// <summary>The guidance sentence for a state, or <c>null</c> when none is needed.</summary>
  private static string? Explain(string kind, GitSequenceState state) => state switch
  {
    GitSequenceState.Conflicted => $"The {kind} stopped with conflicts; resolve and stage them, " +
      "then continue, or abort.",
    GitSequenceState.Stopped => $"The {kind} stopped without conflicts, for example because a " +
      "hook failed; inspect the status, then continue or abort.",
    GitSequenceState.Refused => $"Git or a hook refused the {kind}; nothing changed.",
    GitSequenceState.Unknown => $"The state after the {kind} is not one the host recognizes; " +
      "inspect the status before any retry.",
    _ => null,
  };

  /// <summary>The repository's empty-tree object ID, which depends on its hash algorithm:
  /// the SHA-1 and SHA-256 IDs are not one constant.</summary>
  private static string EmptyTree(GitObjectFormat format) => format == GitObjectFormat.Sha256
    ? "6ef19b41225c5369f1c104d45d8d85efa9b057b53b14b4b9b939dd74decc5321"
    : "4b825dc642cb6eb9a060e54bf8d69288fbee4904";

  private static string Short(string commit)
    => commit[..Math.Min(12, commit.Length)];

  private static string[] Lines(byte[] output)
  {
    string text = System.Text.Encoding.UTF8.GetString(output);
    // Output that does not end in a newline is refused as truncated. Empty output yields no lines.
    if (text.Length != 0 && !text.EndsWith('\n'))
    {
      throw new InvalidDataException("Git returned an incomplete line.");
    }
    return text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
  }

  /// <summary>One dispatched request: the state before it, which operation, the commit that
  /// <see cref="GitSequenceResult.Created"/> is counted from (none for an abort), and the
  /// commits a cherry-pick works through.</summary>
  private sealed record Dispatch(
    GitWorkingState Before, string Kind, GitSequenceAction Action, string? Since,
    IReadOnlyList<string> Sources);

}
