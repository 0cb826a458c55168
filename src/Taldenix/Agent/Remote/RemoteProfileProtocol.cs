namespace Taldenix.Agent.Remote;

/// <summary>A remote profile summary: its ordered launch entries (<see cref="RemoteLaunchRequest"/> shapes), the membership
/// roles that gate it (<see cref="RemoteProfileRole"/>), its shipped/custom flag, and its optimistic revision. Wire mirror of
/// <see cref="Store.LaunchProfile"/>.</summary>
public sealed record RemoteProfile(Guid Id, string Name, long Revision, IReadOnlyList<RemoteProfileEntry> Entries,
    IReadOnlyList<RemoteProfileRole> Roles, string Shipped);

/// <summary>The profile list response.</summary>
public sealed record RemoteProfiles(IReadOnlyList<RemoteProfile> Profiles);

/// <summary>Create a custom launch profile.</summary>
public sealed record RemoteProfileCreate(string Name, IReadOnlyList<RemoteProfileEntry> Entries);

/// <summary>A profile entry addressed by its target kind + content hash (a remove target). The hash stays a string on the
/// wire; the host parses it and asserts the kind's standard length.</summary>
public sealed record RemoteProfileEntryKey(string Kind, string Id);

/// <summary>Update a custom profile: rename and/or entry upserts/removals. Every write from the shared (remote) profile model
/// carries the revision its edit was based on; the authoritative model rejects a stale revision with 409, so a concurrent change
/// made elsewhere can never be silently overwritten.</summary>
public sealed record RemoteProfileUpdate(Guid Id, long ExpectedRevision, string? Name,
    IReadOnlyList<RemoteProfileEntry>? Upserts, IReadOnlyList<RemoteProfileEntryKey>? Removals);

/// <summary>Delete a custom profile, conditional on the revision the edit was based on (a concurrent change wins over the
/// delete, as for an update).</summary>
public sealed record RemoteProfileRef(Guid ProfileId, long ExpectedRevision);

// ------------------------------------------------------------------------ SSE notification payloads (RemoteEvent.Data)

/// <summary>The <see cref="RemoteEventKind.ProfileApplied"/> payload: the per-entry launch outcomes of applying a profile
/// (id = profile id). Mirrors <see cref="Store.ProfileApplyResult"/>.</summary>
/// <remarks>
/// <para><see cref="SkippedRoles"/> (omitted from the wire when empty, so only a gated apply carries it) lists the apply's
/// distinct entry kinds the app's global (un-gated) protocol policy denies system-wide. A skipped kind is system policy, not a
/// failure: the matching entries surface in <see cref="Entries"/> as <c>blocked</c> sharing that global-policy reason and the
/// apply still completes. The field is additive; old clients ignore it.</para>
/// </remarks>
/// <param name="Cancelled">The apply stopped early because the app rejected a relayed modal (deny = cancel): entries after it were
/// marked <see cref="LaunchOutcome.OutcomeCancelled"/> without launching. Omitted (false) when the apply ran to completion; old
/// clients ignore it.</param>
/// <param name="RolledBack">The profile was applied transactional (<see cref="RemoteProfileApply.Transactional"/>) and a launch
/// failure unwound the launches that had succeeded before it: their windows and loops closed, so <see cref="Entries"/> carries
/// <see cref="LaunchOutcome.OutcomeRolledBack"/> for them instead of their real outcomes, and the failure is an apply that
/// committed nothing. Omitted (false) for a best-effort apply; old clients ignore it.</param>
/// <param name="SkippedRoles">The apply's distinct entry kinds (codes from <see cref="RemoteProtocolKinds"/>) that the app's
/// global (un-gated) protocol policy denies system-wide; see the type remarks. Omitted when empty.</param>
public sealed record RemoteProfileApplied(Guid ProfileId, long ProfileRevision, IReadOnlyList<RemoteProfileOutcome>? Entries,
    bool Cancelled = false, bool RolledBack = false, IReadOnlyList<string>? SkippedRoles = null);
