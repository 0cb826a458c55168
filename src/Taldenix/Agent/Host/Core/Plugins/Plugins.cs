using System.Collections.Immutable;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Information about one core role candidate: its key, display name, how it was installed,
/// whether it failed its last start, and the other roles its plugin serves.
/// </summary>
public sealed record CoreRoleCandidateSnapshot(
	CandidateKey Candidate,
	string DisplayName,
	bool IsBundledDefault,
	bool IsUserInstalled,
	bool FailedLastStart,
	ImmutableArray<string> OtherRoles)
{
	/// <summary>Last load record for this candidate, if any.</summary>
	public PluginLoadRecord? LastLoad { get; init; }

	/// <summary>Defaults to <c>!IsUserInstalled</c>.</summary>
	public bool Fallback { get; init; } = !IsUserInstalled;

	/// <summary>Plugin-facing description; <see cref="string.Empty"/> by default.</summary>
	public string Description { get; init; } = string.Empty;

	/// <summary>Tool declarations; <see cref="PluginToolDeclarations.None"/> by default.</summary>
	public PluginToolDeclarations ToolDeclarations { get; init; } = PluginToolDeclarations.None;
}

/// <summary>
/// The read-only snapshot of what a core role offers and which candidate it currently runs.
/// </summary>
public sealed record CoreRoleSnapshot(
	string RoleId,
	bool Required,
	CoreRoleSelectionKind Choice,
	CandidateKey Selected,
	CandidateKey BundledDefault,
	PluginActiveGeneration Running,
	string RunningReason,
	ImmutableArray<CoreRoleCandidateSnapshot> Candidates)
{
	/// <summary>
	/// The newest core-switch operation for this role, or <c>null</c> when none applies.
	/// </summary>
	public CoreRoleSwitch? LastSwitch { get; init; }
}

/// <summary>One role's in-flight or last known core-switch operation, with its diagnostic stage.</summary>
public sealed record CoreRoleSwitch(Guid OperationId, CandidateKey? Requested, CoreUpgradePhase Phase, CoreUpgradeDiagnostic Diagnostic)
{
	/// <summary>
	/// The first operation in <paramref name="listed"/> as seen by <paramref name="roleId"/> — or
	/// <c>null</c> when the list is empty. An operation that does not bind the role still yields a
	/// result, with <see cref="Requested"/> null.
	/// </summary>
	internal static CoreRoleSwitch? Newest(string roleId, ImmutableArray<CoreUpgradeOperation> listed)
	{
		// IsDefaultOrEmpty also covers a default (uninitialized) ImmutableArray, which would throw
		// on indexing; both cases mean no switch applies.
		if (listed.IsDefaultOrEmpty) return null;

		// Only the first element is taken, so the caller must pass the operations with the newest
		// first; a list in any other order yields an older operation.
		var newest = listed[0];
		// When the newest operation binds no entry to this role, binding is null and the switch is
		// still reported, with Requested null, rather than falling back to an older operation that
		// does name the role.
		var binding = newest.Request.Requested.FirstOrDefault(binding => binding.RoleId == roleId);
		return new CoreRoleSwitch(newest.OperationId, binding?.Candidate, newest.Phase, newest.Diagnostic);
	}
}

/// <summary>Carries the plugin catalog snapshot after a change.</summary>
public sealed record PluginCatalogChanged(PluginCatalogSnapshot Snapshot);
