/*
 * Turns the bytes of a macOS crash report into a CrashReportSummary. The text is split at the
 * first newline: the header line gives the app version, and the rest supplies the process,
 * signing, capture time, exception text and crashing thread. A report with no newline, or one that
 * fails to parse as JSON, yields a summary carrying only the path and a problem message. Every
 * lookup goes through Member, Text and Number, which give default or null for a missing or wrongly
 * typed value, so absent fields leave only their own values null.
 */
namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Plugin;
using System.Globalization;
using System.Text;
using System.Text.Json;

/// <summary>Reads a macOS crash report from its JSON header line and its JSON body.</summary>
internal static class IpsReport
{
    /// <summary>At most this many frames of the crashing thread are kept.</summary>
    internal const int MaxFrames = 32;

    private const string NotTheFormat = "The report is not in the crash report format: ";

    internal static CrashReportSummary Summarize(string path, byte[] text)
    {
        var utf8 = Encoding.UTF8.GetString(text);
        var line = utf8.IndexOf('\n', StringComparison.Ordinal);
        if (line < 0)
        {
            return Problem(path, NotTheFormat + "it has no header line.");
        }

        try
        {
            // Both parts must be valid JSON. A JsonException from either one is caught below and
            // reported as a format problem.
            using var header = JsonDocument.Parse(utf8.AsMemory(0, line));
            using var document = JsonDocument.Parse(utf8.AsMemory(line + 1));
            var root = document.RootElement;
            // The last argument is the problem text, which is null for a successful read.
            return new CrashReportSummary(
                path,
                Text(root, "procPath"),
                Filled(Text(root, "parentProc")),
                Filled(Text(root, "codeSigningID")),
                Filled(Text(header.RootElement, "app_version")),
                CaptureTime(Text(root, "captureTime")),
                ExceptionText(root),
                CrashingThread(root),
                null);
        }
        catch (JsonException error)
        {
            return Problem(path, NotTheFormat + error.Message);
        }
    }

    private static CrashReportSummary Problem(string path, string problem)
        => new(path, null, null, null, null, null, null, null, problem);

    /// <summary>An empty value counts as missing.</summary>
    private static string? Filled(string? value) => value is { Length: > 0 } ? value : null;

    /// <summary>
    /// Accepts only the exact pattern, with up to seven optional fraction digits, in the invariant
    /// culture. Any other text, or a missing value, gives null instead of failing the read.
    /// </summary>
    private static DateTimeOffset? CaptureTime(string? value)
        => value is not null && DateTimeOffset.TryParseExact(
            value, "yyyy-MM-dd HH:mm:ss.FFFFFFF zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time
            : (DateTimeOffset?)null;

    /// <summary>
    /// Builds one line from the exception and termination facts. A type T with signal S and subtype
    /// U reads "T (S), U". The termination indicator follows, then every string in each array under
    /// the asi object, all joined with "; ". With none of them present the result is null.
    /// </summary>
    private static string? ExceptionText(JsonElement report)
    {
        var parts = new List<string>();
        var exception = Member(report, "exception");
        var kind = Text(exception, "type");
        if (Text(exception, "signal") is { } signal)
        {
            kind = kind is null ? signal : $"{kind} ({signal})";
        }
        if (Text(exception, "subtype") is { } subtype)
        {
            kind = kind is null ? subtype : $"{kind}, {subtype}";
        }
        if (kind is not null)
        {
            parts.Add(kind);
        }

        if (Text(Member(report, "termination"), "indicator") is { } termination)
        {
            parts.Add(termination);
        }

        var asi = Member(report, "asi");
        if (asi.ValueKind is JsonValueKind.Object)
        {
            foreach (var library in asi.EnumerateObject())
            {
                if (library.Value.ValueKind is JsonValueKind.Array)
                {
                    foreach (var message in library.Value.EnumerateArray())
                    {
                        if (message.ValueKind is JsonValueKind.String)
                        {
                            parts.Add(message.GetString() ?? string.Empty);
                        }
                    }
                }
            }
        }

        return parts.Count is 0 ? null : string.Join("; ", parts);
    }

    private static CrashReportThread? CrashingThread(JsonElement report)
    {
        // Without a faulting thread index, or with one outside the threads array, there is no
        // crashing thread. The bounds check also makes the int casts below safe.
        if (Number(report, "faultingThread") is not { } faulting)
        {
            return null;
        }

        var threads = Member(report, "threads");
        if (threads.ValueKind is not JsonValueKind.Array || faulting < 0
            || faulting >= threads.GetArrayLength())
        {
            return null;
        }

        var thread = threads[(int)faulting];
        var images = Member(report, "usedImages");
        var frames = Member(thread, "frames");
        // A thread without a frames array gives an empty backtrace, and a longer backtrace is cut
        // to MaxFrames.
        var recorded = frames.ValueKind is JsonValueKind.Array
            ? frames.EnumerateArray().Take(MaxFrames)
            : [];
        IReadOnlyList<string> backtrace = [.. recorded.Select(frame => Frame(frame, images))];
        return new CrashReportThread(
            (int)faulting,
            Text(thread, "name") ?? Text(thread, "queue"),
            backtrace);
    }

    /// <summary>
    /// Renders one frame as the image name, then either the symbol with its offset, as in "lib sym
    /// + 12", or, with no symbol, the image offset in hex, so offset 31 gives "lib + 0x1f". With
    /// neither, only the image name is left.
    /// </summary>
    private static string Frame(JsonElement frame, JsonElement images)
    {
        static string? ImageName(JsonElement frame, JsonElement images)
            => Number(frame, "imageIndex") is { } index
                && images.ValueKind is JsonValueKind.Array
                && index >= 0
                && index < images.GetArrayLength()
                ? Text(images[(int)index], "name")
                : null;

        // An image index that is missing or outside usedImages, or an empty image name, shows as
        // "???".
        var image = ImageName(frame, images) is { Length: > 0 } name ? name : "???";
        if (Text(frame, "symbol") is { } symbol)
        {
            return Number(frame, "symbolLocation") is { } offset
                ? string.Create(CultureInfo.InvariantCulture, $"{image} {symbol} + {offset}")
                : $"{image} {symbol}";
        }

        return Number(frame, "imageOffset") is { } address
            ? string.Create(CultureInfo.InvariantCulture, $"{image} + 0x{address:x}")
            : image;
    }

    /// <summary>
    /// A missing member, or a lookup on an element that is not an object, gives a default element
    /// whose kind is neither string nor number, so chained lookups never throw.
    /// </summary>
    private static JsonElement Member(JsonElement element, string name)
        => element.ValueKind is JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value
            : default;

    private static string? Text(JsonElement element, string name)
        => Member(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    /// <summary>
    /// Only integers that fit in a long are read; fractions or larger values give null.
    /// </summary>
    private static long? Number(JsonElement element, string name)
        => Member(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt64(out var number)
            ? number
            : null;
}
