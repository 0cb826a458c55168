/*
 * Converts between a stored server entry in JSON and the plain text fields the editor binds to.
 * From reads an entry object into text, turning arrays and objects into one item or pair per line.
 * ToEntry goes the other way: it checks the name, the NAME=value and Name: value lines and the
 * timeout numbers, and returns either a JSON element or the first problem it finds. Only the
 * chosen transport's fields are written, so the other transport's text stays in the form but is
 * left out of the entry.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Plugins.Mcp;

/// The editable fields of one server entry, held as text for the editor.
public sealed class McpServerForm
{
    public string Name { get; set; } = string.Empty;
    public string Transport { get; set; } = "stdio";
    public string Command { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Headers { get; set; } = string.Empty;
    public string AuthMode { get; set; } = "auto";
    public string Profile { get; set; } = string.Empty;
    public string ConnectSeconds { get; set; } = string.Empty;
    public string RequestSeconds { get; set; } = string.Empty;
    public string ToolSeconds { get; set; } = string.Empty;
    public string MaxOperationSeconds { get; set; } = string.Empty;

    internal const string Stdio = "stdio"; internal const string Http = "http";

    internal static readonly string[] AuthModes = { "auto", "oauth", "headers", "none" };

    internal static McpServerForm From(string name, JsonElement? entry)
    {
        var form = new McpServerForm { Name = name };
        // A missing or non-object entry yields only the name plus the defaults, stdio and auto.
        if (entry is not { ValueKind: JsonValueKind.Object } value) return form;

        var command = Text(value, "command");
        // A string command, or type stdio, selects stdio; anything else, including an entry with
        // only a url, is read as HTTP.
        form.Transport = command != null || Text(value, "type") == Stdio ? Stdio : Http;
        form.Command = command ?? string.Empty;
        form.Url = Text(value, "url") ?? string.Empty;
        // String items are unquoted and other items keep their JSON text, so ["-v", 3] becomes the
        // lines -v and 3.
        if (value.TryGetProperty("args", out var arguments) && arguments.ValueKind == JsonValueKind.Array)
            form.Arguments = string.Join('\n', arguments.EnumerateArray().Select(item =>
                item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText()));
        form.Environment = Pairs(value, "env", "=");
        form.Headers = Pairs(value, "headers", ": ");
        if (value.TryGetProperty("auth", out var auth) && auth.ValueKind == JsonValueKind.Object)
        {
            form.AuthMode = Text(auth, "mode") ?? "auto";
            form.Profile = Text(auth, "profile") ?? string.Empty;
        }

        if (value.TryGetProperty("timeouts", out var times) && times.ValueKind == JsonValueKind.Object)
        {
            // Each timeout keeps its raw JSON text, so 45 reads back as 45, and an absent key
            // leaves the field empty.
            form.ConnectSeconds = Number(times, "connectSeconds");
            form.RequestSeconds = Number(times, "requestSeconds");
            form.ToolSeconds = Number(times, "toolSeconds");
            form.MaxOperationSeconds = Number(times, "maxOperationSeconds");
        }

        return form;
    }

    /// The server entry in the shape the host stores, or the reason it cannot
    /// be built.
    internal (JsonElement? Entry, string? Problem) ToEntry()
    {
        // A name made only of whitespace counts as missing, and it is checked before anything
        // else.
        if (string.IsNullOrWhiteSpace(Name))
            return (null, "Enter a name.");

        // type holds the Transport text, which From reads back to choose the transport.
        var entry = new JsonObject { ["type"] = Transport };
        if (Transport == Stdio)
        {
            entry["command"] = Command.Trim();
            var argv = Lines(Arguments);
            // args is left out when no line is non-blank.
            if (argv.Length > 0) entry["args"] = new JsonArray(argv.Select(argument => (JsonNode)JsonValue.Create(argument)!).ToArray());
            var (env, envProblem) = Settings(Environment, '=', "Each environment line must be NAME=value.");
            // The first malformed or duplicate line stops the whole conversion.
            if (env is null) return (null, envProblem);
            if (env.Count > 0) entry["env"] = env;
        }
        else
        {
            entry["url"] = Url.Trim();
            var (headers, headerProblem) = Settings(Headers, ':', "Each header line must be Name: value.");
            if (headers is null) return (null, headerProblem);
            if (headers.Count > 0) entry["headers"] = headers;
            var auth = new JsonObject { ["mode"] = AuthMode };
            // profile is written trimmed, and only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(Profile)) auth["profile"] = Profile.Trim();
            entry["auth"] = auth;
        }

        var times = new JsonObject();
        foreach (var (key, value, label) in new[]
        {
            ("connectSeconds", ConnectSeconds, "Connect"), ("requestSeconds", RequestSeconds, "Request"),
            ("toolSeconds", ToolSeconds, "Tool"), ("maxOperationSeconds", MaxOperationSeconds, "Operation"),
        })
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            // NumberStyles.None on the trimmed text accepts digits only. " 90 " gives 90, while
            // -5, +3, 1.5 or a value above int.MaxValue fails and names the field, for example the
            // connect timeout.
            if (!int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                return (null, "The " + label.ToLowerInvariant() + " timeout must be a whole number of seconds.");
            times[key] = number;
        }
        // The timeouts object is left out when every timeout is blank.
        if (times.Count > 0) entry["timeouts"] = times;
        return (JsonSerializer.SerializeToElement(entry), null);
    }

    private static string? Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() : null;

    private static string Number(JsonElement value, string name) =>
        value.TryGetProperty(name, out var found) ? found.GetRawText() : string.Empty;

    private static string Pairs(JsonElement value, string name, string separator)
    {
        if (!value.TryGetProperty(name, out var found) || found.ValueKind != JsonValueKind.Object) return string.Empty;
        return string.Join('\n', found.EnumerateObject().Select(pair =>
            pair.Name + separator + (pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString() : pair.Value.GetRawText())));
    }

    private static string[] Lines(string text) =>
        text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Trim().Length > 0).ToArray();

    private static (JsonObject? Settings, string? Problem) Settings(string text, char separator, string message)
    {
        var result = new JsonObject();
        foreach (var line in Lines(text))
        {
            // Only the first separator splits the line, so the header line X: a:b gives key X and
            // value a:b.
            var at = line.IndexOf(separator, StringComparison.Ordinal);
            // No separator, or one at the very start (an empty key), rejects the line with the
            // caller's message.
            if (at <= 0) return (null, message);
            var key = line[..at].Trim();
            // Duplicates are found on the trimmed key, so A=1 and " A =2" collide.
            if (result.ContainsKey(key)) return (null, key + " is listed twice.");
            result[key] = line[(at + 1)..].Trim();
        }
        return (result, null);
    }
}
