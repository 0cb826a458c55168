/*
 * Clipboard paste results are modelled as a closed set of nested records. AttachmentRules sorts
 * file names by extension into kinds and builds the message shown when a file exceeds its size
 * limit. Image extensions come from the caller, while the other kinds use fixed case-insensitive
 * sets.
 */
namespace Taldenix.Agent.Plugin;

using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.IO;

public abstract record ClipboardPaste {
    public sealed record Text(string Value) : ClipboardPaste;
    public sealed record Image(Bitmap Bitmap) : ClipboardPaste;
    public sealed record Files(IReadOnlyList<IStorageItem> Items) : ClipboardPaste;
    public sealed record None() : ClipboardPaste;
}

public sealed record AttachmentRules(
    IReadOnlyList<string> ImageExtensions,
    int MaxImageBytes,
    int MaxDocumentBytes) {
    private const int Megabyte = 1024 * 1024;

    public bool IsImage(string name) {
        // A null name becomes empty, so nothing throws; the extension keeps its leading dot, so
        // ImageExtensions entries must include the dot to match.
        var extension = Path.GetExtension(name ?? string.Empty);
        foreach (var candidate in ImageExtensions) {
            if (string.Equals(candidate, extension, System.StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }

    // The reason shown to the user when a file busts the cap.
    public string TooLarge(string name, long length) {
        var image = IsImage(name);
        var limit = image ? MaxImageBytes : MaxDocumentBytes;
        // Rounds up to whole megabytes and clamps negatives to zero, so 1,572,864 bytes gives
        // (1,572,864 + 1,048,575) / 1,048,576 = 2.
        var megabytes = (System.Math.Max(length, 0L) + Megabyte - 1L) / Megabyte;
        return image
            ? $"{name} is {megabytes} MB. Images must be under {limit / Megabyte} MB."
            : $"{name} is {megabytes} MB. Documents must be under {limit / Megabyte} MB.";
    }

    private static readonly HashSet<string> PdfExtensions = new(System.StringComparer.OrdinalIgnoreCase) {
        ".pdf"
    };

    private static readonly HashSet<string> OfficeExtensions = new(System.StringComparer.OrdinalIgnoreCase) {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf"
    };

    private static readonly HashSet<string> TextExtensions = new(System.StringComparer.OrdinalIgnoreCase) {
        ".txt", ".md", ".csv", ".json", ".xml", ".html", ".htm", ".yaml", ".yml", ".log"
    };

    public AttachmentFileKind KindOf(string name) {
        // Images are checked first, so a configured image extension wins over the fixed sets;
        // anything matching no set, including a name with no extension, is Other.
        if (IsImage(name)) {
            return AttachmentFileKind.Image;
        }

        var extension = Path.GetExtension(name ?? string.Empty);
        if (PdfExtensions.Contains(extension)) {
            return AttachmentFileKind.Pdf;
        }

        if (OfficeExtensions.Contains(extension)) {
            return AttachmentFileKind.Office;
        }

        return TextExtensions.Contains(extension)
            ? AttachmentFileKind.Text
            : AttachmentFileKind.Other;
    }
}
