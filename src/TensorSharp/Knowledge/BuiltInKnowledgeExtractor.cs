/*
 * Turns a file into indexed knowledge segments, choosing a path by lower-cased file extension.
 * PDFs get per-page text plus optional OCR through a page extractor, and Office files go to
 * OfficeKnowledgeText. Known text formats are decoded as strict UTF-8 and split as lines, tables,
 * JSON records or subtitle cues. Anything else is handed to an optional media extractor or
 * recorded as metadata only. Every built-in path ends in Complete, which enforces the segment and
 * character limits from KnowledgeOptions and picks the document status, and ExtractAsync makes
 * sure each result carries an extractor id.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace TensorSharp.Knowledge;

public sealed class BuiltInKnowledgeExtractor : IKnowledgeExtractor
{
    private readonly KnowledgeOptions _options;
    private readonly IKnowledgeExtractor? _media;
    private readonly IKnowledgePdfPageExtractor? _pdfPages;
    /// <summary>
    /// Extensions read as text, with lookups that ignore case. .json, .csv/.tsv, .jsonl/.ndjson,
    /// .srt/.vtt, .md/.markdown and .html/.htm get their own handling in ExtractCoreAsync; the rest
    /// are split as plain lines.
    /// </summary>
    private static readonly HashSet<string> TextExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".txt",".md",".markdown",".log",".cs",".py",".js",".ts",".tsx",".jsx",
            ".java",".c",".cpp",".h",".rs",".go",".sql",".yaml",".yml",".toml",".ini",
            ".xml",".sh",".ps1",".tex",".rst",".json",".jsonl",".ndjson",".csv",
            ".tsv",".srt",".vtt",".html",".htm",
        };

    /// <summary>
    /// Options default when null, and both extractors are optional; a missing one later leads to
    /// metadata-only results or pages listed without OCR text. The limits are checked once here, so
    /// a bad option fails at construction.
    /// </summary>
    public BuiltInKnowledgeExtractor(
        KnowledgeOptions? options = null,
        IKnowledgeExtractor? mediaExtractor = null,
        IKnowledgePdfPageExtractor? pdfPageExtractor = null)
    {
        _options = options ?? new KnowledgeOptions();
        _media = mediaExtractor;
        _pdfPages = pdfPageExtractor;
        if (_options.MaxPdfOcrPages is < 0 or > 4096 ||
            _options.MaxPdfPagePixels is < 65536 or > 64_000_000 ||
            _options.MaxPdfEmbeddedImagePixels is < 1 or > 256_000_000 ||
            _options.PdfOcrPageTimeoutSeconds is < 1 or > 600)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "PDF OCR page, pixel and time limits are outside supported bounds.");
        }
    }

    /// <summary>
    /// Keeps an extractor id chosen by the inner path, such as the PDF path or the media extractor,
    /// and otherwise stamps the generic managed-documents id.
    /// </summary>
    public async Task<KnowledgeExtraction> ExtractAsync(
        KnowledgeExtractionContext context,
        CancellationToken cancellationToken = default)
    {
        var extraction = await ExtractCoreAsync(context, cancellationToken).ConfigureAwait(false);
        return extraction with
        {
            ExtractorId = extraction.ExtractorId ?? "tensorsharp-managed-documents-v1",
        };
    }

    /// <summary>
    /// Route order matters: .pdf and Office extensions are handled before the text-extension test.
    /// A file with no extension still counts as text when its content type starts with text/. Any
    /// other extension goes to the media extractor, or yields a metadata-only result when none was
    /// supplied.
    /// </summary>
    private async Task<KnowledgeExtraction> ExtractCoreAsync(
        KnowledgeExtractionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Path.GetExtension keeps the dot, and lowercasing makes a name like Report.PDF take the
        // PDF path.
        string extension = Path.GetExtension(context.FileName).ToLowerInvariant();
        if (extension == ".pdf")
        {
            return await ExtractPdfAsync(context, cancellationToken).ConfigureAwait(false);
        }
        if (extension is ".docx" or ".pptx" or ".xlsx")
        {
            // Materialized to a list because Complete counts and sums the segments.
            var segments = OfficeKnowledgeText.ExtractSegments(
                    context.FilePath,
                    extension,
                    _options.MaxExtractedCharacters,
                    _options.MaxSegments,
                    cancellationToken)
                .ToList();
            // Office results always carry one format warning, so Complete reports any non-empty
            // Office result as PartiallyReadable.
            string warning = extension switch
            {
                ".docx" => "DOCX text, tables and referenced notes extracted. Pagination, embedded images and layout are not rendered.",
                ".xlsx" => "Cell coordinates and cached values extracted. Formulas are not recalculated; charts and images are not interpreted.",
                _ => "Slide text extracted in presentation order. Images, charts, speaker notes and layout are not interpreted.",
            };
            return Complete(segments, new[] { warning });
        }
        if (!TextExtensions.Contains(extension) &&
            !(extension.Length == 0 &&
              (context.ContentType?.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            return _media is null
                ? MetadataOnly("No content extractor is available for this format. The original is preserved; load a compatible media model or configure an extractor and reindex.")
                : await _media.ExtractAsync(context, cancellationToken).ConfigureAwait(false);
        }
        // Every remaining format, HTML and JSON included, is first decoded whole as text, which
        // also applies the character limit and the binary check.
        string text = await ReadTextAsync(context.FilePath, cancellationToken).ConfigureAwait(false);
        if (extension is ".srt" or ".vtt")
        {
            return ExtractSubtitles(text, cancellationToken);
        }
        if (extension is ".csv" or ".tsv")
        {
            return ExtractTable(text, extension == ".csv" ? ',' : '\t', cancellationToken);
        }
        if (extension is ".jsonl" or ".ndjson")
        {
            return ExtractJsonLines(text, cancellationToken);
        }
        // Parsing validates the whole file, so malformed JSON throws. Only a top-level array is
        // split, one segment per element with a 1-based Row and a $[index] label; for example, the
        // third element gets Row 3 and label $[2]. Objects and scalars fall through to plain line
        // splitting.
        if (extension == ".json")
        {
            using JsonDocument document = JsonDocument.Parse(text, new() { MaxDepth = 64 });
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                return Complete(document.RootElement.EnumerateArray().Select((item, index) =>
                    new KnowledgeSegment(
                        item.GetRawText(),
                        new KnowledgeLocation { Row = index + 1, Label = $"$[{index}]" },
                        "table")).ToList());
            }
        }
        if (extension is ".html" or ".htm")
        {
            // Script, style and noscript elements are dropped with their content first, so their
            // code never reaches the later tag stripping as text. Each regex has a one-second
            // timeout.
            text = Regex.Replace(
                text,
                "<(script|style|noscript)\\b[^>]*>.*?</\\1\\s*>",
                "",
                RegexOptions.IgnoreCase | RegexOptions.Singleline,
                TimeSpan.FromSeconds(1));
            // Block-level tags become newlines, so paragraphs, list items and rows stay on
            // separate lines for ExtractLines.
            text = Regex.Replace(
                text,
                "</?(?:p|div|br|li|tr|h[1-6])\\b[^>]*>",
                "\n",
                RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));
            // Remaining tags become spaces before entity decoding. Decoding last keeps encoded
            // text such as &lt;b&gt; as literal characters, so it is not stripped as a tag.
            text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " ", RegexOptions.None, TimeSpan.FromSeconds(1)));
        }
        // Only Markdown gets heading-based sections; HTML and non-array JSON are split by size
        // alone.
        return ExtractLines(text, extension is ".md" or ".markdown", cancellationToken);
    }

    public static KnowledgeExtraction MetadataOnly(string warning) =>
        new()
        {
            Status = KnowledgeDocumentStatus.MetadataOnly,
            Warnings = new[] { warning },
        };

    /// <summary>
    /// Decodes as UTF-8 that throws on invalid bytes, though a byte-order mark can switch the
    /// encoding. Reads in 8192-character chunks and checks the limit before appending, so an
    /// oversized file fails before it is held in full. A NUL character in any chunk marks the file
    /// as binary. Line endings are normalized to \n, so CRLF, CR and LF files split into the same
    /// line numbers.
    /// </summary>
    private async Task<string> ReadTextAsync(string path, CancellationToken ct)
    {
        using var stream = File.OpenRead(path);
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
        var output = new StringBuilder();
        char[] buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            if (output.Length + read > _options.MaxExtractedCharacters)
            {
                throw new KnowledgeLimitException("Extracted text exceeds the configured character limit; split the file.");
            }
            if (buffer.AsSpan(0, read).Contains('\0'))
            {
                throw new InvalidDataException("The file contains binary data, not text.");
            }
            output.Append(buffer, 0, read);
        }
        return output.ToString().Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>
    /// Final gate for every built-in path: more than MaxSegments segments, or more than
    /// MaxExtractedCharacters of text in total, throws. Status is MetadataOnly with no segments,
    /// PartiallyReadable when any warning was passed, and Ready otherwise. The "no readable text"
    /// warning is added only when the caller passed no warnings.
    /// </summary>
    private KnowledgeExtraction Complete(
        List<KnowledgeSegment> segments,
        IReadOnlyList<string>? warnings = null)
    {
        if (segments.Count > _options.MaxSegments ||
            segments.Sum(x => (long)x.Text.Length) > _options.MaxExtractedCharacters)
        {
            throw new KnowledgeLimitException("Extracted content exceeds the configured segment or character limit; split the file.");
        }
        return new KnowledgeExtraction
        {
            Segments = segments,
            Status = segments.Count == 0
                ? KnowledgeDocumentStatus.MetadataOnly
                : warnings is { Count: > 0 }
                    ? KnowledgeDocumentStatus.PartiallyReadable
                    : KnowledgeDocumentStatus.Ready,
            Warnings = warnings ?? (segments.Count == 0
                ? new[] { "The file has no readable text." }
                : Array.Empty<string>()),
        };
    }

    /// <summary>
    /// Groups lines into blocks tracked by 1-based start and end lines. A new block starts at each
    /// Markdown heading (one to six # characters, then whitespace) or once the block reaches four
    /// times ChunkCharacters. The size check runs before a line is appended, so a block can overrun
    /// by one line.
    /// </summary>
    private KnowledgeExtraction ExtractLines(string text, bool markdown, CancellationToken ct)
    {
        var segments = new List<KnowledgeSegment>();
        string? section = null;
        var block = new StringBuilder();
        int start = 1;
        // Whitespace-only blocks are discarded, but the buffer is always cleared so the next block
        // starts empty.
        void Flush(int end)
        {
            if (block.Length > 0 && !string.IsNullOrWhiteSpace(block.ToString()))
            {
                segments.Add(new KnowledgeSegment(
                    block.ToString().TrimEnd(),
                    new KnowledgeLocation { StartLine = start, EndLine = end, Section = section },
                    "text"));
            }
            block.Clear();
        }
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            bool heading = markdown && Regex.IsMatch(lines[i], "^#{1,6}\\s", RegexOptions.None, TimeSpan.FromSeconds(1));
            if (heading || block.Length >= _options.ChunkCharacters * 4)
            {
                Flush(i);
                start = i + 1;
            }
            if (heading)
            {
                // Section changes after the flush, so the closed block keeps the old section and
                // the heading line opens the new one.
                section = lines[i].TrimStart('#', ' ');
            }
            block.AppendLine(lines[i]);
        }
        // lines.Length is the last 1-based line. A trailing newline leaves an empty final element,
        // which the whitespace check drops.
        Flush(lines.Length);
        return Complete(segments);
    }

    /// <summary>
    /// Each non-blank line must be a complete JSON value at most 64 levels deep; otherwise
    /// JsonDocument.Parse throws and the whole file fails. Blank lines are skipped but still
    /// counted, so Row, StartLine and EndLine match physical line numbers.
    /// </summary>
    private KnowledgeExtraction ExtractJsonLines(string text, CancellationToken ct)
    {
        var segments = new List<KnowledgeSegment>();
        int line = 0;
        foreach (string raw in text.Split('\n'))
        {
            ct.ThrowIfCancellationRequested();
            line++;
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            using var document = JsonDocument.Parse(raw, new() { MaxDepth = 64 });
            segments.Add(new KnowledgeSegment(
                raw,
                new KnowledgeLocation { Row = line, StartLine = line, EndLine = line },
                "table"));
            // Stops early on large files; Complete checks the count again at the end.
            if (segments.Count > _options.MaxSegments) throw new KnowledgeLimitException("Too many JSON records.");
        }
        return Complete(segments);
    }

    /// <summary>
    /// Parses CSV or TSV with a character state machine. Quoted fields may contain separators,
    /// newlines and doubled quotes ("" becomes "). A quote inside an unquoted field, or any text
    /// right after a closing quote, throws. The first record supplies the headers, and each later
    /// non-empty record becomes one segment of "header: cell" pairs joined by " | ".
    /// </summary>
    private KnowledgeExtraction ExtractTable(string text, char separator, CancellationToken ct)
    {
        var segments = new List<KnowledgeSegment>();
        var fields = new List<string>();
        var field = new StringBuilder();
        string[]? headers = null;
        bool quoted = false;
        bool closedQuote = false;
        int row = 1;
        long total = 0;
        // For example, header name,age and record Ann,30 give "name: Ann | age: 30" at Row 2;
        // cells past the header count are labelled "Column N", with N 1-based. A record of only
        // empty cells is skipped, yet row still advances, so Row keeps matching the record number.
        // The running total applies the character limit row by row.
        void FinishRow()
        {
            fields.Add(field.ToString());
            field.Clear();
            closedQuote = false;
            if (headers is null) headers = fields.ToArray();
            else if (fields.Any(x => x.Length > 0))
            {
                string line = string.Join(" | ", fields.Select((cell, index) =>
                    (index < headers.Length ? headers[index] : "Column " + (index + 1)) + ": " + cell));
                total += line.Length;
                if (total > _options.MaxExtractedCharacters || segments.Count >= _options.MaxSegments)
                {
                    throw new KnowledgeLimitException("Table exceeds extraction limits.");
                }
                segments.Add(new KnowledgeSegment(line, new KnowledgeLocation { Row = row }, "table"));
            }
            fields.Clear();
            row++;
        }
        for (int i = 0; i < text.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            char c = text[i];
            // Inside quotes every character, separators and newlines included, is literal. A quote
            // is either the first of an escaped pair or the closing quote.
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = false;
                        closedQuote = true;
                    }
                }
                else
                {
                    field.Append(c);
                }
                continue;
            }
            if (c == separator)
            {
                fields.Add(field.ToString());
                field.Clear();
                // closedQuote resets for each field, so the next field may open its own quotes.
                closedQuote = false;
            }
            else if (c == '\n')
            {
                FinishRow();
            }
            else if (c == '"' && field.Length == 0 && !closedQuote)
            {
                quoted = true;
            }
            else
            {
                if (closedQuote || c == '"') throw new InvalidDataException("Malformed quoted CSV field.");
                field.Append(c);
            }
        }
        if (quoted) throw new InvalidDataException("CSV has an unterminated quoted field.");
        // Handles a last record with no trailing newline. closedQuote covers a last field that is
        // an empty quoted string such as "". After a trailing newline, fields and field are
        // already empty, so nothing is added.
        if ((field.Length > 0 || fields.Count > 0) || closedQuote)
        {
            FinishRow();
        }
        // A file with headers but no data rows still yields one segment listing the column names
        // at Row 1, so it is not reported as unreadable.
        if (segments.Count == 0 && headers?.Length > 0)
        {
            segments.Add(new KnowledgeSegment("Columns: " + string.Join(" | ", headers), new KnowledgeLocation { Row = 1 }, "table"));
        }
        return Complete(segments);
    }

    /// <summary>
    /// Scans for SRT or WebVTT timing lines and skips everything else, such as cue numbers and the
    /// WEBVTT header. The text after each timing line, up to the next blank line, becomes one audio
    /// segment with second and millisecond bounds.
    /// </summary>
    private KnowledgeExtraction ExtractSubtitles(string text, CancellationToken ct)
    {
        var segments = new List<KnowledgeSegment>();
        string[] lines = text.Split('\n');
        // Groups 1 to 4 hold the optional hours, minutes, seconds and milliseconds of the start,
        // and groups 5 to 8 the same for the end. Both comma and dot are accepted before the
        // milliseconds.
        var time = new Regex(@"^(?:(\d+):)?(\d{2}):(\d{2})[,.](\d{3})\s+-->\s+(?:(\d+):)?(\d{2}):(\d{2})[,.](\d{3})", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        for (int i = 0; i < lines.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            Match match = time.Match(lines[i]);
            // Example: 01:02:03,500 gives 1×3600 + 2×60 + 3 + 500/1000 = 3723.5 seconds, and a
            // missing hours group counts as zero. It is called only after the match succeeded.
            double Seconds(int group) => (match.Groups[group].Success ? double.Parse(match.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture) * 3600 : 0) +
                double.Parse(match.Groups[group + 1].Value, System.Globalization.CultureInfo.InvariantCulture) * 60 +
                double.Parse(match.Groups[group + 2].Value, System.Globalization.CultureInfo.InvariantCulture) +
                double.Parse(match.Groups[group + 3].Value, System.Globalization.CultureInfo.InvariantCulture) / 1000d;
            if (!match.Success) continue;
            double start = Seconds(1), end = Seconds(5);
            if (end < start) throw new InvalidDataException("Subtitle cue ends before it starts.");
            var cue = new StringBuilder();
            while (++i < lines.Length && !string.IsNullOrWhiteSpace(lines[i])) cue.AppendLine(lines[i]);
            if (cue.Length > 0)
            {
                segments.Add(new KnowledgeSegment(
                    cue.ToString().Trim(),
                    new KnowledgeLocation
                    {
                        StartSeconds = start,
                        EndSeconds = end,
                        StartMilliseconds = (long)(start * 1000),
                        EndMilliseconds = (long)(end * 1000),
                        Label = "Transcript",
                    },
                    "audio"));
            }
        }
        // Non-blank input with no valid cue is rejected as malformed instead of being indexed as
        // empty.
        if (segments.Count == 0 && !string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidDataException("No valid subtitle cues were found.");
        }
        return Complete(segments);
    }

    /// <summary>
    /// Processes pages in order. Selectable text is always indexed, and a page goes to the OCR
    /// provider only when it has embedded images or no text. OCR is bounded per document by
    /// MaxPdfOcrPages and per page by an image pixel budget and a timeout. Pages that get no OCR
    /// text are gathered into missing or limited lists that become summary warnings.
    /// </summary>
    private async Task<KnowledgeExtraction> ExtractPdfAsync(
        KnowledgeExtractionContext context,
        CancellationToken ct)
    {
        using var stream = File.OpenRead(context.FilePath);
        using var document = PdfDocument.Open(stream);
        // Page count is capped by both MaxSegments and a fixed 4096 before any page is read.
        if (document.NumberOfPages > Math.Min(_options.MaxSegments, 4096))
        {
            throw new KnowledgeLimitException("PDF has too many pages; split the document.");
        }
        var segments = new List<KnowledgeSegment>();
        var warnings = new List<string>();
        var recognizedPages = new List<int>();
        var missingPages = new List<int>();
        var limitedPages = new List<int>();
        // Ordinal sorting keeps the extractor id built from these ids independent of page order.
        var identities = new SortedSet<string>(StringComparer.Ordinal);
        int attemptedPages = 0;
        int diagnosticsOmitted = 0;
        bool prepared = false;
        // Compares two texts while ignoring all whitespace, so OCR output that differs from the
        // selectable text only in spacing or line breaks is not indexed twice.
        static bool EquivalentPdfText(string left, string right) =>
            left.Where(c => !char.IsWhiteSpace(c)).SequenceEqual(
                right.Where(c => !char.IsWhiteSpace(c)));
        // Collapses an ascending page list into ranges; for example, [1,2,3,5,7,8] gives "1-3, 5,
        // 7-8". The lists are filled in page order, so they are already ascending. Output longer
        // than 3000 characters is cut, and the total page count is appended.
        static string PageRanges(List<int> pages)
        {
            var ranges = new List<string>();
            for (int index = 0; index < pages.Count; index++)
            {
                int first = pages[index], last = first;
                while (index + 1 < pages.Count && pages[index + 1] == last + 1)
                    last = pages[++index];
                ranges.Add(first == last ? first.ToString() : $"{first}-{last}");
            }
            string value = string.Join(", ", ranges);
            return value.Length <= 3000 ? value :
                value[..3000] + $"… ({pages.Count} pages total)";
        }
        // Keeps at most 80 per-page warnings, each cut to 2000 characters; the rest only raise a
        // counter reported at the end. Summary warnings added after the loop bypass this cap.
        void AddWarning(int page, string warning)
        {
            if (warnings.Count < 80) warnings.Add($"Page {page}: {warning[..Math.Min(warning.Length, 2000)]}");
            else diagnosticsOmitted++;
        }
        long characters = 0;
        // Blank text adds nothing. Otherwise the running character total and segment count are
        // checked before adding, so one page over the limit aborts the whole document.
        void AddText(string text, int page, string modality)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            characters += text.Length;
            if (characters > _options.MaxExtractedCharacters || segments.Count >= _options.MaxSegments)
                throw new KnowledgeLimitException("PDF text exceeds the extraction limit; split the document.");
            segments.Add(new KnowledgeSegment(text, new KnowledgeLocation { Page = page, Label = "Page " + page }, modality));
        }
        for (int pageNumber = 1; pageNumber <= document.NumberOfPages; pageNumber++)
        {
            ct.ThrowIfCancellationRequested();
            var page = document.GetPage(pageNumber);
            string text = ContentOrderTextExtractor.GetText(page, true);
            AddText(text, pageNumber, "text");
            bool hasImages = false, imageLimitReached = false;
            int imageCount = 0;
            long imagePixels = 0;
            foreach (var embedded in page.GetImages())
            {
                ct.ThrowIfCancellationRequested();
                hasImages = true;
                // Multiplied as long so large declared sizes cannot overflow int.
                long pixels = (long)embedded.WidthInSamples * embedded.HeightInSamples;
                if (++imageCount > 4096 || embedded.WidthInSamples <= 0 ||
                    embedded.HeightInSamples <= 0 ||
                    pixels > _options.MaxPdfEmbeddedImagePixels - imagePixels)
                {
                    // A declared pathological image can make rendering allocate
                    // arbitrary memory. Refuse OCR for the page instead of
                    // silently invoking the callback with a clipped count.
                    imageLimitReached = true;
                    break;
                }
                imagePixels += pixels;
            }
            // Pages with text and no images never reach OCR; pages with images are sent even when
            // they also have text.
            if (!hasImages && !string.IsNullOrWhiteSpace(text)) continue;
            // Without a provider, every page needing OCR is reported as missing before the page
            // limit or image checks apply.
            if (_pdfPages is null) { missingPages.Add(pageNumber); continue; }
            // Pages beyond the OCR budget are listed separately so the warning can name the limit.
            // A budget of 0 sends every candidate page here.
            if (attemptedPages >= _options.MaxPdfOcrPages)
            {
                limitedPages.Add(pageNumber);
                continue;
            }
            if (imageLimitReached)
            {
                missingPages.Add(pageNumber);
                AddWarning(
                    pageNumber,
                    "OCR was not attempted because embedded images exceed the configured per-page aggregate pixel or count limit. Split or downsample this page and reindex.");
                continue;
            }
            attemptedPages++;
            // PrepareAsync runs once, lazily, and only if at least one page is actually sent to
            // OCR.
            if (!prepared)
            {
                await _pdfPages.PrepareAsync(ct).ConfigureAwait(false);
                prepared = true;
            }
            KnowledgePdfPageExtraction? pageText;
            // The per-page timer is linked to the caller's token, so either one ends the provider
            // call.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(_options.PdfOcrPageTimeoutSeconds));
                try
                {
                    // The provider receives the remaining character budget, clamped to int, and
                    // the per-page pixel limit.
                    pageText = await _pdfPages.ExtractPageAsync(
                        new KnowledgePdfPageContext(
                            context.FilePath,
                            context.FileName,
                            pageNumber,
                            (int)Math.Min(int.MaxValue, _options.MaxExtractedCharacters - characters),
                            _options.MaxPdfPagePixels),
                        timeout.Token).ConfigureAwait(false);
                    // Also rejects a result that arrives after the timer fired, so a slow page
                    // counts as timed out even if the provider ignored the token.
                    timeout.Token.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The filter lets the caller's cancellation propagate. Only the page timeout
                    // becomes a per-page warning, and the loop moves on.
                    missingPages.Add(pageNumber);
                    AddWarning(pageNumber, $"OCR exceeded its time limit; increase the page timeout or split the document and reindex.");
                    continue;
                }
                catch (NotSupportedException exception)
                {
                    // NotSupportedException and InvalidDataException from the provider likewise
                    // cost only this page; any other exception ends the whole extraction.
                    missingPages.Add(pageNumber);
                    AddWarning(pageNumber, exception.Message);
                    continue;
                }
                catch (InvalidDataException exception)
                {
                    missingPages.Add(pageNumber);
                    AddWarning(pageNumber, $"OCR could not read this page: {exception.Message}");
                    continue;
                }
            }
            // Caller cancellation is checked again after the timeout scope, so a cancelled request
            // records nothing more.
            ct.ThrowIfCancellationRequested();
            // A null result, a null warnings list or entry, or an id longer than 1000 characters
            // fails the whole document, not just this page.
            if (pageText is null || pageText.Warnings is null ||
                pageText.Warnings.Any(w => w is null) ||
                pageText.ExtractorId?.Length > 1000)
            {
                throw new InvalidDataException("PDF OCR provider returned invalid metadata.");
            }
            if (pageText.ExtractorId is not null) identities.Add(pageText.ExtractorId);
            // At most 81 provider warnings per page go through AddWarning, and the count beyond
            // that is added to the omitted total.
            foreach (string warning in pageText.Warnings.Take(81)) AddWarning(pageNumber, warning);
            if (pageText.Warnings.Count > 81)
                diagnosticsOmitted += pageText.Warnings.Count - 81;
            // Blank OCR output counts as missing even when the page had selectable text, which
            // stays indexed.
            if (string.IsNullOrWhiteSpace(pageText.Text)) { missingPages.Add(pageNumber); continue; }
            // Checked before the equivalence test, so overlong OCR text aborts even if it would be
            // dropped as a duplicate.
            if (pageText.Text.Length > _options.MaxExtractedCharacters - characters)
                throw new KnowledgeLimitException("PDF OCR text exceeds the extraction limit; split the document.");
            // OCR text is added as a separate ocr segment only when it differs from the selectable
            // text; the page counts as recognized either way.
            if (!EquivalentPdfText(text, pageText.Text)) AddText(pageText.Text, pageNumber, "ocr");
            recognizedPages.Add(pageNumber);
        }
        if (recognizedPages.Count > 0)
        {
            warnings.Add("OCR read complete rendered pages " + PageRanges(recognizedPages) + ". Recognized text may contain errors; verify important names, numbers and tables against the original.");
        }
        if (missingPages.Count > 0)
        {
            warnings.Add("OCR did not produce text for pages " + PageRanges(missingPages) + ". These pages may be blank or contain unreadable scans; their selectable text, if present, is preserved." +
                (_pdfPages is null ? " No PDF OCR provider is configured. Configure a provider and reindex to read scanned content." : ""));
        }
        if (limitedPages.Count > 0)
        {
            warnings.Add($"OCR page limit ({_options.MaxPdfOcrPages}) was reached. Pages {PageRanges(limitedPages)} were not OCR-indexed; split the document or increase the limit and reindex.");
        }
        if (diagnosticsOmitted > 0)
        {
            warnings.Add($"{diagnosticsOmitted} additional page diagnostics omitted.");
        }
        // This warning is always added, so Complete reports PartiallyReadable when any segment
        // exists and MetadataOnly otherwise.
        warnings.Add("PDF page numbers and extracted text are indexed. Visual meaning, exact table structure and layout coordinates are not interpreted.");
        string extractor = "tensorsharp-pdf-v2";
        // A single provider id of up to 900 characters is appended as it is. Several ids, or one
        // longer id, are replaced by the SHA-256 hex of the sorted ids joined by newlines, which
        // keeps the extractor id bounded and deterministic.
        if (identities.Count == 1 && identities.First().Length <= 900)
            extractor += ":" + identities.First();
        else if (identities.Count > 0)
            extractor += ":ocr-sha256:" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                    string.Join('\n', identities))));
        // Complete applies the global limits once more before the PDF extractor id is set.
        return Complete(segments, warnings) with { ExtractorId = extractor };
    }
}
