/*
 * Turns a plugin's declared surface scope, an optional target and optional caller-supplied context
 * into one checked project and session context, and separately validates UI target queries.
 * ResolveAsync checks the plugin ID and operation, runs the scope checks, and rewraps any
 * ArgumentException so its message names the plugin and operation. Change subscriptions go
 * straight to the sessions view's navigation feed. PluginTargetQuerySyntax is stateless: Freeze
 * accepts semantic or exact-instance queries and gives semantic ones a read-only copy of their
 * tags.
 */
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Validates plugin-supplied scopes against server-owned navigation and session truth.</summary>
public sealed class PluginSurfaceScopes : IChangeNotifier
{
    private readonly ICoreSessions sessions;
    private readonly ISessionsView view;

    public PluginSurfaceScopes(ICoreSessions sessions, ISessionsView view)
    {
        this.sessions = sessions;
        this.view = view;
    }

    /// <summary>
    /// Has no change feed of its own; callers receive the view's navigation-change subscription
    /// directly.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => view.NavigationChanges.SubscribeChangesAsync(callback, cancellationToken);

    public async Task<SurfaceScopeContext> ResolveAsync(string pluginId, string operation, string requiredScope, SurfaceScopeContext? target, SurfaceScopeContext? supplied, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        // Only the message is prefixed, for example "Plugin 'p' op: Unknown declared surface
        // scope."; ParamName and the inner exception are kept. Cancellation and non-argument
        // exceptions pass through unchanged.
        try { return await ResolveChecked(requiredScope, target, supplied, cancellationToken); } catch (ArgumentException exception) { throw new ArgumentException($"Plugin '{pluginId}' {operation}: {exception.Message}", exception.ParamName, exception); }
    }

    private async Task<SurfaceScopeContext> ResolveChecked(string requiredScope, SurfaceScopeContext? target, SurfaceScopeContext? supplied, CancellationToken ct)
    {
        // Only these three literals are accepted, compared case-sensitively, so "Session" is
        // rejected.
        if (requiredScope is not ("application" or "project" or "session")) throw new ArgumentException("Unknown declared surface scope.", nameof(requiredScope));
        Validate(target, nameof(target)); Validate(supplied, nameof(supplied));
        // Either side may be partial, and a conflict is raised only when both carry the same kind
        // of ID with different values, so the target-first fallbacks below just fill gaps.
        if (target?.ProjectId is { } project && supplied?.ProjectId is { } suppliedProject && project != suppliedProject) throw new ArgumentException("Explicit project context conflicts with the target.", nameof(supplied));
        if (target?.SessionId is { } session && supplied?.SessionId is { } suppliedSession && session != suppliedSession) throw new ArgumentException("Explicit session context conflicts with the target.", nameof(supplied));
        var sessionId = target?.SessionId ?? supplied?.SessionId;
        // With a target of {null, S} and nothing supplied, the resolver gets (null, S), and its
        // result alone decides whether a project-scoped surface passes the check below.
        var projectId = (await sessions.ResolveProjectIdAsync(target?.ProjectId ?? supplied?.ProjectId, sessionId, ct).ConfigureAwait(false)).Require();
        if (requiredScope == "session" && sessionId is null) throw new ArgumentException("This surface requires explicit or target session context.", nameof(supplied));
        if (requiredScope == "project" && projectId is null) throw new ArgumentException("This surface requires explicit or target project context.", nameof(supplied));
        return new(projectId, sessionId);
    }

    /// <summary>
    /// A null scope or null IDs pass; only IDs equal to Guid.Empty are rejected.
    /// </summary>
    private static void Validate(SurfaceScopeContext? scope, string parameter) { if (scope?.ProjectId == Guid.Empty || scope?.SessionId == Guid.Empty) throw new ArgumentException("Provided scope identities cannot be empty.", parameter); }
}

/// <summary>Validates common semantic and exact targets without materializing or reordering them.</summary>
public static class PluginTargetQuerySyntax
{
    public static UiTargetQuery Freeze(UiTargetQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        switch (query)
        {
            case SemanticTargets semantic:
                ValidateSemantic(semantic.Name, semantic.Tags);
                // Tags are copied into a new read-only array in their original order, so later
                // changes to the caller's list cannot alter the frozen query.
                return semantic with { Tags = Array.AsReadOnly(semantic.Tags.ToArray()) };
            case TargetInstance instance:
                return instance.Id == Guid.Empty ? throw new ArgumentException("A target instance ID cannot be empty.", nameof(query)) : instance;
            default:
                throw new ArgumentException("Unknown target query type.", nameof(query));
        }
    }

    /// <summary>
    /// A null name with tags ["a"] passes, a name of " " fails even with tags, and a null name with
    /// no tags fails. A null tag list is reported as ArgumentException rather than
    /// ArgumentNullException.
    /// </summary>
    public static void ValidateSemantic(string? name, IReadOnlyList<string> tags)
    {
        if (tags is null) throw new ArgumentException("Target tags must be a non-null collection.", nameof(tags));
        if (name is not null && string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A provided target name must be nonblank.", nameof(name));
        if (tags.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("Target tags must be nonblank.", nameof(tags));
        if (name is null && tags.Count == 0) throw new ArgumentException("A semantic target requires a name or at least one tag.", nameof(tags));
    }
}
