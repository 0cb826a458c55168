/*
 * Turns one named MCP server entry from JSON into a McpServerConfig. Parse throws
 * InvalidDataException on the first problem it finds: unknown or repeated fields, fields that do
 * not fit the transport, "${" in commands, arguments or URLs, unsafe or reserved headers,
 * disallowed URLs or out-of-range timeouts. ParseOrError returns such failures as a config whose
 * Error holds the message. The helpers also map levels to "user"/"project" origins and derive
 * stable identities as lowercase hex SHA-256 hashes of small JSON objects.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Taldenix.Agent.Sdk;

#endregion

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
///     Validates transports without exposing secrets and builds safe server identities.
/// </summary>
internal static class McpConfiguration
{
    internal static string Origin(McpLevel level)
    {
        // Global maps to "user"; every other level maps to "project".
        return level == McpLevel.Global ? "user" : "project";
    }

    internal static McpLevel Level(string origin)
    {
        // Only the exact text "user" gives Global; any other string, including unknown ones, gives
        // Project.
        return origin == "user" ? McpLevel.Global : McpLevel.Project;
    }

    internal static string Identity(string origin, Guid projectId, string name)
    {
        // The project id is hashed only for project origins; other origins use Guid.Empty. So a
        // user server keeps one identity across projects, while a project server's identity
        // differs per project. Serializing to JSON keeps field boundaries unambiguous.
        string json = JsonSerializer.Serialize(new
        {
            origin,
            project = origin == "project" ? projectId : Guid.Empty,
            name
        });
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    internal static string TaldenixIdentity(string id)
    {
        // The distinct origin value keeps this hash apart from Identity and ShippedIdentity, even
        // for equal text.
        string json = JsonSerializer.Serialize(new { origin = "taldenix", id });
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    internal static string ShippedIdentity(string name)
    {
        // The "shipped" origin separates these hashes from user, project and taldenix identities
        // that share the name.
        string json = JsonSerializer.Serialize(new { origin = "shipped", name });
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    internal static McpServerConfig ParseOrError(string name, JsonElement value)
    {
        try
        {
            return Parse(name, value);
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException
                                          or KeyNotFoundException or ArgumentException)
        {
            // Only these four exception types become an error config, with an empty command, no
            // arguments or environment, and default init properties; any other exception
            // propagates.
            return new(name, string.Empty, Array.Empty<string>(), new Dictionary<string, string>(),
                "Invalid MCP entry: " + error.Message);
        }
    }

    internal static McpServerConfig Parse(string name, JsonElement value)
    {
        if (!DataStoreNameSyntax.IsValid(name))
        {
            throw new InvalidDataException("The name must be one safe folder name.");
        }

        Fields(value, new[] { "type", "command", "args", "env", "url", "headers", "auth", "timeouts" });
        string? commandText = Text(value, "command");
        string? urlText = Text(value, "url");
        // An explicit type wins; otherwise a command implies stdio and anything else implies http,
        // so {"url": …} alone is http.
        string type = Text(value, "type") ?? (commandText is not null ? "stdio" : "http");
        if (type is not ("stdio" or "http" or "sse"))
        {
            throw new InvalidDataException("Unknown transport type.");
        }

        // stdio needs a non-blank command and forbids url and headers. http and sse forbid
        // command, args and env and need a non-blank url. The auth block is checked below.
        if (type == "stdio"
            ? string.IsNullOrWhiteSpace(commandText) || urlText is not null || value.TryGetProperty("headers", out _)
            : commandText is not null || value.TryGetProperty("args", out _) ||
              value.TryGetProperty("env", out _) || string.IsNullOrWhiteSpace(urlText))
        {
            throw new InvalidDataException("The transport has missing or incompatible fields.");
        }

        List<string> arguments = new();
        if (value.TryGetProperty("args", out JsonElement rawArgs))
        {
            if (rawArgs.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("args must be an array.");
            }

            foreach (JsonElement item in rawArgs.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("Each argument must be a string.");
                }

                string argument = item.GetString()!;
                if (argument.Contains("${", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Arguments cannot contain secret references.");
                }

                arguments.Add(argument);
            }
        }

        if (commandText?.Contains("${", StringComparison.Ordinal) == true ||
            urlText?.Contains("${", StringComparison.Ordinal) == true)
        {
            throw new InvalidDataException("Commands and URLs cannot contain secret references.");
        }

        // Both maps are empty when their field is absent; every value is then passed to
        // McpSecretResolver.Validate.
        Dictionary<string, string> environment = Values(value, "env");
        Dictionary<string, string> headers = Values(value, "headers");
        foreach (string reference in environment.Values.Concat(headers.Values))
        {
            McpSecretResolver.Validate(reference);
        }

        // Values compares names ordinally, so "X-A" and "x-a" both survive it; this check rejects
        // them.
        if (headers.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Count)
        {
            throw new InvalidDataException("Header names must be unique regardless of case.");
        }

        // The transport sets these headers itself; user entries are compared without regard to
        // case.
        HashSet<string> reserved = new(new[]
        {
            "MCP-Session-Id", "MCP-Protocol-Version", "Accept", "Content-Type", "Host", "Content-Length",
            "Transfer-Encoding", "Last-Event-ID", "Connection"
        }, StringComparer.OrdinalIgnoreCase);
        foreach ((string header, string header_value) in headers)
        {
            // Names must be non-empty ASCII letters, digits or hyphens; a CR or LF in a value
            // would split the header line.
            if (header.Length == 0 || reserved.Contains(header) ||
                header.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-') ||
                header_value.Contains('\r') || header_value.Contains('\n'))
            {
                throw new InvalidDataException("A header is invalid or reserved by the protocol.");
            }

            // Names such as "Authorization", "Cookie", "X-Api-Key" or "X-Auth-Token" need
            // "${secret:" somewhere in the value, so a literal credential is refused.
            if ((header.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
                 header.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ||
                 header.Contains("api-key", StringComparison.OrdinalIgnoreCase) ||
                 header.Contains("token", StringComparison.OrdinalIgnoreCase)) &&
                !header_value.Contains("${secret:", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Credential headers require secret references.");
            }
        }

        string authMode = "auto";
        string? profile = null;
        if (value.TryGetProperty("auth", out JsonElement auth))
        {
            // An auth block is accepted only for http and sse.
            if (type == "stdio")
            {
                throw new InvalidDataException("OAuth settings apply to HTTP transports.");
            }

            Fields(auth, new[] { "mode", "profile" });
            authMode = Text(auth, "mode") ?? "auto";
            profile = Text(auth, "profile");
            if (authMode is not ("auto" or "oauth" or "headers" or "none"))
            {
                throw new InvalidDataException("Unknown auth mode.");
            }
        }

        // Because the mode defaults to auto, an Authorization header without an explicit "headers"
        // mode fails.
        if (headers.Keys.Any(key => key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) &&
            authMode != "headers")
        {
            throw new InvalidDataException("An Authorization header requires auth mode headers.");
        }

        Uri? url = null;
        // A url survives the transport check only for http and sse, and must parse as absolute and
        // pass AllowedAddress.
        if (urlText is not null &&
            (!Uri.TryCreate(urlText, UriKind.Absolute, out url) || !AllowedAddress(url)))
        {
            throw new InvalidDataException(
                "URLs require HTTPS, or explicit loopback HTTP, without userinfo or fragments.");
        }

        // Each timeout is overridden on its own, so {"toolSeconds": 300} gives 30, 30, 300 and
        // 600.
        McpTimeouts timeouts = new();
        if (value.TryGetProperty("timeouts", out JsonElement raw))
        {
            Fields(raw, new[] { "connectSeconds", "requestSeconds", "toolSeconds", "maxOperationSeconds" });
            timeouts = new(
                Seconds(raw, "connectSeconds", timeouts.ConnectSeconds),
                Seconds(raw, "requestSeconds", timeouts.RequestSeconds),
                Seconds(raw, "toolSeconds", timeouts.ToolSeconds),
                Seconds(raw, "maxOperationSeconds", timeouts.MaxOperationSeconds));
        }

        // http and sse entries get an empty command and argument list.
        return new(name, commandText ?? string.Empty, arguments, environment)
        {
            Type = type,
            Url = url,
            Headers = headers,
            AuthMode = authMode,
            Profile = profile,
            Timeouts = timeouts
        };
    }

    internal static bool AllowedAddress(Uri address)
    {
        // HTTPS is accepted for any host; plain HTTP only for loopback, and neither may carry
        // userinfo or a fragment.
        return address.IsAbsoluteUri && address.UserInfo.Length == 0 && address.Fragment.Length == 0 &&
               (address.Scheme == "https" || (address.Scheme == "http" && address.IsLoopback));
    }

    private static int Seconds(JsonElement value, string name, int fallback)
    {
        if (value.TryGetProperty(name, out JsonElement property))
        {
            // Values must be integers from 1 to 3600; 1.5, a string or 0 throws, while an absent
            // field returns the fallback.
            if (!property.TryGetInt32(out int seconds) || seconds is <= 0 or > 3600)
            {
                throw new InvalidDataException("Timeouts must be between 1 and 3600 seconds.");
            }

            return seconds;
        }

        return fallback;
    }

    private static string? Text(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out JsonElement property))
        {
            return null;
        }

        // A present field that is not a string, including JSON null, throws rather than reading as
        // absent.
        if (property.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Expected a string field.");
        }

        return property.GetString();
    }

    private static void Fields(JsonElement value, string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Expected an object.");
        }

        // Repeated property names are rejected here, because JsonElement itself does not reject
        // them.
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
            {
                throw new InvalidDataException("The entry contains an unknown or repeated field.");
            }
        }
    }

    private static Dictionary<string, string> Values(JsonElement value, string name)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        if (!value.TryGetProperty(name, out JsonElement raw))
        {
            return values;
        }

        if (raw.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Expected string-valued settings.");
        }

        foreach (JsonProperty property in raw.EnumerateObject())
        {
            // Keys compare ordinally; a non-string value or an exact duplicate name throws.
            if (property.Value.ValueKind != JsonValueKind.String || !values.TryAdd(property.Name,
                    property.Value.GetString()!))
            {
                throw new InvalidDataException("Settings require unique names and string values.");
            }
        }

        return values;
    }
}
