/*
 * Builds a one-line, redacted description of a failed MCP server call. Stage sorts the exception
 * chain into one of four fixed stage phrases, and Describe puts that phrase first. Describe then
 * adds the start command, each distinct inner message, an HTTP status whose number no part already
 * shows, and any standard error text. The joined text has URL query and fragment tails removed, is
 * passed through the caller's redact function, has its whitespace collapsed and is cut to
 * MaxLength. TypeChain lists the exception type names along the same chain.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Keeps transport and protocol detail without destroying exception origin.</summary>
internal static partial class McpFailureText
{
    internal const int MaxLength = 1024;
    internal const string StartStage = "Could not start the server process";
    internal const string ConnectStage = "Could not connect";
    internal const string RefusedStage = "The server refused the request";
    internal const string ClosedStage = "The server closed the connection";

    internal static string Describe(Exception error, Func<string, string> redact,
        string? standardError = null)
    {
        // The stage phrase stays at index 0; the duplicate check below skips it, so a message is
        // never dropped just because the stage phrase contains it.
        List<string> parts = [Stage(error)];
        if (error is McpProcessStartException start) parts.Add(start.Command);
        // For a start failure the walk begins at the inner exception, because the wrapper's own
        // message is fixed text. The loop stops once ten parts exist.
        for (Exception? current = error is McpProcessStartException wrapped
                ? wrapped.InnerException : error;
             current is not null && parts.Count < 10; current = current.InnerException)
        {
            string message = current is McpProtocolException protocol
                ? protocol.Describe()
                : current.Message.Trim();
            if (current is HttpRequestException { StatusCode: { } status } http)
            {
                List<string> withMessage = [.. parts, message];
                // The status is checked against the current message as well, because that message
                // has not been added yet; for example, NotFound is added as "404 Not Found" only
                // if "404" appears nowhere.
                if (!Mentions(withMessage, status)) parts.Add(Status(status));
            }
            // A message already contained in an earlier part, such as a wrapper message that
            // embeds its inner text, is not repeated.
            if (message.Length > 0 && !parts.Skip(1).Any(part =>
                part.Contains(message, StringComparison.Ordinal)))
            {
                parts.Add(message.TrimEnd('.'));
            }
        }
        if (!string.IsNullOrWhiteSpace(standardError))
            parts.Add("standard error: " + standardError.Trim());
        // Tails are stripped before redact runs. Splitting on null separators splits on any
        // whitespace, so newlines from standard error become single spaces.
        string text = string.Join(' ',
            redact(StripUrlTails(string.Join(": ", parts))).Split((char[]?)null,
                StringSplitOptions.RemoveEmptyEntries));
        // The result is at most MaxLength: 1023 characters plus the ellipsis.
        return text.Length <= MaxLength ? text : text[..(MaxLength - 1)] + "…";
    }
    internal static string TypeChain(Exception error)
    {
        List<string> names = [];
        for (Exception? current = error; current is not null && names.Count < 10;
             current = current.InnerException) names.Add(current.GetType().Name);
        return string.Join(" -> ", names);
    }
    /// <summary>True when the failure is classified as a closed connection.</summary>
    internal static bool IsClosed(Exception error) => Stage(error) == ClosedStage;

    /// <summary>
    /// The first matching exception, walking from the outermost inward, decides the stage, so a
    /// status code or protocol exception outranks a socket error deeper down. If nothing matches,
    /// an outer IOException counts as closed and anything else as connect.
    /// </summary>
    private static string Stage(Exception error)
    {
        if (error is McpProcessStartException) return StartStage;
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is McpProtocolException or HttpRequestException { StatusCode: not null })
                return RefusedStage;
            if (current is SocketException or HttpRequestException
                {
                    HttpRequestError: HttpRequestError.NameResolutionError or
                        HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError or
                        HttpRequestError.ProxyTunnelError
                }) return ConnectStage;
            if (current is EndOfStreamException or HttpRequestException
                    { HttpRequestError: HttpRequestError.ResponseEnded })
                return ClosedStage;
        }
        return error is IOException and not McpProtocolException ? ClosedStage : ConnectStage;
    }

    private static bool Mentions(List<string> parts, HttpStatusCode status) =>
        parts.Any(part => part.Contains(((int)status).ToString(CultureInfo.InvariantCulture),
                       StringComparison.Ordinal));

    internal static string Status(HttpStatusCode status) =>
        ((int)status).ToString(CultureInfo.InvariantCulture) + " " +
        Words().Replace(status.ToString(), " $1");
    internal static string StripUrlTails(string text) => UrlTail().Replace(text, "$1");

    [GeneratedRegex("(?<=[a-z])([A-Z])")] private static partial Regex Words();
#pragma warning disable SYSLIB1045
    [GeneratedRegex(@"(\b[a-zA-Z][a-zA-Z0-9+.-]*://[^\s?#""'<>]*)[?#](?:[^\s""'<>]*[^\s""'<>.,;:!)])?")]
#pragma warning restore SYSLIB1045
    private static partial Regex UrlTail();
}
/// <summary>A start failure with the command attached only outside the shared exception chain.</summary>
internal sealed class McpProcessStartException(string command, Exception inner)
    : IOException("The server process could not start.", inner)
{
    /// <summary>
    /// The command is kept off the message, so Describe adds it as its own part after the stage.
    /// </summary>
    internal string Command { get; } = command;
}
