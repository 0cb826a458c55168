using System.Text;
using System.Runtime.CompilerServices;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Reads text events from a Server-Sent Events response.
/// </summary>
internal static class Sse
{
    /// <summary>
    /// Returns the data payload of each event in the response.
    /// </summary>
    /// <param name="stream">The response body.</param>
    /// <param name="cancellationToken">Cancels reading.</param>
    public static async IAsyncEnumerable<string> ReadDataPayloadsAsync(Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // leaveOpen keeps the stream open after reading, so whoever passed it in still owns it and
        // must dispose it.
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        var lines = new List<string>();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (line is null)
            {
                // A final event is still returned when the stream ends without a closing blank
                // line.
                if (lines.Count > 0) yield return string.Join('\n', lines);
                yield break;
            }
            if (line.Length == 0)
            {
                // A blank line ends an event; its data lines are joined with newlines, so "data:
                // a" and then "data: b" gives "a\nb".
                if (lines.Count > 0) yield return string.Join('\n', lines);
                lines.Clear();
                continue;
            }
            if (line.StartsWith(':') || !line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Every leading space is trimmed, not just one, so "data:   x" yields "x".
            var value = line[5..].TrimStart(' ');
            lines.Add(value);
        }
    }
}
