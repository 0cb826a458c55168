/*
 * Sends `completion/complete` requests to an MCP server after a short debounce, and reduces each
 * reply to at most 100 string values plus a truncation flag. Each call is keyed by server name,
 * reference, catalogue revision, argument, typed value and sorted context. A newer call with the
 * same key cancels the pending one, which then reports Superseded. The `latest` map and `versions`
 * counter are touched only under `gate`. After the reply, the catalogue snapshot is read again,
 * and a changed snapshot or revision yields Stale.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Mcp.Contracts;

#endregion

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
///     Coordinates bounded, deduplicated completion requests without discovering catalogues or writing
///     workspace state.
/// </summary>
internal sealed class McpCompletions : IDisposable
{
    /// <summary>
    /// Caps how many values Parse returns; longer lists are cut and flagged as truncated.
    /// </summary>
    internal const int MaximumValues = 100;
    private readonly TimeSpan debounce;
    private readonly object gate = new();

    /// <summary>
    /// Maps each request key to the version and cancellation source of the newest call with that
    /// key, so the next call with the same key can cancel it.
    /// </summary>
    private readonly Dictionary<string, (long Version, CancellationTokenSource Source)> latest =
        new(StringComparer.Ordinal);

    private bool disposed;
    /// <summary>
    /// Incremented under `gate` once per call, so every call gets a distinct version number.
    /// </summary>
    private long versions;

    internal McpCompletions(TimeSpan? debounce = null)
    {
        // A null argument means a 150 ms debounce.
        this.debounce = debounce ?? TimeSpan.FromMilliseconds(150);
    }

    internal async Task<McpCompletionResult> CompleteAsync(McpPromptServer server,
        McpCompletionReference reference, string argument, string value,
        IReadOnlyDictionary<string, string> context, CancellationToken cancellationToken)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationTokenSource active;
        string key;
        long version;
        lock (gate)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(McpCompletions));
            }

            // The "\0" separator keeps fields from running together, and sorting the context by
            // key makes equal dictionaries give equal keys. Including the revision means a
            // catalogue change starts a new key instead of cancelling the older request.
            key = string.Join("\0", new[] { server.Name, reference.Type, Revision(server.Catalogs(), reference).ToString(),
                reference.Value,
                argument, value, JsonSerializer.Serialize(context.OrderBy(item => item.Key)) });
            version = ++versions;
            if (latest.TryGetValue(key, out (long Version, CancellationTokenSource Source) previous))
            {
                // The cancelled call's delay or request throws OperationCanceledException, and
                // that call returns Superseded.
                previous.Source.Cancel();
            }

            // Remembered so the finally block removes the entry only while this call still owns
            // it.
            active = linked;
            latest[key] = (version, linked);
        }

        try
        {
            // Repeated keystrokes inside the debounce window cancel earlier calls here, before any
            // request reaches the server.
            await Task.Delay(debounce, linked.Token).ConfigureAwait(false);
            McpRuntimeCatalogs before = server.Catalogs();
            // A missing connection throws here and ends as Failed. The timeout is passed as whole
            // seconds, so 30.9 s becomes 30.
            JsonElement reply = await (before.Connection ?? throw new InvalidOperationException(server.DisplayName + " is not connected.")).RequestAsync("completion/complete", new
            {
                @ref = reference.Type == "ref/prompt"
                    ? (object)new { type = "ref/prompt", name = reference.Value }
                    : new { type = "ref/resource", uri = reference.Value },
                argument = new { name = argument, value },
                context = new { arguments = context }
            }, (int)server.RequestTimeout.TotalSeconds, linked.Token).ConfigureAwait(false);
            McpRuntimeCatalogs current = server.Catalogs();
            // A different snapshot object, or a different revision for this reference, means the
            // catalogue changed while the request was in flight.
            if (!ReferenceEquals(before, current) || Revision(before, reference) != Revision(current, reference))
            {
                return McpCompletionResult.Empty(McpCompletionStatus.Stale);
            }

            return Parse(reply, server.Name);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return McpCompletionResult.Empty(McpCompletionStatus.Superseded);
        }
        catch (TimeoutException error)
        {
            return McpCompletionResult.Empty(McpCompletionStatus.TimedOut, error.Message);
        }
        catch (Exception error)
        {
            return McpCompletionResult.Empty(McpCompletionStatus.Failed, error.Message);
        }
        finally
        {
            lock (gate)
            {
                // A newer call with the same key may already have replaced the entry; only this
                // call's own source is removed.
                if (latest.TryGetValue(key, out var current) &&
                    ReferenceEquals(current.Source, active))
                {
                    latest.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// Prompt references use the prompt catalogue's revision, and every other type uses the
    /// template catalogue's revision.
    /// </summary>
    private static long Revision(McpRuntimeCatalogs catalogs, McpCompletionReference reference)
    {
        return reference.Type == "ref/prompt"
            ? catalogs.Prompts.Revision
            : catalogs.Templates.Revision;
    }

    private static McpCompletionResult Parse(JsonElement reply, string server)
    {
        // Any wrong shape, or even one non-string element, fails the whole reply.
        if (reply.ValueKind != JsonValueKind.Object ||
            !reply.TryGetProperty("completion", out JsonElement completion) ||
            completion.ValueKind != JsonValueKind.Object ||
            !completion.TryGetProperty("values", out JsonElement values) ||
            values.ValueKind != JsonValueKind.Array ||
            values.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String))
        {
            return McpCompletionResult.Empty(McpCompletionStatus.Failed,
                server + " returned an invalid completion reply.");
        }

        int original = values.GetArrayLength();
        string[] bounded = values.EnumerateArray().Take(MaximumValues).Select(item => item.GetString()!)
            .ToArray();
        // For example, 40 values with "total": 250 gives true, while 40 values with "total": 40
        // and no hasMore gives false.
        bool truncated = original > MaximumValues ||
                         (completion.TryGetProperty("hasMore", out JsonElement hasMore) &&
                          hasMore.ValueKind == JsonValueKind.True) ||
                         (completion.TryGetProperty("total", out JsonElement total) &&
                          total.ValueKind == JsonValueKind.Number && total.TryGetInt64(out long count) &&
                          count > bounded.Length);

        return new McpCompletionResult(McpCompletionStatus.Completed, bounded, truncated);
    }

    /// <summary>
    /// Setting the flag under the gate stops new entries. Every pending call is cancelled and
    /// returns Superseded.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            foreach ((_, CancellationTokenSource source) in latest.Values)
            {
                source.Cancel();
            }
        }
    }
}
