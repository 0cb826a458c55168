/*
 * Answers a remote parent's requests about files as they stand in Git versions. Integration
 * imports the file read service from the plugin context and hands it, with the link and transfers,
 * to a new GitHandler. HandleAsync picks a branch by message type. Text and PDF reads reply with a
 * file.data message to the sender, carrying the request's id. Comparisons run through the
 * transfers service under the request's transfer id, and Git's result is mapped onto the remote
 * wire types.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Git.Contracts;
using Microsoft.Extensions.Logging;

namespace Taldenix.Agent.Plugins.Remote.Git;

/// <summary>Git's side of the Remote application: answers a parent's file requests, for its own files.</summary>
public sealed class Integration : IRemoteIntegration
{
    public IRemoteParentHandler Create(PluginContext context, RemoteLink link, IRemoteLinkedFiles linkedFiles, IRemoteSignIns signIns, IRemoteTransfers transfers, ILogger logger)
    {
        // Only context is checked, because its Services are used at once.
        ArgumentNullException.ThrowIfNull(context);
        // Answers read through `file.compare`'s reads, the same service the Git UI sits on.
        IRemoteGitFileReads reads = context.Services.Import<IRemoteGitFileReads>("taldenix.git", "file.compare");
        return new GitHandler(reads, link, transfers);
    }
}

/// <summary>What Git answers on its own file's behalf: one version's contents, or two versions compared side by side.</summary>
internal sealed class GitHandler : IRemoteParentHandler, IAsyncDisposable
{
    private readonly IRemoteGitFileReads reads;
    private readonly RemoteLink link;
    private readonly IRemoteTransfers transfers;

    public GitHandler(IRemoteGitFileReads reads, RemoteLink link, IRemoteTransfers transfers)
    {
        this.reads = reads;
        this.link = link;
        this.transfers = transfers;
    }

    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        // Any type other than the three cases fails with ArgumentException, so each request is
        // either answered or thrown back.
        switch (message.Type)
        {
            case "file.text":
                {
                    RemoteFileVersionRead read = message.Read<RemoteFileVersionRead>();
                    // A null text becomes KeyNotFoundException, so a missing file fails the
                    // request instead of replying with empty data.
                    string text = await reads.ReadTextAsync(RemoteOwners.Target(read.Owner), read.Path, Version(read.Version), cancellationToken).ConfigureAwait(false)
                        ?? throw new System.Collections.Generic.KeyNotFoundException("That version has no such file.");
                    // The text goes out as UTF-8 bytes, and read.Index is passed through unchanged
                    // to RemoteFileData.Of.
                    await ChunkAsync(from, message, System.Text.Encoding.UTF8.GetBytes(text), read.Index, cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "file.pdf":
                {
                    RemoteFileVersionRead read = message.Read<RemoteFileVersionRead>();
                    // The PDF bytes are sent as returned, with no null check or conversion.
                    byte[] content = await reads.ReadPdfAsync(RemoteOwners.Target(read.Owner), read.Path, Version(read.Version), cancellationToken).ConfigureAwait(false);
                    await ChunkAsync(from, message, content, read.Index, cancellationToken).ConfigureAwait(false);
                    break;
                }
            case "file.compare":
                {
                    RemoteFileCompare read = message.Read<RemoteFileCompare>();
                    // The comparison runs inside the callback, on the token the transfers service
                    // supplies, and its mapped result is what gets sent.
                    await transfers.SendAsync(from, message, read.TransferId, async token =>
                    {
                        // Both names go through Version. For example, null reads the worktree,
                        // "commit:main" reads commit "main", and a bare "commit:" or any other
                        // name throws before Git is asked.
                        Taldenix.Git.Contracts.RemoteFileComparison comparison = await reads.CompareAsync(RemoteOwners.Target(read.Owner), read.Path, Version(read.Content), Version(read.Baseline), token).ConfigureAwait(false);
                        return Comparison(comparison);
                    }, cancellationToken).ConfigureAwait(false);
                    break;
                }
            default:
                throw new ArgumentException($"The request type {message.Type} is not a Git request.");
        }
    }

    /// <summary>
    /// The handler holds nothing of its own to release, so disposal completes at once.
    /// </summary>
    public System.Threading.Tasks.ValueTask DisposeAsync() => System.Threading.Tasks.ValueTask.CompletedTask;

    /// <summary>Reads a version by name: worktree (also when no name is given), index, or commit:&lt;ref&gt;; an unrecognised name fails the request.</summary>
    internal static FileVersion Version(string version) => version switch
    {
        "worktree" or null => new FileVersion("worktree", null),
        "index" => new FileVersion("index", null),
        _ when version.StartsWith("commit:", StringComparison.Ordinal) && version.Length > "commit:".Length => new FileVersion("commit", version["commit:".Length..]),
        _ => throw new ArgumentException($"{version} is not a version: use worktree, index or commit:<ref>."),
    };

    /// <summary>Packs Git's comparison onto the wire shape; no core types cross.</summary>
    private static Taldenix.Agent.Remote.RemoteFileComparison Comparison(Taldenix.Git.Contracts.RemoteFileComparison comparison) => new(
        comparison.BeforeLabel, comparison.AfterLabel, comparison.BeforeAbsent, comparison.AfterAbsent,
        comparison.Hunks.Select(Hunk).ToArray());

    /// <summary>
    /// Counts and line numbers are copied unchanged, while each line's Kind and Ending enums travel
    /// as their ToString names.
    /// </summary>
    private static RemoteDiffHunk Hunk(DiffHunk hunk) => new(
        hunk.OldStartLine, hunk.OldCount, hunk.NewStartLine, hunk.NewCount,
        hunk.Lines.Select(line => new RemoteDiffLine(line.Kind.ToString(), line.Text, line.Ending.ToString(), line.OldLine, line.NewLine)).ToArray());

    /// <summary>Answers the request with the content as file.data.</summary>
    private Task ChunkAsync(string to, RemoteMessage request, byte[] content, int index, CancellationToken cancellationToken) =>
        link.SendAsync(to, "file.data", RemoteFileData.Of(content, index), request.Id, cancellationToken);
}
