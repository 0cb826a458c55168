/*
 * Opens a Word, Excel or PowerPoint package read-only and turns its text into KnowledgeSegment
 * items, each with a location and, for table rows, the modality "table". All text passes through
 * the local Add function, which trims it, drops empty pieces, checks cancellation and counts
 * characters and segments against the caller's limits. Once a limit is passed, the whole call
 * throws KnowledgeLimitException, so a caller gets every segment or none.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Word = DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace TensorSharp.Knowledge;

/// <summary>Reads the text of DOCX paragraphs and tables, XLSX cached cell values and PPTX slides into segments.</summary>
internal static class OfficeKnowledgeText
{
    public static IEnumerable<KnowledgeSegment> ExtractSegments(
        string path, string extension, int maxCharacters, int maxSegments, CancellationToken cancellationToken)
    {
        var segments = new List<KnowledgeSegment>();
        long total = 0;
        // The limit is checked after adding the new length and before storing. With maxCharacters
        // 100 and 95 characters taken, a 10-character piece throws; maxSegments 0 rejects the
        // first non-empty piece.
        void Add(string text, KnowledgeLocation location, string? modality = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            text = text.Trim();
            if (text.Length == 0) return;
            total += text.Length;
            if (segments.Count >= maxSegments || total > maxCharacters)
                throw new KnowledgeLimitException("The document has more text than the knowledge limits allow.");
            segments.Add(new KnowledgeSegment(text, location, modality));
        }
        switch (extension)
        {
            case ".docx":
                using (var doc = WordprocessingDocument.Open(path, false))
                {
                    var body = doc.MainDocumentPart?.Document?.Body;
                    // The counter advances for every body child, tables and section properties
                    // included, so it gives the child's position in the body rather than a
                    // paragraph count. All rows of a table share that position as Row.
                    int paragraph = 0;
                    foreach (var element in body?.ChildElements ?? Enumerable.Empty<OpenXmlElement>())
                    {
                        paragraph++;
                        if (element is Word.Table table)
                            foreach (var row in table.Elements<Word.TableRow>())
                                Add(string.Join(" | ", row.Elements<Word.TableCell>().Select(c => c.InnerText)), new KnowledgeLocation { Row = paragraph }, "table");
                        else if (element is Word.Paragraph p)
                            Add(p.InnerText, new KnowledgeLocation { StartLine = paragraph, EndLine = paragraph });
                    }
                    foreach (var note in doc.MainDocumentPart?.FootnotesPart?.Footnotes?.Elements<Word.Footnote>() ?? [])
                        Add(note.InnerText, new KnowledgeLocation { Label = "Footnote " + note.Id?.Value });
                    foreach (var note in doc.MainDocumentPart?.EndnotesPart?.Endnotes?.Elements<Word.Endnote>() ?? [])
                        Add(note.InnerText, new KnowledgeLocation { Label = "Endnote " + note.Id?.Value });
                }
                break;
            case ".xlsx":
                using (var book = SpreadsheetDocument.Open(path, false))
                {
                    var workbook = book.WorkbookPart;
                    // SharedString cells hold an index into this table; reading it once per
                    // workbook lets every sheet resolve indexes by array lookup.
                    var shared = workbook?.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray() ?? [];
                    foreach (var sheet in workbook?.Workbook?.Sheets?.Elements<Sheet>() ?? [])
                    {
                        if (sheet.Id?.Value is not { } id || workbook!.GetPartById(id) is not WorksheetPart part) continue;
                        foreach (var row in part.Worksheet?.Descendants<Row>() ?? [])
                        {
                            var cells = row.Elements<Cell>().Select(cell =>
                            {
                                // Only the stored value is read, so formula cells give their last
                                // cached result. A shared-string index past the table's end stays
                                // as raw text; cell B2 holding index 3 becomes "B2: " plus the
                                // fourth shared string.
                                string value = cell.CellValue?.Text ?? cell.InnerText;
                                if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(value, out int index) && index < shared.Length)
                                    value = shared[index];
                                return value.Length == 0 ? "" : cell.CellReference + ": " + value;
                            }).Where(v => v.Length > 0);
                            // A row without RowIndex is reported as row 0; a row whose cells are
                            // all empty joins to an empty string, which Add skips.
                            int rowNumber = (int)(row.RowIndex?.Value ?? 0);
                            Add(string.Join(" | ", cells), new KnowledgeLocation { Sheet = sheet.Name?.Value, Row = rowNumber }, "table");
                        }
                    }
                }
                break;
            // Any extension other than .docx and .xlsx is opened as a presentation, so other file
            // types fail on opening.
            default:
                using (var deck = PresentationDocument.Open(path, false))
                {
                    var presentation = deck.PresentationPart;
                    var ids = presentation?.Presentation?.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>() ?? [];
                    int number = 0;
                    foreach (var slideId in ids)
                    {
                        // Skipped entries still advance the number, so slide numbers match their
                        // position in the slide list.
                        number++;
                        if (slideId.RelationshipId?.Value is not { } rel || presentation!.GetPartById(rel) is not SlidePart slide) continue;
                        // Each DrawingML paragraph becomes one line; a slide without text yields
                        // an empty string and no segment.
                        var lines = slide.Slide?.Descendants<Drawing.Paragraph>().Select(p => p.InnerText).Where(t => t.Length > 0) ?? [];
                        Add(string.Join("\n", lines), new KnowledgeLocation { Page = number, Label = "Slide " + number });
                    }
                }
                break;
        }
        return segments;
    }
}
