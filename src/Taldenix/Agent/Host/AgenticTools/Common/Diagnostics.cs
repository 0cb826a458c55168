/*
 * Gives the diagnostic tool implementations of one plugin their shared services and a paired
 * cursor protocol. Resume recovers state saved for an earlier page, and Continue saves state for
 * the next page in the CursorStore. Both are keyed by a CursorKey, so a cursor resumes only for
 * the same owner, tool and query. DiagnosticsJson formats times and owner identities the same way
 * for all tool output.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Construction state shared by the diagnostic implementations in one plugin assembly.</summary>
internal sealed class DiagnosticsServices
{
    /// <summary>
    /// The field is private, so implementations reach the store only through Resume and Continue.
    /// </summary>
    private readonly CursorStore cursors;

    public DiagnosticsServices(ToolImplementation implementation, CursorStore cursors,
        IHostDiagnostics diagnostics, ISessionManager sessions, IPluginCommands commands)
    {
        Implementation = implementation;
        this.cursors = cursors;
        Diagnostics = diagnostics;
        Sessions = sessions;
        Commands = commands;
    }

    public ToolImplementation Implementation { get; }
    public IHostDiagnostics Diagnostics { get; }
    public ISessionManager Sessions { get; }
    public IPluginCommands Commands { get; }

    /// <summary>Resolves the persisted owning session, falling back to the owner identity.</summary>
    public static Guid SessionOf(AgentToolExecutionContext context) => context.OriginatingSessionId ?? context.Owner.Id;

    /// <summary>Builds an ordinary refused result while preserving the canonical failed-result invariants.</summary>
    public AgentToolResult Refuse(AgentToolExecutionContext context, string target, ToolDiagnostic problem)
        => new ToolResultBuilder(Implementation, context.AvailableTools,
            string.IsNullOrEmpty(target) ? "request" : target, 32768)
        { Diagnostic = problem }.Build();

    /// <summary>Resumes an owner-specific cursor.</summary>
    public ToolDiagnostic? Resume<TState>(PageRequest page, CursorKey key, out TState state) where TState : class, ICursorState
    {
        ArgumentNullException.ThrowIfNull(page);
        state = null!;
        // No cursor means a first page. The method reports success and leaves the out state null,
        // so callers must check for that before using it.
        if (page.Cursor is null) return null;
        var taken = cursors.Take(page.Cursor, key);
        // A non-null diagnostic derived from the take status is returned as is, with state left
        // null.
        var problem = ToolErrors.ForCursor(taken);
        if (problem is not null) return problem;
        // State stored under a different state type is treated as an expired cursor instead of
        // being cast.
        if (taken.State is not TState concrete) return ToolErrors.ExpiredCursor();
        state = concrete;
        return null;
    }

    /// <summary>Registers follow-up state, degrading clearly when the owner-specific cursor capacity is exhausted.</summary>
    public void Continue(ToolResultBuilder result, CursorKey key, ICursorState state)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A null id means the owner is at its continuation limit. The page is then returned as
        // Partial with a limit diagnostic and no continuation.
        if (cursors.Add(key, state).CursorId is { } cursor) result.Continuation = cursor;
        else
        {
            result.Status = ToolStatus.Partial;
            result.Diagnostic = ToolErrors.CursorLimit(CursorStoreLimits.Default);
        }
    }
}

internal static class DiagnosticsJson
{
    /// <summary>
    /// Converting to UTC first means the round-trip O format carries a Z suffix, whatever the input
    /// offset.
    /// </summary>
    public static string Time(DateTimeOffset time) => time.UtcDateTime.ToString("O",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A null time stays null instead of being formatted.
    /// </summary>
    public static string? Time(DateTimeOffset? time) => time is { } value ? Time(value) : null;

    /// <summary>
    /// The D format writes the GUID as hyphenated groups of hex digits without braces.
    /// </summary>
    public static JsonObject Owner(ConversationOwner owner) => new() { ["id"] = owner.Id.ToString("D") };

    public static string OwnerText(ConversationOwner owner) => "session " + owner.Id.ToString("D");
}
