using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Where a session has been granted access: its project's folders, then the session's own
/// grants, with the git bookkeeping a writable linked worktree needs.
/// </summary>
public static class FolderGrants
{
  /// <summary>
  /// The source label for folders granted to the session.
  /// </summary>
  public const string SessionGrantSource = "session.granted-directories";

  /// <summary>
  /// The folder list an activation or a worker runs with: the project's folders, then the
  /// session's grants, duplicates collapsed — a later grant of a folder already listed
  /// replaces that entry in place. Paths are trimmed and resolved through symlinks, and the
  /// primary folder is marked.
  /// </summary>
  public static IReadOnlyList<FileRoot> Roots(
    Project project, StoredSession? session, string primary)
  {
    var roots = new List<FileRoot>();
    var canonicalPrimary = Canonical(primary);
    // Project folders go first so a session grant of the same folder replaces the project entry,
    // taking over its read-only flag.
    Add(project.Directories, project.ReadDirectories);
    if (session is not null)
    {
      Add(session.Directories, session.ReadDirectories);
    }

    // A writable linked worktree brings its repository's common directory with it, so git
    // can update the repository's state, which lives outside the worktree's own tree.
    roots.AddRange(GitData(roots, roots.Where(
      root => !root.ReadOnly && GitCommonDirectories.IsLinkedWorktree(root.Path))
      .Select(root => root.Path).ToArray()));

    return roots;

    void Add(
      IReadOnlyList<string> paths, IReadOnlyList<string> read)
    {
      // Read-only matching uses the canonical form, so a read entry with extra spaces or a
      // symlinked spelling still marks the folder.
      var reads = read.Select(Canonical).ToHashSet(StringComparer.Ordinal);
      foreach (var path in paths)
      {
        var canonical = Canonical(path);
        var folder = new FileRoot(canonical, canonical == canonicalPrimary)
        {
          ReadOnly = reads.Contains(canonical)
        };

        // A folder already listed (a session grant of a project path, or two grants of the
        // same folder) is replaced in place rather than appearing twice — two equal folders
        // would give the policy two opposing grants.
        var existing = roots.FindIndex(entry => entry.Path == canonical);
        // Replacing in place keeps the folder's first position, so the list order stays the order
        // each folder first appeared.
        if (existing < 0)
        {
          roots.Add(folder);
        }
        else
        {
          roots[existing] = folder;
        }
      }
    }
  }

  /// <summary>
  /// The git bookkeeping the given repositories among <paramref name="roots"/> need: each
  /// one's common directory as a writable root, with its HEAD and index read-only, and the
  /// HEAD and index of sibling worktrees the scope does not write kept read-only too.
  /// </summary>
  public static IReadOnlyList<FileRoot> GitData(
    IReadOnlyList<FileRoot> roots, IEnumerable<string> repositories)
  {
    var result = new List<FileRoot>();
    // Both lists are taken once from the given roots; common directories added below do not feed
    // back into later write checks.
    var writable = roots.Where(root => !root.ReadOnly).Select(root => root.Path).ToArray();
    var read = roots.Where(root => root.ReadOnly).Select(root => root.Path).ToArray();

    void KeepRead(string at)
    {
      result.Add(new FileRoot(Path.Combine(at, "HEAD"), false)
      {
        ReadOnly = true
      });
      result.Add(new FileRoot(Path.Combine(at, "index"), false)
      {
        ReadOnly = true
      });
    }

    // Two worktrees of one repository share a common directory; the set keeps it from being
    // granted twice.
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var repository in repositories)
    {
      try
      {
        var directory = GitCommonDirectories.Of(repository);
        if (directory is null)
        {
          continue;
        }

        directory = Canonical(directory);
        // A common directory is skipped when it is already a listed root, already handled, or when
        // no listed root denies writing it, since then there is nothing to add.
        if (roots.Any(root => root.Path == directory) || !seen.Add(directory)
          || ExecutionPolicyWrites.DenyingRoot(writable, read, directory) is null)
        {
          continue;
        }

        // The common directory is writable, but its HEAD and index are added as read-only entries
        // right after it.
        result.Add(new FileRoot(directory, false));
        KeepRead(directory);

        // Each sibling worktree's HEAD and index stay read-only unless the scope already
        // lets its checkout be written.
        var worktrees = Path.Combine(directory, "worktrees");
        if (!Directory.Exists(worktrees))
        {
          continue;
        }

        // Ordinal order makes the added entries the same on every run, whatever the file system
        // returns.
        foreach (var worktree in Directory.EnumerateDirectories(worktrees).Order(StringComparer.Ordinal))
        {
          var pointer = Path.Combine(worktree, "gitdir");
          if (!File.Exists(pointer))
          {
            continue;
          }

          // The gitdir file names the checkout's .git path, relative to the worktree entry if not
          // absolute; its parent is the checkout folder itself.
          var at = Path.GetDirectoryName(Canonical(
            Path.GetFullPath(File.ReadAllText(pointer).Trim(), worktree)));
          if (!ExecutionPolicyWrites.Allows(writable, read, at))
          {
            KeepRead(worktree);
          }
        }
      }
      catch (IOException)
      {
      }
      catch (UnauthorizedAccessException)
      {
      }
    }
    return result;
  }

  /// <summary>
  /// Folds the bookkeeping roots of <see cref="GitData"/> into a scope's execution policy: the
  /// writable, write-denied and, where the policy limits them, readable roots they resolve to
  /// are added to the policy's own.
  /// </summary>
  public static ExecutionPolicy WithGitData(ExecutionPolicy policy, IReadOnlyList<FileRoot> gitData)
  {
    // The git roots are resolved on their own with no extras, then merged, so the policy's
    // existing grants are only added to, never narrowed.
    var grant = ExecutionPolicyResolver.Resolve(policy.Mode, gitData, [], null, null);
    return policy with
    {
      WritableRoots = [.. policy.WritableRoots.Concat(grant.WritableRoots).Distinct(StringComparer.Ordinal)],
      WriteDeniedRoots = [.. policy.WriteDeniedRoots.Concat(grant.WriteDeniedRoots).Distinct(StringComparer.Ordinal)],
      ReadableRoots = policy.ReadableRoots is { } readableRoots
        ? [.. readableRoots.Concat(grant.ReadableRoots ?? []).Distinct(StringComparer.Ordinal)]
        : null
    };
  }

  /// <summary>
  /// The session's read-only folders once the user edits the scope: those named in
  /// <paramref name="read"/>, or, when no read list is given, those that were read-only
  /// before together with newly added folders other than the primary one.
  /// </summary>
  public static IReadOnlyList<string> ReadAfterEdit(
    string? primary,
    IReadOnlyList<string> folders,
    IReadOnlyList<string>? read,
    IReadOnlyList<string>? previous,
    IReadOnlyList<string>? previousRead)
  {
    // An explicit read list wins over the previous one; with neither, no folder is listed as
    // read-only.
    var reads = (read ?? previousRead ?? []).Select(Canonical).ToHashSet(StringComparer.Ordinal);
    var old = (previous ?? []).Select(Canonical).ToHashSet(StringComparer.Ordinal);
    var canonicalPrimary = primary is null ? null : Canonical(primary);
    // With no read list, a folder not present before counts as read-only unless it is the primary;
    // e.g. adding /b to [/a] with primary /a makes /b read-only.
    return [.. folders.Where(path => reads.Contains(Canonical(path))
      || (read is null && !old.Contains(Canonical(path)) && Canonical(path) != canonicalPrimary))];
  }

  private static string Canonical(string path) => ToolPaths.Real(path.Trim());
}
