/*
 * Reads files for the viewer from a project, session or worker workspace, and resolves the owner's
 * file scope first on every call. Listings come back in pages of sorted entries, with a count of
 * what is left and the next start index. Text and PDF reads reject non-files and cap the bytes
 * read, and text is decoded to a string. A stream already in hand can be decoded under the same
 * text cap.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.FileViewer.Contracts;

namespace Taldenix.Agent.Plugins.FileViewer;

internal sealed class RemoteFileReads(IFileAccess files) : IRemoteFileReads
{
    private const int PageEntries = 1000;
    private const long TextByteLimit = 8L * 1024 * 1024;
    private const long PdfByteLimit = 256L * 1024 * 1024;

    public async Task<RemoteFileListing> ListAsync(HostScopeTarget owner, string folder,
        int start, CancellationToken cancellationToken)
    {
        // A start past the end is allowed and yields an empty page with nothing remaining.
        ArgumentOutOfRangeException.ThrowIfNegative(start);
        var scope = await ScopeAsync(owner, cancellationToken).ConfigureAwait(false);
        var info = await scope.GetInfoAsync(folder, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("The requested folder is unavailable.");
        var all = await scope.ListAsync(info.Path, cancellationToken).ConfigureAwait(false);
        // Directories sort first because false orders before true, and names then compare
        // case-insensitively.
        var page = all
            .OrderBy(entry => entry.Kind != FileEntryKind.Directory)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Skip(start)
            .Take(PageEntries)
            .Select(entry => new RemoteFileEntry(entry.Name, entry.Path,
                entry.Kind == FileEntryKind.Directory, entry.Size))
            .ToArray();
        // Example: 2500 entries with start 1000 give a 1000-entry page, 500 remaining and next
        // start 2000; start 2000 gives the last 500, 0 remaining and no next start.
        var remaining = Math.Max(0, all.Count - start - page.Length);
        return new RemoteFileListing(info.Path, PathRules.Current.Parent(info.Path),
            page, remaining, remaining == 0 ? null : start + page.Length);
    }

    public async Task<TextContent?> ReadTextAsync(HostScopeTarget owner, string path,
        CancellationToken cancellationToken)
    {
        var scope = await ScopeAsync(owner, cancellationToken).ConfigureAwait(false);
        // A missing path yields null here, whereas the PDF read throws.
        var info = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false); if (info is null) return null;
        RequireFile(info);
        var bytes = await DocumentLoader.ReadDiskAsync(scope, info.Path, info, TextByteLimit,
            "File exceeds the 8 MiB text-view limit.", cancellationToken).ConfigureAwait(false);
        return new TextContent(TextFiles.Decode(bytes));
    }

    public async Task<byte[]> ReadPdfAsync(
        HostScopeTarget owner, string path, CancellationToken cancellationToken)
    {
        var scope = await ScopeAsync(owner, cancellationToken).ConfigureAwait(false);
        var info = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false)
            ?? throw new IOException("The requested file is unavailable.");
        RequireFile(info);
        return await DocumentLoader.ReadDiskAsync(scope, info.Path, info,
            PdfByteLimit, "This PDF is larger than 256 MiB and cannot be shown.",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decodes a caller-supplied stream without resolving a scope, under the same 8 MiB cap.
    /// </summary>
    public async Task<TextContent> DecodeTextAsync(Stream content, CancellationToken cancellationToken)
    {
        var bytes = await DocumentLoader.Bounded(content, TextByteLimit,
            "File exceeds the 8 MiB text-view limit.", cancellationToken).ConfigureAwait(false);
        return new TextContent(TextFiles.Decode(bytes));
    }

    /// <summary>
    /// An unknown owner kind throws before any lookup, and a scope that resolves to null becomes an
    /// IOException.
    /// </summary>
    private async Task<IFileScope> ScopeAsync(HostScopeTarget owner, CancellationToken cancellationToken) =>
        await (owner.Kind switch
        {
            HostScopeKind.Project => files.ForProjectAsync(owner.Id, cancellationToken),
            HostScopeKind.Session => files.ForSessionAsync(owner.Id, cancellationToken),
            HostScopeKind.Worker => files.ForWorkerAsync(owner.Id, cancellationToken),
            _ => throw new ArgumentException("Unknown file owner.", nameof(owner))
        }).ConfigureAwait(false) ?? throw new IOException("The original file workspace is unavailable.");

    private static void RequireFile(FileEntry info)
    {
        // Directories and any other non-file kind are refused with an IOException.
        if (info.Kind != FileEntryKind.File) throw new IOException("Select an ordinary file.");
    }
}
