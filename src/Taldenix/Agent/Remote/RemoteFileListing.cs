using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Remote
{
    /// <summary>
    /// One entry in a remote directory listing.
    /// </summary>
    public sealed record RemoteFileEntry(string Name, string Path, bool Folder, long? Length);

    /// <summary>
    /// A request for a single stored version of one file.
    /// </summary>
    public sealed record RemoteFileVersionRead(RemoteOwner Owner, string Path, string Version, int Index);

    /// <summary>
    /// A request to compare the given content of one file with a baseline.
    /// </summary>
    public sealed record RemoteFileCompare(RemoteOwner Owner, string Path, string Content, string? Baseline, Guid TransferId);

    /// <summary>The result of comparing two versions of a file.</summary>
    public sealed record RemoteFileComparison(string BeforeLabel, string AfterLabel, bool BeforeAbsent, bool AfterAbsent, IReadOnlyList<RemoteDiffHunk> Hunks);

    /// <summary>One hunk of a rendered comparison.</summary>
    public sealed record RemoteDiffHunk(int OldStartLine, int OldCount, int NewStartLine, int NewCount, IReadOnlyList<RemoteDiffLine> Lines);

    /// <summary>One line of a rendered comparison.</summary>
    public sealed record RemoteDiffLine(string Kind, string Text, string Ending, int? OldLine, int? NewLine);
}
