/*
 * Turns a plugin catalog snapshot into sorted display rows for the plugin list. Build first works
 * out tool warnings per plugin with ToolWarnings and gathers the load-log-blocked candidates. It
 * then makes one CoreRow for each distinct plugin id among the core role candidates and one
 * FamilyRow for each plugin family. Each row collects error strings from refused actions, failed
 * starts, version problems, blocking tool warnings and the run log's error count, and any
 * collected error turns its chip into Problem. Version models inside a row are ordered newest
 * first by NewestFirst, and the catalog's role, family and blocked-candidate arrays are treated as
 * empty when default.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>Read model rows and actions, without Avalonia controls.</summary>
public static class PluginList
{
	/// <summary>
	/// Only these two disabled reasons count as failures, so a family turned off for any other
	/// reason, the user's choice included, gets no "Couldn't start" error.
	/// </summary>
	private static readonly PluginDisabledReason[] FailureReasons =
	[
		PluginDisabledReason.Failed,
		PluginDisabledReason.DependencyBlocked
	];

	/// <summary>
	/// Outcomes that mark a version's last attempt as failed, which makes the version retryable
	/// and, when it is the selected one, adds an error to its row.
	/// </summary>
	private static readonly PluginActivationOutcome[] FailedOutcomes =
	[
		PluginActivationOutcome.Rejected,
		PluginActivationOutcome.Failed,
		PluginActivationOutcome.StartupFailed,
		PluginActivationOutcome.DependencyBlocked,
		PluginActivationOutcome.HostFailure
	];

	/// <summary>Whether a disabled reason records a failure.</summary>
	internal static bool IsFailure(PluginDisabledReason reason)
	{
		return FailureReasons.Contains(reason);
	}

	/// <summary>Whether an attempt outcome records a failure.</summary>
	internal static bool IsFailedOutcome(PluginActivationOutcome outcome)
	{
		return FailedOutcomes.Contains(outcome);
	}

	/// <summary>Projects the observed catalog and load log. This is display work only.</summary>
	public static ImmutableArray<PluginRowModel> Build(
		PluginCatalogSnapshot catalog,
		PluginHostOptions paths,
		Func<string, int> logErrors,
		IReadOnlyDictionary<string, string> actionErrors)
	{
		// logErrors is called exactly once per row with the plugin id and must return that
		// plugin's error count for this run.
		ArgumentNullException.ThrowIfNull(catalog);
		ArgumentNullException.ThrowIfNull(paths);
		ArgumentNullException.ThrowIfNull(logErrors);
		ArgumentNullException.ThrowIfNull(actionErrors);

		// A lookup returns an empty sequence for a missing key, so tools[id] below is valid for
		// plugins with no warnings.
		var tools = ToolWarnings(catalog);
		// Passed to every CoreRow so that a selected version found here gets an error and a
		// release action.
		var blocked = new HashSet<CandidateKey>();
		foreach (var candidate in catalog.BlockedCandidates.IsDefault
			? ImmutableArray<CandidateKey>.Empty
			: catalog.BlockedCandidates)
		{
			blocked.Add(candidate);
		}

		// A plugin whose candidates serve several roles still yields one row, because ids are
		// deduplicated with ordinal comparison.
		var cores = catalog.CoreRoles.IsDefault
			? Array.Empty<PluginRowModel>()
			: catalog.CoreRoles
				.SelectMany(role => role.Candidates.Select(candidate => candidate.Candidate.PluginId))
				.Distinct(StringComparer.Ordinal)
				.Select(id => CoreRow(id, catalog.CoreRoles, logErrors, actionErrors, tools[id], blocked));
		var families = catalog.Families.IsDefault
			? Array.Empty<PluginRowModel>()
			: catalog.Families.Select(family => FamilyRow(family, paths, logErrors, actionErrors, tools[family.PluginId]));

		// Own modules first, then everyone else - by name, so no plugin's id order decides placement.
		return ImmutableCollectionsMarshal.AsImmutableArray(cores.Concat(families)
			.OrderBy(row => !row.IsCore ? 1 : 0)
			.ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
			.ThenBy(row => row.PluginId, StringComparer.Ordinal)
			.ToArray());
	}

	/// <summary>Tool warnings by plugin: the catalog's own for running plugins, and the declaration
	/// check's for plugins that are selected or turned on but not running.</summary>
	internal static ILookup<string, ToolWarning> ToolWarnings(PluginCatalogSnapshot catalog)
	{
		ArgumentNullException.ThrowIfNull(catalog);

		// Default arrays become empty so the queries below need no separate checks.
		var roles = catalog.CoreRoles.IsDefault ? ImmutableArray<CoreRoleSnapshot>.Empty : catalog.CoreRoles;
		var families = catalog.Families.IsDefault ? ImmutableArray<PluginFamilySnapshot>.Empty : catalog.Families;

		// Selected core candidates, the tools role first, then the families turned on.
		var tools = roles.FirstOrDefault(role => role.RoleId == "core.tools")?.Selected;
		// Each role contributes only its selected candidate, and a candidate selected by two roles
		// is counted once. Running compares plugin ids rather than versions, so a plugin counts as
		// running even when a different version of it is the one running. Families count only when
		// the user turned them on, and their declarations come from the selected candidate if it
		// is installed, otherwise from PluginToolDeclarations.None. The list's order is the order
		// in which declarations reach the duplicate check.
		var plugins = roles.SelectMany(role => role.Candidates
				.Where(candidate => candidate.Candidate == role.Selected))
			.DistinctBy(candidate => candidate.Candidate)
			.OrderBy(candidate => candidate.Candidate == tools ? 0 : 1)
			.ThenBy(candidate => candidate.Candidate.PluginId, StringComparer.Ordinal)
			.Select(candidate => (
				candidate.Candidate.PluginId,
				Running: roles.Any(role => role.Running?.Candidate.PluginId == candidate.Candidate.PluginId),
				candidate.ToolDeclarations))
			.Concat(families
				.Where(family => family.RequestedEnabled)
				.OrderBy(PluginFamilyName.Of, StringComparer.OrdinalIgnoreCase)
				.ThenBy(family => family.PluginId, StringComparer.Ordinal)
				.Select(family => (family.PluginId,
					Running: family.ActiveGeneration is not null,
					family.Candidates.FirstOrDefault(item => item.Candidate == family.SelectedCandidate && item.Installed)?.ToolDeclarations
					?? PluginToolDeclarations.None)))
			.ToList();
		// For a tool declared in code, the parameter names are all the plugin's parameter keys
		// sorted ordinally rather than the tool's own ParameterNames.
		var declared = new List<DeclaredTool>();
		declared.AddRange(plugins.SelectMany(
			plugin => plugin.Item3.Tools.Select(tool => new DeclaredTool(
				plugin.PluginId,
				tool.ToolId,
				tool.Description,
				tool.InCode
					? [.. plugin.Item3.Parameters.Keys.Order(StringComparer.Ordinal)]
					: tool.ParameterNames,
				plugin.Item3.Parameters,
				true,
				false))));
		// The check's warnings are used only for plugins that are not running, because running
		// plugins already have the catalog's own warnings.
		var duplicate = ToolDeclarationRules.Check(declared, ToolDeclarationRules.ReservedNames);
		var running = new HashSet<string>();
		foreach (var id in plugins.Where(plugin => plugin.Running).Select(plugin => plugin.PluginId))
		{
			running.Add(id);
		}

		// A running plugin keeps only the catalog's warnings and a non-running one only the
		// check's. A plugin that is neither selected nor turned on gets no warnings at all,
		// because it is missing from both sets.
		return catalog.ToolWarnings.Where(warning => running.Contains(warning.PluginId))
			.Concat(duplicate.Warnings.Where(warning => !running.Contains(warning.PluginId)))
			.ToLookup(warning => warning.PluginId, StringComparer.Ordinal);
	}

	/// <summary>A catalog-level notice of the versions the load log blocks.</summary>
	public static string? BlockedVersionsNotice(PluginCatalogSnapshot catalog)
	{
		ArgumentNullException.ThrowIfNull(catalog);
		// Both a default array and an empty one give null, so no notice is shown.
		if (catalog.BlockedCandidates.IsDefaultOrEmpty)
		{
			return null;
		}

		// For example, two blocked candidates give "The load log blocks 2 versions from loading: a
		// 1.0, b 2.0." followed by the clearing note.
		var count = catalog.BlockedCandidates.Length;
		return $"The load log blocks {count} "
			+ $"{(count is 1 ? "version" : "versions")} from loading: "
			+ string.Join(", ", catalog.BlockedCandidates.Select(candidate => $"{candidate.PluginId} {candidate.Version}"))
			+ ". Clearing the load log removes those crash marks only; it changes no selected version, setting, package or store.";
	}

	/// <summary>
	/// Prefers the plugin actually running in the role over the selected one, and returns null when
	/// roles are default, the role id is absent, or the role has neither.
	/// </summary>
	public static string? PluginForRole(PluginCatalogSnapshot catalog, string roleId)
	{
		return catalog.CoreRoles.IsDefault
			? null
			: catalog.CoreRoles.FirstOrDefault(role => role.RoleId == roleId)
				is { } role
			? (role.Running?.Candidate ?? role.Selected)?.PluginId
			: null;
	}

	/// <summary>In words the host already uses; the reason's own name would be jargon in this row.</summary>
	internal static string ReasonText(PluginDisabledReason reason) => reason switch
	{
		PluginDisabledReason.Missing => "its files are missing.",
		PluginDisabledReason.Invalid => "its package has problems.",
		PluginDisabledReason.Incompatible => "it needs a newer Taldenix.",
		PluginDisabledReason.CoreOnly => "Taldenix is running with its own modules only.",
		PluginDisabledReason.RecoveryBlocked => "the plugin load log could not be read.",
		PluginDisabledReason.Quarantined => "it stopped Taldenix from starting before.",
		PluginDisabledReason.NotLoaded => "it has not loaded yet.",
		PluginDisabledReason.Failed => "it failed to start.",
		PluginDisabledReason.Closing => "Taldenix is closing.",
		PluginDisabledReason.SelfDisabled => "it turned itself off.",
		PluginDisabledReason.DependencyBlocked => "a plugin it needs is not running.",
		_ => "it is turned off."
	};

	/// <summary>
	/// Builds a family row, adding one version model per candidate except user-installed duplicates
	/// of another installed copy.
	/// </summary>
	private static PluginRowModel FamilyRow(
		PluginFamilySnapshot family,
		PluginHostOptions paths,
		Func<string, int> logErrors,
		IReadOnlyDictionary<string, string> actionErrors,
		IEnumerable<ToolWarning> toolWarnings)
	{
		var name = PluginFamilyName.Of(family);
		// Non-blocking warnings are computed once and attached below to a single version's
		// details, not to the row's errors.
		var advisories = Advisories(toolWarnings);
		var errors = new List<string>();

		// A refused request is its only wording: the click is gone, so nothing else in this row says so.
		if (actionErrors.TryGetValue(family.PluginId, out var actionError))
		{
			errors.Add(actionError);
		}

		// 'DisabledDetail' is preferred over the generic wording of the reason. No reason, or the
		// user's own choice of off, does not belong in the error list.
		if (family.EffectiveState == PluginEffectiveState.Disabled
			&& family.DisabledReason is { } reason
			&& IsFailure(reason))
		{
			errors.Add("Couldn't start: "
				+ (family.DisabledDetail is { Length: > 0 } detail ? detail : ReasonText(reason)));
		}

		var versions = ImmutableArray.CreateBuilder<PluginVersionModel>();
		foreach (var candidate in family.Candidates)
		{
			var key = candidate.Candidate;
			// Hides an installed, unselected, user-installed copy when a non-user-installed
			// installed copy of the same version exists, unless it is the running one. For
			// example, bundled 2.0 and user-installed 2.0, where neither is selected nor running,
			// show only the bundled entry.
			var installedCopy = paths.IsUserInstalled(key);
			if (installedCopy && candidate.Installed && family.SelectedCandidate != key)
			{
				var offered = family.ActiveGeneration?.Candidate == key
					|| !family.Candidates.Any(other => other.Installed
						&& other.Candidate.Version == key.Version
						&& !paths.IsUserInstalled(other.Candidate));
				if (!offered)
				{
					continue;
				}
			}

			var origin = !candidate.Installed ? PluginVersionOrigin.Missing :
				installedCopy ? PluginVersionOrigin.UserInstalled : PluginVersionOrigin.Bundled;
			var running = family.ActiveGeneration?.Candidate == key;
			var selected = family.SelectedCandidate == key;
			// A version is effective only when it is both the family's selected candidate and
			// enabled.
			var effective = selected && candidate.Enabled;
			var failed = candidate.LastAttempt?.Outcome is { } outcome && IsFailedOutcome(outcome);
			// A quarantined load also makes a version retryable, but CanRetry further requires the
			// files to be installed.
			var retryable = failed
				|| candidate.LastLoad?.Status is PluginLoadStatus.Quarantined;
			// Problems on any listed version, not just the selected one, land in the row errors
			// and so force the Problem chip.
			foreach (var problem in candidate.Problems)
			{
				errors.Add(key.Version + ": " + problem.Message);
			}

			if (selected && failed)
			{
				// A null or empty diagnostic leaves a trailing space, which TrimEnd removes,
				// giving for example "1.2.0 last attempt: Failed".
				errors.Add($"{key.Version} last attempt: {candidate.LastAttempt!.Outcome} {candidate.LastAttempt.Diagnostic}".TrimEnd());
			}

			// Missing files can be forgotten only while that version is not running; bundled
			// copies are never removable.
			var removal = origin switch
			{
				PluginVersionOrigin.UserInstalled => PluginVersionRemoval.Source,
				PluginVersionOrigin.Missing when !running => PluginVersionRemoval.Forget,
				_ => PluginVersionRemoval.None
			};
			var lastAttempt = candidate.LastAttempt is { } attempt
				? $"{attempt.Outcome}{(attempt.Diagnostic is { Length: > 0 } diagnostic ? " " + diagnostic : null)}"
				: null;
			var details = new List<string>();
			if (candidate.LastSuccessfulLoad is { } success)
			{
				details.Add($"Last loaded {success.ToLocalTime():yyyy-MM-dd HH:mm}");
			}

			if (candidate.LastLoad is { } loaded)
			{
				details.Add($"Load log: {loaded.Status} at {loaded.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm}");
			}

			if (lastAttempt is not null)
			{
				details.Add("Last attempt: " + lastAttempt);
			}

			if (running)
			{
				details.Add("Running");
			}
			else if (selected && family.DisabledReason is { } stopped)
			{
				details.Add($"Not running: {stopped}");
			}

			if (candidate.ContractWarning is { } warning)
			{
				details.Add(warning);
			}

			details.AddRange(candidate.Problems.Select(problem => problem.Message));
			// Advisories go to the running version when the family has an active generation,
			// otherwise to the selected one.
			if (family.ActiveGeneration is not null ? running : selected)
			{
				details.AddRange(advisories);
			}

			versions.Add(new PluginVersionModel(
				key,
				candidate.DisplayName ?? name,
				origin,
				candidate.FallbackOpt,
				!candidate.Installed,
				effective,
				!effective && !candidate.Installed,
				running,
				removal,
				new ShownList<string>(details))
			{
				CanRetry = retryable && candidate.Installed,
				IsBundledDefault = family.BundledDefault == key,
				LastAttempt = lastAttempt
			});
		}

		// Blocking warnings are row-level errors, unlike advisories, which only appear in version
		// details.
		errors.AddRange(Blocking(toolWarnings));
		AddLogErrors(errors, family.PluginId, logErrors);
		// The description falls back to the first installed candidate when the selected one is
		// absent or not installed, and to empty when none is installed.
		var candidateSnapshot = family.Candidates.FirstOrDefault(
			item => item.Candidate == family.SelectedCandidate
				&& item.Installed)
			?? family.Candidates.FirstOrDefault(
				item => item.Installed);
		// An error always wins, so a disabled family with an error shows Problem rather than Off.
		var chip = errors.Count > 0
			? PluginChip.Problem
			: family.EffectiveState == PluginEffectiveState.Disabled
				? PluginChip.Off
				: PluginChip.OnByDefault;
		// ActiveVersion is null whenever the family is not turned on, even if a candidate is
		// selected.
		return new PluginRowModel(
			family.PluginId,
			name,
			IsCore: false,
			Enabled: family.RequestedEnabled,
			ActiveVersion: family.RequestedEnabled ? family.SelectedCandidate : null,
			new ShownList<string>(errors),
			new ShownList<PluginVersionModel>(
				versions.ToArray().OrderByDescending(item => item.Candidate, NewestFirst.Instance)),
			candidateSnapshot?.Description ?? string.Empty,
			chip);
	}

	/// <summary>
	/// Builds one row for a core plugin id, combining its candidates across every role that lists
	/// them.
	/// </summary>
	private static PluginRowModel CoreRow(
		string pluginId,
		ImmutableArray<CoreRoleSnapshot> roles,
		Func<string, int> logErrors,
		IReadOnlyDictionary<string, string> actionErrors,
		IEnumerable<ToolWarning> toolWarnings,
		HashSet<CandidateKey> blocked)
	{
		var errors = new List<string>();
		if (actionErrors.TryGetValue(pluginId, out var actionError))
		{
			errors.Add(actionError);
		}

		// The same version listed in two roles becomes one version model.
		var candidates = roles
			.SelectMany(role => role.Candidates)
			.Where(candidate => candidate.Candidate.PluginId == pluginId)
			.DistinctBy(candidate => candidate.Candidate)
			.ToArray();
		var advisories = Advisories(toolWarnings);
		// True if any version of this plugin runs in any role; this decides below whether
		// advisories follow the running or the selected version.
		var active = candidates.Any(candidate =>
			roles.Any(role => role.Running?.Candidate == candidate.Candidate));
		// Uses the first non-blank display name among the candidates, falling back to the plugin
		// id.
		var name = candidates.Select(item => item.DisplayName).FirstOrDefault(
			text => !string.IsNullOrWhiteSpace(text)) ?? pluginId;
		// If several versions are selected by different roles, the last one iterated becomes the
		// row's active version.
		CandidateKey? activeVersion = null;
		var versions = ImmutableArray.CreateBuilder<PluginVersionModel>();
		foreach (var item in candidates)
		{
			var key = item.Candidate;
			var all = roles.Where(role =>
				role.Candidates.Any(candidate => candidate.Candidate == key)).ToArray();
			var selected = all.Any(role => role.Selected == key);
			var running = all.Any(role => role.Running?.Candidate == key);
			if (selected)
			{
				activeVersion = key;
			}
			// Flags each role that selected this version while another one runs, for example "…
			// 2.0 is selected but 1.9 is running.", with the role's running reason appended when
			// present.
			foreach (var role in all.Where(role =>
				role.Selected == key && role.Running is not null && role.Running.Candidate != key))
			{
				errors.Add($"{CoreRoleNames.Display(role.RoleId)}: {key.Version} is selected but {role.Running!.Candidate.Version} is running."
					+ (role.RunningReason is { Length: > 0 } reason ? " " + reason : null));
			}
			if (item.FailedLastStart && selected)
			{
				errors.Add($"{key.Version} failed its last start.");
			}
			var blockedByLoadState = blocked.Contains(key);
			// The code is taken from the first role whose last switch diagnostic names this exact
			// version.
			var diagnostic = all.Select(role => role.LastSwitch?.Diagnostic)
				.FirstOrDefault(entry => entry is not null && entry.Candidate == key)?.Code;
			// Only a blocked version that is also selected adds an error; the same condition sets
			// CanRelease below.
			if (blockedByLoadState && selected)
			{
				errors.Add($"{key.Version} is blocked by the load log; release it to load it at the next start.");
			}
			var detailList = new List<string> { "Provides " + CoreRoleNames.List([.. all.Select(role => role.RoleId)]) };
			if (running)
			{
				detailList.Add("Running");
			}
			if (item.FailedLastStart)
			{
				detailList.Add("Failed last start");
			}
			if (blockedByLoadState)
			{
				detailList.Add(item.LastLoad is { } loadState
					? $"Blocked by the load log at {loadState.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm}"
					: "Blocked by the load log");
				if (diagnostic is not null)
				{
					detailList.Add("Diagnostic code: " + diagnostic);
				}
			}

			if (active ? running : selected)
			{
				detailList.AddRange(advisories);
			}
			// Only a user-installed version that is neither running nor selected can be removed at
			// its source.
			versions.Add(new PluginVersionModel(
				key,
				item.DisplayName,
				item.IsUserInstalled ? PluginVersionOrigin.UserInstalled : PluginVersionOrigin.Bundled,
				item.Fallback,
				!item.IsUserInstalled,
				selected,
				selected,
				running,
				running || selected ? PluginVersionRemoval.None :
					item.IsUserInstalled ? PluginVersionRemoval.Source : PluginVersionRemoval.None,
				new ShownList<string>(detailList))
			{
				Roles = new ShownList<string>(all.Select(role => role.RoleId)),
				IsBundledDefault = item.IsBundledDefault,
				LastAttempt = item.FailedLastStart ? "Failed its last start" : null,
				CanRelease = blockedByLoadState && selected
			});
		}
		errors.AddRange(Blocking(toolWarnings));
		AddLogErrors(errors, pluginId, logErrors);
		// The description comes from the selected version if there is one, otherwise from the
		// first candidate.
		var hostCandidate = candidates.FirstOrDefault(item => item.Candidate == activeVersion)
			?? candidates.FirstOrDefault();
		var description = hostCandidate?.Description ?? string.Empty;
		// Running is shown whenever some version is selected, even if none is actually running.
		var chip = errors.Count > 0
			? PluginChip.Problem
			: activeVersion is not null ? PluginChip.Running : PluginChip.OnByDefault;
		return new PluginRowModel(
			pluginId,
			name,
			IsCore: true,
			Enabled: activeVersion is not null,
			activeVersion,
			new ShownList<string>(errors),
			new ShownList<PluginVersionModel>(
				versions.ToArray().OrderByDescending(item => item.Candidate, NewestFirst.Instance)),
			description,
			chip);
	}

	/// <summary>The warnings that do not stop the plugin from offering its tools.</summary>
	private static string[] Advisories(IEnumerable<ToolWarning> warnings)
	{
		// Advisories and Blocking split the warnings with the same PreventsOffering test, so every
		// warning lands in exactly one of the two.
		return warnings
			.Where(warning => !ToolDeclarationRules.PreventsOffering(warning.Kind))
			.Select(warning => warning.Message)
			.ToArray();
	}

	/// <summary>The subset that prevents the plugin from offering at all - shown where that matters.</summary>
	private static IEnumerable<string> Blocking(IEnumerable<ToolWarning> warnings)
	{
		return warnings
			.Where(warning => ToolDeclarationRules.PreventsOffering(warning.Kind))
			.Select(warning => warning.Message);
	}

	private static void AddLogErrors(
		List<string> errors,
		string pluginId,
		Func<string, int> logErrors)
	{
		// A count of zero or less adds nothing; 1 gives the singular message and 3 gives "3 errors
		// in this run's log."
		var count = logErrors(pluginId);
		if (count > 0)
		{
			errors.Add(count == 1
				? "1 error in this run's log."
				: $"{count} errors in this run's log.");
		}
	}

	/// <summary>
	/// Orders candidate keys by version precedence and is used with OrderByDescending, so a higher
	/// result places a version earlier in the list.
	/// </summary>
	internal sealed class NewestFirst
		: IComparer<CandidateKey>
	{
		public static readonly NewestFirst Instance = new();

		public int Compare(CandidateKey? x, CandidateKey? y)
		{
			if (x is null || y is null)
			{
				// Null compares lower than any key, so under descending order it sorts last.
				return x is null ? y is null ? 0 : -1 : 1;
			}

			int result;
			try
			{
				// If either version fails to parse, the whole comparison falls back to ordinal
				// string order of the raw versions.
				result = PluginVersion.Precedence.Compare(PluginVersion.Parse(x.Version),
					PluginVersion.Parse(y.Version));
			}
			catch (FormatException)
			{
				result = StringComparer.Ordinal.Compare(x.Version, y.Version);
			}
			catch (ArgumentException)
			{
				result = StringComparer.Ordinal.Compare(x.Version, y.Version);
			}

			// On equal versions the comparison is reversed ordinal on SourceLocation, so under
			// descending order "a" lists before "b".
			return result == 0 ? StringComparer.Ordinal.Compare(y.SourceLocation, x.SourceLocation) : result;
		}
	}
}
