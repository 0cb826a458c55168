/*
 * Turns Word, Excel and PowerPoint Open XML packages into plain text for search, returned as a
 * single text region. ExtractAsync runs the synchronous Read and wraps its string. Read opens the
 * package read-only and picks a branch by media type. Word bodies and slides go through the
 * recursive AppendNodes walker, while spreadsheets are read row by row with cells joined by tabs.
 * Every branch writes into one shared StringBuilder, and decoding errors from the Open XML stack
 * are rethrown as InvalidDataException.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Break = DocumentFormat.OpenXml.Wordprocessing.Break;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;

namespace Taldenix.Search.Service.Processing.Formats;

internal sealed class OpenXmlOfficeFormat : IDocumentFormat
{
    private const string Word = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    private const string Excel = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    private const string PowerPoint = "application/vnd.openxmlformats-officedocument.presentationml.presentation";

    /// <summary>
    /// Matches only the three exact media type strings, so a value with parameters or different
    /// casing is not read.
    /// </summary>
    public bool Reads(string mediaType) =>
        mediaType == Word || mediaType == Excel || mediaType == PowerPoint;

    public Task<ExtractedText> ExtractAsync(Stream input, string mediaType, CancellationToken cancellationToken = default)
    {
        var text = Read(input, mediaType, cancellationToken);
        // The whole text forms one region from offset 0 to its UTF-8 byte length, with a default
        // SourceLocation rather than line numbers.
        return Task.FromResult(new ExtractedText(MatchKind.Text, text, [new(0, Encoding.UTF8.GetByteCount(text), MatchKind.Text, new SourceLocation())]));
    }

    private static string Read(Stream input, string mediaType, CancellationToken token)
    {
        var text = new StringBuilder();

        // Walks the element tree depth-first. Text leaves, tabs and breaks are emitted directly
        // and their children are not visited, while other elements recurse. A paragraph adds a
        // newline after its content. The drawing flag selects which paragraph type ends a line:
        // DrawingML paragraphs for slides and WordprocessingML paragraphs for Word, so the other
        // kind adds no newline.
        void AppendNodes(DocumentFormat.OpenXml.OpenXmlElement element, bool drawing)
        {
            // This check runs on every element, so cancellation can interrupt a long body partway
            // through the walk.
            token.ThrowIfCancellationRequested();
            if (element is Text textNode)
            {
                text.Append(textNode.Text);
                return;
            }
            if (element is Drawing.Text drawingText)
            {
                text.Append(drawingText.Text);
                return;
            }
            if (element is TabChar)
            {
                text.Append('\t');
                return;
            }
            if (element is Break || element is CarriageReturn || element is Drawing.Break)
            {
                text.Append('\n');
                return;
            }

            foreach (var child in element.ChildElements)
            {
                AppendNodes(child, drawing);
            }
            if ((drawing && element is Drawing.Paragraph) || (!drawing && element is Paragraph))
            {
                text.Append('\n');
            }
        }

        try
        {
            if (mediaType == Word)
            {
                using var document = WordprocessingDocument.Open(input, false);
                // A package without a main document body is treated as corrupt rather than as
                // empty.
                var body = document.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException();
                AppendNodes(body, false);
            }
            else if (mediaType == Excel)
            {
                using var spreadsheet = SpreadsheetDocument.Open(input, false);
                var workbook = spreadsheet.WorkbookPart ?? throw new InvalidDataException();
                foreach (var sheetReference in (workbook.Workbook ?? throw new InvalidDataException()).Sheets?.Elements<Sheet>() ?? [])
                {
                    token.ThrowIfCancellationRequested();
                    // Each sheet gets a header line such as "Worksheet: Sales". It is written
                    // before the part is resolved, so a sheet that is skipped below still leaves
                    // its header.
                    text.Append("Worksheet: ").Append(sheetReference.Name?.Value).Append('\n');
                    var relationshipId = sheetReference.Id?.Value ?? throw new InvalidDataException();
                    // References that resolve to something other than a worksheet part are skipped
                    // instead of failing the extraction.
                    if (workbook.GetPartById(relationshipId) is not WorksheetPart worksheet)
                    {
                        continue;
                    }
                    foreach (var row in (worksheet.Worksheet ?? throw new InvalidDataException()).Descendants<Row>())
                    {
                        token.ThrowIfCancellationRequested();
                        // Inline strings return their own text. Other non-shared types return the
                        // stored cell value as-is, for example a number or a formula's cached
                        // result. Shared strings are looked up by zero-based index in the
                        // workbook's shared string table.
                        string Value(Cell cell)
                        {
                            var rawValue = cell.CellValue?.Text ?? "";
                            if (cell.DataType?.Value == CellValues.InlineString)
                            {
                                return cell.InlineString?.InnerText ?? "";
                            }
                            if (cell.DataType?.Value != CellValues.SharedString)
                            {
                                return rawValue;
                            }
                            // NumberStyles.None rejects signs and whitespace, so "2" selects the
                            // third shared item while "-1" or " 2" throws. An index past the end
                            // of the table yields null from ElementAtOrDefault, which also throws.
                            if (!int.TryParse(rawValue, System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out var index) || index < 0)
                            {
                                throw new InvalidDataException();
                            }
                            return workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>()
                                .ElementAtOrDefault(index)?.InnerText ?? throw new InvalidDataException();
                        }
                        // Each row becomes one output line, with its cell values separated by
                        // tabs.
                        text.AppendJoin('\t', row.Elements<Cell>().Select(Value)).Append('\n');
                    }
                }
            }
            else
            {
                using var document = PresentationDocument.Open(input, false);
                var presentation = document.PresentationPart ?? throw new InvalidDataException();
                // Slides are emitted in SlideIdList order and numbered from 1.
                var slides = (presentation.Presentation ?? throw new InvalidDataException()).SlideIdList?.Elements<SlideId>() ?? [];
                var ordinal = 0;
                foreach (var slideReference in slides)
                {
                    token.ThrowIfCancellationRequested();
                    text.Append("Slide ").Append(++ordinal).Append('\n');
                    var relationshipId = slideReference.RelationshipId?.Value ?? throw new InvalidDataException();
                    // Unlike a sheet that is not a worksheet, a slide reference that does not
                    // resolve to a slide part fails the whole extraction.
                    if (presentation.GetPartById(relationshipId) is not SlidePart slide)
                    {
                        throw new InvalidDataException();
                    }
                    AppendNodes(slide.Slide ?? throw new InvalidDataException(), true);
                }
            }
            // Drops the trailing newlines left by the last paragraph or row.
            return text.ToString().TrimEnd('\n');
        }
        catch (Exception ex) when (ex is OpenXmlPackageException or IOException or XmlException or FormatException or ArgumentException)
        {
            // The filter lets the InvalidDataException thrown above and OperationCanceledException
            // pass through unchanged. Only the listed package and parsing errors are wrapped, and
            // the original is kept as the inner exception.
            throw new InvalidDataException("The stored Office document could not be decoded.", ex);
        }
    }
}
