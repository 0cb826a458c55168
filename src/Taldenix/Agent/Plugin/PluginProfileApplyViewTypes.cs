using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// The outcome the runtime reported for one profile entry.
/// </summary>
/// <param name="Requested">The entry as it was requested.</param>
/// <param name="Outcome">The bounded outcome name, or <see langword="null"/> when it was not reported.</param>
/// <param name="Diagnostic">The bounded diagnostic, or <see langword="null"/> when there was none.</param>
public sealed record PluginProfileEntryOutcome(PluginProfileEntry Requested, string? Outcome, string? Diagnostic);

/// <summary>
/// The local result of applying a plugin profile for a solution.
/// </summary>
/// <param name="ProfileId">The profile identifier.</param>
/// <param name="ProfileRevision">The revision that was applied.</param>
/// <param name="Entries">The per-entry outcomes.</param>
/// <param name="Cancelled">Whether cancellation was requested before the apply completed.</param>
/// <param name="RolledBack">Whether this call restored its mutations before returning.</param>
/// <param name="SkippedRoles">Role identifiers that were not applied.</param>
public sealed record PluginProfileApplyView(
    Guid ProfileId,
    long ProfileRevision,
    IReadOnlyList<PluginProfileEntryOutcome> Entries,
    bool Cancelled,
    bool RolledBack,
    IReadOnlyList<string> SkippedRoles);
