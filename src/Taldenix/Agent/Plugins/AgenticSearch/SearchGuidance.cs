/*
 * Holds the guidance clauses the plugin registers, which steer the agent to the search tools
 * instead of shell searches.
 */
using Taldenix.Agent.Host.AgenticTools.Common;

namespace Taldenix.Agent.Plugins.AgenticSearch;

internal static class SearchGuidance
{
	/// <summary>
	/// Each {n} takes the nth tool name in its clause's list.
	/// </summary>
	public static IReadOnlyList<ToolClause> Clauses { get; } =
	[
		new(
			"Search live file text with {0}; prefer available symbol tools for structural questions.",
			["files_search"]),
		new(
			"Search text with {0} or {1}, and find files by name with {0} and globs, not grep, rg or find in a shell command.",
			["files_search", "grep"])
	];
}
