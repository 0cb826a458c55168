/*
 * Keeps a cached copy of the personal deny rules, which are stored as user-layer entries of the
 * sandbox.deny-rules structured setting. InitializeAsync must run first: it installs an empty list
 * and reads the setting, and a non-null rules field is the flag the public methods check. Every
 * later read and every applied change reads the setting again and replaces the cache only when all
 * entries parse. Otherwise the previous list is returned and the problem is logged once until it
 * changes.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Host.Core.Settings;
using Serilog;

namespace Taldenix.Agent.Host.Core.Permissions;

/// <summary>
/// Id and Hash are the key and hash of the settings entry the rule was parsed from.
/// </summary>
public sealed record PersonalDenyRule(string Id, DenyRule Rule, string Hash);

/// <summary>
/// Personal deny rules are the effective list itself. There is no baseline and no other layer to combine with.
/// </summary>
public sealed class PersonalPermissionRules : IDisposable
{
    private readonly CoreSettings settings;
    private readonly SettingsLocations locations;
    private readonly ILogger logger;
    /// <summary>
    /// Serializes InitializeAsync only; reads and changes do not take it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards lastProblem so that concurrent reads log each distinct problem once.
    /// </summary>
    private readonly Lock reported = new();
    private IReadOnlyList<PersonalDenyRule>? rules;
    private string? lastProblem;

    public PersonalPermissionRules(CoreSettings settings, SettingsLocations locations, ILogger? logger = null)
    {
        this.settings = settings;
        this.locations = locations;
        this.logger = (logger ?? Log.Logger).ForContext<PersonalPermissionRules>();
    }

    internal SettingsLocations Locations => locations;

    public async Task<IReadOnlyList<DenyRule>> GetRulesAsync(CancellationToken cancellationToken = default)
    {
        var items = await GetEntriesAsync(cancellationToken).ConfigureAwait(false);
        return Array.AsReadOnly(items.Select(entry => entry.Rule).ToArray());
    }

    public async Task<IReadOnlyList<PersonalDenyRule>> GetEntriesAsync(CancellationToken cancellationToken = default)
    {
        // The cache is only checked for initialization; each call reads the setting again and gets
        // the cache back only when that read fails.
        var current = Volatile.Read(ref rules);
        if (current is null) throw new InvalidOperationException("Personal rules must be initialized before use.");
        return await ReadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A broken file does not stop startup, so the operator can fix it. A missing file is an empty list. Once the
    /// rules have been read, the last good rules stay in use while the file cannot be read.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (rules != null) return;
            // Installing an empty list before the read makes an empty list the last good rules
            // when the first read fails, and marks the instance initialized even if the read
            // throws.
            Volatile.Write(ref rules, Array.AsReadOnly(Array.Empty<PersonalDenyRule>()));
            await ReadAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    public async Task<StructuredChangeResult> ChangeAsync(string? id, DenyRule? rule, string? expectedHash,
        CancellationToken cancellationToken = default)
    {
        // A null id means add, under a new id; a null rule with an id sends a null value for that
        // entry.
        if (id is null && rule is null)
            throw new ArgumentException("An add requires a rule.", nameof(rule));
        if (Volatile.Read(ref rules) is null) throw new InvalidOperationException("Personal rules must be initialized before use.");
        // Serializing through WritePersonalRule validates the rule, so an invalid effect throws
        // before anything is written.
        var value = rule is null ? (System.Text.Json.JsonElement?)null : PermissionRules.WritePersonalRule(rule);
        var result = await settings.ChangeStructuredAsync(new StructuredChange("sandbox.deny-rules",
                SettingsContext.User, StructuredOrigin.UserLayer, id ?? NewId(), value, expectedHash), cancellationToken)
            .ConfigureAwait(false);
        // The cache is refreshed only when the change was applied; other statuses leave it as it
        // was.
        if (result.Status == StructuredChangeStatus.Applied) await ReadAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    private async Task<IReadOnlyList<PersonalDenyRule>> ReadAsync(CancellationToken cancellationToken)
    {
        var view = await UserLayerAsync(cancellationToken).ConfigureAwait(false);
        string? problem = view.Problem;
        var parsed = new List<PersonalDenyRule>();
        foreach (var item in view.Items)
        {
            // A problem with the whole view means no item is parsed.
            if (problem is not null) break;
            if (item.Problem is not null) { problem = $"rule {item.Key}: {item.Problem}"; break; }
            try { parsed.Add(new PersonalDenyRule(item.Key, PermissionRules.ReadPersonalRule(item.Value!), item.Hash)); }
            catch (InvalidDataException error) { problem = $"rule {item.Key}: {error.Message}"; break; }
        }

        var current = Volatile.Read(ref rules)!;
        lock (reported)
        {
            if (problem is not null)
            {
                // The same broken setting read repeatedly logs once; a successful read resets
                // lastProblem, so a later recurrence logs again.
                if (problem != lastProblem)
                    logger.Error("Personal deny rules in {FilePath} could not be read ({Problem}); the last good {RuleCount} rules stay in use",
                        view.FilePath, problem, current.Count);
                lastProblem = problem;
                return current;
            }
            lastProblem = null;
        }

        var latest = parsed.AsReadOnly();
        Volatile.Write(ref rules, latest);
        return latest;
    }

    private async Task<StructuredOriginView> UserLayerAsync(CancellationToken cancellationToken)
    {
        var item = await settings.GetStructuredAsync("sandbox.deny-rules", SettingsContext.User, cancellationToken)
            .ConfigureAwait(false);
        // Single throws if the user context does not have exactly one user-layer origin (the one ChangeAsync writes).
        return item.Origins.Single(value => value.Origin.Kind == StructuredOriginKind.UserLayer);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");
    public void Dispose() => gate.Dispose();
}
