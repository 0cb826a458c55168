/*
 * Turns Git's porcelain worktree listing into read-only entries: each line of the decoded text
 * updates the pending fields, and the local SaveEntry checks and stores the record whenever a
 * blank line, a new worktree line or the end is reached.
 */
namespace Taldenix.Common.Git;

internal static class GitWorktreeList
{
    internal static IReadOnlyList<GitWorktreeEntry> Parse(byte[] output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // A missing final newline counts as truncated output, so empty input fails too.
        if (output.Length is 0 || output[^1] is not 0x0A) { throw new InvalidDataException("Git returned an incomplete worktree inventory."); }
        List<GitWorktreeEntry> entries = [];
        string? path = null, branch = null, head = null;
        var bare = false;
        var lockedState = false;
        foreach (var field in GitPaths.Decode(output).Split('\n'))
        {
            // SaveEntry ignores a record with no path, so repeated blank lines add nothing.
            if (field.Length is 0) { SaveEntry(); continue; }
            if (field.StartsWith("worktree ", StringComparison.Ordinal)) { SaveEntry(); path = field["worktree ".Length..]; }
            else if (field.StartsWith("branch ", StringComparison.Ordinal)) { branch = field["branch ".Length..]; }
            else if (field.StartsWith("HEAD ", StringComparison.Ordinal))
            {
                head = field["HEAD ".Length..];
                // Only 40 or 64 hex characters pass, the lengths of SHA-1 and SHA-256 object ids.
                if ((head.Length != 40 && head.Length != 64) || !head.All(char.IsAsciiHexDigit)) { throw new InvalidDataException("Git returned an invalid worktree commit."); }
            }
            else if (field == "bare") { bare = true; }
            else if (field == "locked" || field.StartsWith("locked ", StringComparison.Ordinal)) { lockedState = true; }
            else if (field != "detached" && field != "prunable" && !field.StartsWith("prunable ", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Git returned an unsupported worktree entry.");
            }
        }
        SaveEntry();
        return entries.AsReadOnly();

        void SaveEntry()
        {
            if (path is null) { return; }
            // Bare entries may omit HEAD, but every other entry needs one.
            if (!Path.IsPathFullyQualified(path) || (!bare && head is null)) { throw new InvalidDataException("Git returned an incomplete worktree entry."); }
            entries.Add(new(path, branch, head is { } value && !value.All(static id => id is '0') ? value : null, bare, lockedState));
            // Resetting keeps one record's values from carrying into the next.
            path = null; branch = null; head = null; bare = false; lockedState = false;
        }
    }
}
