using System.Security.Cryptography;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>The owner, stable tool and query identity of a continuation.</summary>
/// <param name="Owner">The persisted, per-plugin owner identity handed to the tool implementation.</param>
/// <param name="ToolId">The stable tool identifier.</param>
/// <param name="QueryHash">The SHA-256 of the canonical query, excluding cursor and page-size arguments.</param>
public sealed record CursorKey(ConversationOwner Owner, string ToolId, string QueryHash);

/// <summary>The outcome of retaining an opaque continuation.</summary>
/// <param name="CursorId">The registered identifier, or <see langword="null"/> when the owner already had
/// <see cref="CursorStoreLimits.PerOwner"/> live continuations. The caller must return a Partial result for the
/// current page and omit continuation instead of assuming progress is possible.</param>
public sealed record CursorAdd(string? CursorId);

/// <summary>The outcome of resuming a continuation.</summary>
/// <param name="State">The stored state when found; otherwise <see langword="null"/>.</param>
public sealed record CursorTake(CursorTakeStatus Status, ICursorState? State);

/// <summary>Canonical query identity independent of pagination arguments.</summary>
public static class CursorQuery
{
    /// <summary>Hashes query arguments excluding the two member names reserved by the generic pagination contract.</summary>
    public static string Hash(System.Text.Json.JsonElement input)
    {
        // Cursor and page-size arguments are left out so that every page of one query hashes alike
        // and a cursor resumes only the query that made it.
        return CanonicalJson.Sha256(input, static name => name is not "cursor" and not "maxBytes");
    }
}

/// <summary>Public accounting for ordinary text held in memory by a continuation store.</summary>
public static class CursorStateSize
{
    /// <summary>Estimates UTF-16 character data, item collection overhead and fixed continuation overhead.</summary>
    public static long Estimate(long storedCharacters, long storedItems)
        => (2L * storedCharacters) + (32L * storedItems) + 256;
}
