/*
 * Resolves which file area a requested file belongs to and loads that file for the viewer, either
 * as decoded text or as an opened PDF. ScopeAsync turns a file origin into a file scope, and both
 * CanShowAsync and LoadAsync call it before touching the file. LoadAsync resolves the path against
 * the scope's working directory, chooses source or preview mode, and passes PDFs to LoadPdfAsync.
 * Both load paths read bytes through ReadDiskAsync, which caps the size through Bounded and then
 * checks size and modification time again, so a file that changes during the read is rejected.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Pdf;
using Taldenix.FileViewer.Contracts;

namespace Taldenix.Agent.Plugins.FileViewer;

public sealed class DocumentLoader
{
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes; the L suffix keeps the product in long. It serves
    /// both as the metadata check and as the streaming cap.
    /// </summary>
    public const long MaximumPdfBytes = 256L * 1024 * 1024;
    private const string TooLarge = "This PDF is larger than 256 MiB and cannot be shown.";
    private const string Unavailable = "The requested file is unavailable.";
    private IFileAccess files;
    private ViewerPreferences preferences;
    private IPdfEngine pdf;
    private ISessionManager sessions;

    public DocumentLoader(IFileAccess files, ViewerPreferences preferences, IPdfEngine pdf, ISessionManager sessions)
    {
        this.files = files;
        this.preferences = preferences;
        this.pdf = pdf;
        this.sessions = sessions;
    }
    /// <summary>
    /// Project origins map directly to a project scope, while conversation origins need a session
    /// lookup first. It returns null when no session exists for the owner id, and throws for any
    /// other origin type. Worker sessions get a worker scope and all other kinds get a session
    /// scope.
    /// </summary>
    public async Task<IFileScope?> ScopeAsync(FileOrigin origin, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(origin);
        if (origin is ProjectFileOrigin project)
            return await files.ForProjectAsync(project.ProjectId, cancellationToken).ConfigureAwait(false);
        if (origin is not ConversationFileOrigin conversation)
            throw new ArgumentException("Unknown file origin.", nameof(origin));
        SessionSnapshot? snapshot = await sessions.GetSessionAsync(conversation.Owner.Id, cancellationToken).ConfigureAwait(false);
        if (snapshot is null)
            return null;
        return snapshot.Kind == ConversationKind.Worker
            ? await files.ForWorkerAsync(conversation.Owner.Id, cancellationToken).ConfigureAwait(false)
            : await files.ForSessionAsync(conversation.Owner.Id, cancellationToken).ConfigureAwait(false);
    }
    public async Task<bool> CanShowAsync(FileOrigin origin, string path, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Paths recognised as PDF report true before any scope lookup or file access.
        if (PreviewKinds.Of(path) is PreviewKind.Pdf)
            return true;
        IFileScope scope = await ScopeAsync(origin, cancellationToken).ConfigureAwait(false) ??
            throw new IOException("The original file workspace is unavailable.");
        FileEntry info = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false) ?? throw new IOException(Unavailable);
        // Directories and files over 8 MiB (8,388,608 bytes) report false instead of throwing. The
        // scope's own info.Path is what gets opened.
        if (info.Kind is not FileEntryKind.File || info.Size > 8L * 1024 * 1024)
            return false;
        using MemoryStream bytes = new();
        await using (Stream stream = await scope.OpenReadAsync(info.Path, cancellationToken).ConfigureAwait(false))
        {
            await stream.CopyToAsync(bytes, cancellationToken).ConfigureAwait(false);
        }
        try
        {
            // GetBuffer can be longer than the written data, so it is sliced to Length. The
            // decoded text is thrown away; the answer depends only on whether Decode throws
            // IOException, and other exception types propagate.
            TextFiles.Decode(bytes.GetBuffer().AsSpan(0, (int)bytes.Length));
            return true;
        }
        catch (IOException) { return false; }
    }
    public async Task<LoadedDocument> LoadAsync(FileOpenRequest request, string? password, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Path);
        // A null Line means no location was requested, while zero or a negative value is rejected.
        if (request.Line is < 1)
            throw new ArgumentException("Invalid file location.", nameof(request));
        IFileScope scope = await ScopeAsync(request.Origin, cancellationToken).ConfigureAwait(false) ??
            throw new IOException("The original file workspace is unavailable.");
        FileScopeSnapshot snapshot = await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        string workspace = snapshot.WorkingDirectory ?? throw new IOException("The file owner has no working directory.");
        // A relative path is combined with the workspace, for example "docs/a.md" with "/w"
        // becomes "/w/docs/a.md"; an absolute path stays as given.
        string path = Path.GetFullPath(request.Path, workspace);
        FileEntry info = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false) ??
            throw new IOException(Unavailable);
        // The path reported by the scope replaces the computed one, so the identity, reads and
        // returned request all use the same form.
        path = info.Path;
        if (info.Kind is not FileEntryKind.File)
            throw new IOException("Select an ordinary file.");
        PreviewKind? kind = PreviewKinds.Of(path);
        FileIdentity identity = new(request.Origin, workspace, path, Path.GetRelativePath(workspace, path));
        if (kind is PreviewKind.Pdf)
            return await LoadPdfAsync(request, scope, identity, info, password, cancellationToken).ConfigureAwait(false);
        if (request.Mode == FileViewMode.Preview && kind is null)
            throw new ArgumentException("Preview is available only for Markdown and PDF files.", nameof(request));
        // In the default mode, a requested line forces source so that the line can be shown.
        // Otherwise the stored preference for the path applies, and failing that Markdown opens in
        // preview while everything else opens in source.
        string preferred = request.Mode switch
        {
            FileViewMode.Source => "source",
            FileViewMode.Preview => "preview",
            _ => request.Line is not null
                ? "source"
                : await preferences.ReadAsync(path, cancellationToken).ConfigureAwait(false) ??
                  (kind == PreviewKind.Markdown ? "preview" : "source")
        };
        // The text is read under the 8 MiB cap, and any IOException from Decode for content that
        // cannot be decoded reaches the caller.
        TextContent text = new(TextFiles.Decode(
            await ReadDiskAsync(scope, path, info, 8L * 1024 * 1024,
                "File exceeds the 8 MiB text-view limit.", cancellationToken).ConfigureAwait(false)));
        // The request comes back with the resolved path, and the extension is lowercased, for
        // example ".MD" becomes ".md". The two nulls mean no PDF load and no warning.
        return new LoadedDocument(request with { Path = path },
            new ViewerContext(identity, text, request.Line, Path.GetExtension(path).ToLowerInvariant()),
            preferred, null, null);
    }
    private async Task<LoadedDocument> LoadPdfAsync(FileOpenRequest request, IFileScope scope, FileIdentity identity,
        FileEntry info, string? password, CancellationToken cancellationToken)
    {
        if (!pdf.IsAvailable)
            throw new IOException("PDF preview is not available on this operating system.");
        if (request.Mode == FileViewMode.Source)
            throw new ArgumentException("PDF files open only in Preview.", nameof(request));
        if (request.Line is not null)
            throw new ArgumentException("Use page for PDF files.", nameof(request));
        // Checking metadata first avoids reading an oversized file at all; Bounded applies the
        // same limit again in case the file grows during the read.
        if (info.Size > MaximumPdfBytes)
            throw new IOException(TooLarge);
        byte[] data = await ReadDiskAsync(scope, identity.Path, info, MaximumPdfBytes, TooLarge, cancellationToken).ConfigureAwait(false);
        PdfOpenResult opened = await pdf.OpenAsync(data, password, cancellationToken).ConfigureAwait(false);
        // The document is wrapped together with the password, and the engine status is kept even
        // when no document was produced.
        PdfLoad load = new(opened.Status, opened.Document is null ? null : new OpenPdf(opened.Document, password));
        try
        {
            string? warning = null;
            // Requested pages are 1-based and positions are 0-based, so page 3 of 10 becomes index
            // 2. Page 12 of 10 leaves the position unchanged and sets a warning instead.
            if (load.Document is { } open && request.Page is { } page)
            {
                int count = open.Document.Pages.Count;
                if (page >= 1 && page <= count)
                    open.Position = open.Position with { Page = page - 1 };
                else
                    warning = $"Page {page} is outside 1 to {count}; opened at page 1.";
            }
            return new LoadedDocument(request with { Path = identity.Path },
                new ViewerContext(identity, null, null, ".pdf"), "preview", load, warning);
        }
        catch (Exception exception)
        {
            // The opened document never reaches the caller on failure, so it is disposed here, and
            // the exception is then rethrown with its original stack trace.
            if (load.Document is { } open)
                await open.DisposeAsync().ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(exception).Throw();
            // Never reached, because Throw always throws.
            throw;
        }
    }
    /// <summary>
    /// The info snapshot taken before reading is compared with fresh metadata afterwards. For
    /// example, a file of 1000 bytes that grows to 1200 while being read, or that disappears,
    /// raises the "changed" error.
    /// </summary>
    internal static async Task<byte[]> ReadDiskAsync(IFileScope scope, string file, FileEntry info, long maximum, string tooLarge, CancellationToken cancellationToken)
    {
        byte[] bytes;
        await using (Stream stream = await scope.OpenReadAsync(file, cancellationToken).ConfigureAwait(false))
        {
            bytes = await Bounded(stream, maximum, tooLarge, cancellationToken).ConfigureAwait(false);
        }
        FileEntry? current = await scope.GetInfoAsync(file, cancellationToken).ConfigureAwait(false);
        if (current is null || current.Size != info.Size || current.LastModifiedUtc != info.LastModifiedUtc)
            throw new IOException("The file changed while reading. Refresh to try again.");
        return bytes;
    }
    /// <summary>
    /// Reads in 81,920-byte chunks and checks each one before writing it, so the output never
    /// exceeds maximum and a file of exactly maximum bytes is allowed. With maximum 100, chunks of
    /// 80 then 30 give 110 and throw. An empty stream returns an empty array.
    /// </summary>
    internal static async Task<byte[]> Bounded(Stream stream, long maximum, string tooLarge, CancellationToken cancellationToken)
    {
        using MemoryStream output = new();
        byte[] buffer = new byte[81920];
        for (int count; (count = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
        {
            if (output.Length + count > maximum)
                throw new IOException(tooLarge);
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
}
