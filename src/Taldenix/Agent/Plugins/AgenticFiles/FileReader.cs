using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticFiles;

// Files_Read: ranged text, BOM aware encodings, content hash, PDF binary part with per response limit and
// tool local failures. A failure names its argument and ends with how to continue.
internal sealed class FileReader(PdfLimit pdf, AgentToolExecutionContext context)
{
    private PdfLimit pdfLimit = pdf;
    private AgentToolExecutionContext toolContext = context;
    private const string PdfMediaType = "application/pdf";

    // One read per distinct file per response, whatever the number of requests naming it.
    private readonly Dictionary<string, OpenedRead> files = new(StringComparer.Ordinal);
    // The per response PDF budget: the Largest PDF setting read once per response, and the bytes returned
    // so far toward it.
    private long? pdfCap;
    /// <summary>
    /// Bytes of PDFs already returned in this response; it only grows, and only when a PDF is
    /// actually added.
    /// </summary>
    private long pdfTotal;

    /// <summary>
    /// With single set, every request writes to the shared result instead of an item of its own.
    /// </summary>
    public async Task ReadAsync(IReadOnlyList<FileReadRequest> requests, ToolResultBuilder result, bool single, CancellationToken cancellationToken)
    {
        // Path checks run up front, before any file is opened or any result builds. A request for a
        // folder is refused here too.
        var paths = new CanonicalPath?[requests.Count];
        var problems = new ToolDiagnostic?[requests.Count];
        for (var index = 0; index < requests.Count; index++)
            (paths[index], problems[index]) = await CanonicalPath.ResolveCheckedAsync(toolContext, requests[index].Field, requests[index].Target, ToolEffect.FileSystemRead, cancellationToken).ConfigureAwait(false);

        // Only requests that passed the path checks are classified; one already refused keeps its
        // first problem.
        for (var index = 0; index < requests.Count; index++)
            if (paths[index] is { } resolved)
                problems[index] = Kind(requests[index], resolved);

        for (var index = 0; index < requests.Count; index++)
        {
            var request = requests[index];
            var item = single ? null : result.AddItem(request.Target);
            var outcome = new Outcome(result, item);
            if (problems[index] is { } refused)
            {
                outcome.Problem(refused);
                continue;
            }

            // Not null here, because a request whose path failed to resolve always has a problem
            // recorded.
            var path = paths[index]!;
            if (!files.TryGetValue(path.Path, out var read))
            {
                // This and all later requests naming this file, and not refused, share its one read.
                var sharing = Enumerable.Range(index, requests.Count - index).Where(other => problems[other] == null && StringComparer.Ordinal.Equals(paths[other]!.Path, path.Path)).Select(other => requests[other]).ToList();
                // The first request that names a file opens it with the ranges of every later
                // request sharing it, so the one scan serves them all.
                read = await OpenAsync(request, path, sharing, result.MaxBytes, cancellationToken).ConfigureAwait(false);
                files.Add(path.Path, read);
            }

            // A failed or refused read is reported again on every request that shares it.
            if (read.Problem is { } failure)
                outcome.Problem(failure);
            else if (read.Pdf)
                await AddPdfAsync(request, path, read, outcome, cancellationToken).ConfigureAwait(false);
            else
                AddText(request, path.Path, read.Text!, outcome);
        }
    }

    // Directories are refused before any file I/O so a folder never reaches a read. A folder gets no exception, only
    // the wording saying what is missing.
    private static ToolDiagnostic? Kind(FileReadRequest request, CanonicalPath path) => path.Entry?.Kind switch
    {
        null => ToolErrors.Missing(request.Target),
        // A regular file, so the read continues.
        FileEntryKind.File => null,
        FileEntryKind.Directory => ToolErrors.InvalidInput(request.Field, "names a folder, not a file"),
        _ => ToolErrors.InvalidInput(request.Field, "is not a regular file"),
    };

    private static readonly ToolText PdfRecovery = ToolText.Literal("Ask the user to raise Largest PDF in the Files settings, or read fewer PDFs in one call.");

    // The read of one prepared location happened once; responses name that read per item.
    private sealed class OpenedRead
    {
        public OpenedRead(ToolDiagnostic problem) => Problem = problem;
        public OpenedRead(TextScan text) => Text = text;
        public OpenedRead(long size, byte[] bytes)
        { Pdf = true; PdfSize = size; PdfBytes = bytes; }

        public ToolDiagnostic? Problem { get; }
        public TextScan? Text { get; }
        public bool Pdf { get; }
        public long PdfSize { get; }
        public byte[]? PdfBytes { get; }
    }

    // Where a read's data, diagnostic and heading go: the shared result for a single request, or the request's own item.
    private sealed class Outcome(ToolResultBuilder result, ToolResultItem? item)
    {
        private ToolResultBuilder resultBuilder = result;
        private ToolResultItem? resultItem = item;

        public ToolResultBuilder Result => resultBuilder;
        public JsonObject Data => resultItem?.Data ?? resultBuilder.Data;

        public void Problem(ToolDiagnostic problem)
        {
            if (resultItem == null) resultBuilder.Diagnostic = problem;
            else resultItem.Diagnostic = problem;
        }

        // The output limit wording.
        public void Limited()
        {
            if (resultItem != null) resultItem.Diagnostic = ToolErrors.OutputLimit();
        }

        public void Heading(string summary)
        {
            if (resultItem == null) resultBuilder.AddLine("File: " + summary);
            else resultItem.Summary = summary;
        }
    }

    private async Task<OpenedRead> OpenAsync(FileReadRequest request, CanonicalPath path, IReadOnlyList<FileReadRequest> sharing, int maxBytes, CancellationToken cancellationToken)
    {
        OpenedFile handle;
        try { handle = await OpenedFile.OpenAsync(toolContext.Files, path.Path, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (FilesServices.ReadFailure(exception, request.Target) is { } failure)
        { return new OpenedRead(failure); }

        await using (handle.ConfigureAwait(false))
        {
            try
            {
                if (handle.IsPdf)
                {
                    // A missing entry size counts as zero, so the PDF is never refused before its
                    // bytes are read.
                    var size = path.Entry?.Size ?? 0;
                    // Null bytes mean the PDF was over the budget; AddPdfAsync reports it as too
                    // large.
                    var bytes = await PdfBytesAsync(handle, path, cancellationToken).ConfigureAwait(false);
                    return new OpenedRead(size, bytes);
                }

                var encoding = handle.Encoding;
                // A null encoding means the file is not decodable text and not a PDF.
                if (encoding == null)
                    return new OpenedRead(FileReader.UnsupportedFormat(request.Target));

                // Each sharing request gets its line range, bounded by the output limit, before the one scan of the
                // file.
                foreach (var each in sharing)
                    each.Range = new LineRange(each.Offset, each.Limit, maxBytes);

                // The sink gets every sharing range at once, so the file is decoded only once.
                var scan = await TextScanner.ScanAsync(handle, encoding.Value, new RangeSink([.. sharing.Select(each => each.Range)]), cancellationToken).ConfigureAwait(false);
                return new OpenedRead(scan);
            }
            catch (DecoderFallbackException) { return new OpenedRead(FileReader.UnsupportedFormat(request.Target)); }
            catch (Exception exception) when (FilesServices.ReadFailure(exception, request.Target) is { } failure) { return new OpenedRead(failure); }
        }
    }

    // A PDF over the remaining Largest PDF budget is refused before its bytes are read, and the read
    // itself is bounded by that budget.
    private async Task<byte[]?> PdfBytesAsync(OpenedFile file, CanonicalPath path, CancellationToken cancellationToken)
    {
        var remaining = await RoomAsync(cancellationToken).ConfigureAwait(false);
        var size = path.Entry?.Size ?? 0;
        // With 500 bytes remaining, a 600 byte PDF returns null and is never read.
        return size > remaining ? null : await file.ReadAllAsync(remaining, size, cancellationToken).ConfigureAwait(false);
    }

    // The remaining budget read once per response from the user setting.
    private async ValueTask<long> RoomAsync(CancellationToken cancellationToken)
    {
        // The setting is read on the first PDF only; later PDFs in the response reuse it.
        pdfCap ??= await pdfLimit.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Clamped at zero, so a lowered setting never yields a negative room.
        return Math.Max(0, pdfCap.Value - pdfTotal);
    }

    private async Task AddPdfAsync(FileReadRequest request, CanonicalPath path, OpenedRead read, Outcome outcome, CancellationToken cancellationToken)
    {
        // The room is checked again at add time, since earlier requests may have used up the
        // budget after this read happened.
        var cap = await RoomAsync(cancellationToken).ConfigureAwait(false);
        var data = outcome.Data;
        data["canonicalPath"] = path.Path;
        data["kind"] = "pdf";
        data["encoding"] = null;
        // For example, with a cap of 1000 and 700 already returned, a shared 400 byte read is
        // refused here, even if it fitted when it was opened.
        if (read.PdfBytes is not { } bytes || bytes.Length > cap)
        {
            // The awareness data records the size so the model can reason about the limit; the SHA256
            // is omitted because no bytes came back.
            data["sha256"] = null;
            // The larger of the entry size and the byte count, so the reported size is never zero
            // when bytes were read.
            data["size"] = Math.Max(read.PdfSize, read.PdfBytes?.Length ?? 0);
            // pdfCap is set here, because RoomAsync ran just above.
            outcome.Problem(ToolErrors.TooLarge(request.Target, $"{ByteSize.Format(pdfCap!.Value)} Largest PDF (pdfMaxBytes)") with { Recovery = PdfRecovery });
            return;
        }

        // Only PDFs actually returned count toward the budget.
        pdfTotal += bytes.Length;
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        data["sha256"] = sha256;
        data["size"] = (long)bytes.Length;
        outcome.Heading(string.Create(CultureInfo.InvariantCulture, $"{path.Path} (pdf; {bytes.Length} bytes; sha256 {sha256})"));
        outcome.Result.AddContent(new ToolBinaryContent(ToolBinaryKind.Document, PdfMediaType, bytes, Path.GetFileName(path.Path)));
        outcome.Result.AddLine("The PDF follows as a document part.");
    }

    private static void AddText(FileReadRequest request, string canonicalPath, TextScan scan, Outcome outcome)
    {
        // The hash covers the full file content, never the requested range.
        var data = outcome.Data;
        data["canonicalPath"] = canonicalPath;
        data["sha256"] = scan.Sha256;
        data["kind"] = "text";
        data["encoding"] = TextFileCodec.Name(scan.Encoding);
        data["size"] = scan.Size;
        outcome.Heading(string.Create(CultureInfo.InvariantCulture, $"{canonicalPath} ({TextFileCodec.Name(scan.Encoding)}; {scan.Size} bytes; sha256 {scan.Sha256})"));
        // AddTo returns true when the output limit cut the range short.
        if (request.Range.AddTo(outcome.Result, data, scan.Lines))
            outcome.Limited();
    }

    // A file that does not decode as text is refused as an unsupported format the model can recover from.
    private static ToolDiagnostic UnsupportedFormat(string target) => ToolErrors.UnsupportedFormat(target) with { Status = ToolStatus.Refused };
}
