/*
 * Writes bearer tokens into the remote MCP entries of an already built request payload and returns
 * every value that later error text must redact. It pairs the request's LlmRemoteMcpTool list with
 * the payload's "mcp" entries by position, so both must have the same count and order. Each
 * distinct authorization instance is asked for a token once per call, and the token is reused for
 * any other server sharing that instance.
 */
using System.Text.Json.Nodes;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal static class RemoteMcpAuthorization
{
    internal static async Task<IReadOnlyList<string>> ApplyAsync(
        JsonObject payload,
        IReadOnlyList<LlmHostedTool> tools,
        CancellationToken cancellationToken)
    {
        var servers = tools.OfType<LlmRemoteMcpTool>().ToArray();
        if (servers.Length == 0)
        {
            return [];
        }

        var secrets = new List<string>();
        foreach (var tool in servers)
        {
            if (tool.Headers is not null)
            {
                // Configured header values become secrets even for servers that have no
                // authorization.
                secrets.AddRange(tool.Headers.Values);
            }
        }

        // A payload without a tools array is treated as empty, so any MCP server then fails the
        // count check below.
        var payloadTools = payload["tools"] as JsonArray ?? new JsonArray();
        var entries = payloadTools.OfType<JsonObject>()
            .Where(entry => entry["type"]?.GetValue<string>() == "mcp")
            .ToArray();
        if (entries.Length != servers.Length)
        {
            throw new InvalidOperationException(
                "The payload's MCP entries do not match the request's MCP servers.");
        }

        // Keys use reference identity, so only servers sharing the very same instance share one
        // GetAsync call.
        var resolved = new Dictionary<IProviderAuthorization, string>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < servers.Length; i++)
        {
            var authority = servers[i].Authorization;
            if (authority is null)
            {
                continue;
            }
            if (!resolved.TryGetValue(authority, out var value))
            {
                var credential = await authority.GetAsync(cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("MCP authorization returned no header.");
                // The scheme must be "Bearer", compared case-insensitively, and the token must be
                // non-blank with no whitespace or control characters.
                if (!string.Equals(credential.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(credential.Value)
                    || credential.Value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
                {
                    throw new InvalidOperationException("MCP authorization must be a bearer token.");
                }
                value = credential.Value;
                resolved.Add(authority, value);
                secrets.Add(value);
            }
            // Only the token is written, with no "Bearer " prefix.
            entries[i]["authorization"] = value;
        }
        // The result holds header values and tokens; it is empty when there are no MCP servers.
        return secrets;
    }
}
