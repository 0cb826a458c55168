/*
 * Declares the grep and files_search tools the plugin publishes. Each has a name, a description
 * shown to the agent, a paged JSON input schema and a read-only effect.
 */
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticSearch;

internal static class SearchToolDefinitions
{
	public const string Grep = "grep";
	/// <summary>
	/// This must match the tool name FilesSearchTool passes to FileSearch and the names listed in
	/// SearchGuidance.
	/// </summary>
	public const string FilesSearch = "files_search";
	/// <summary>
	/// Only grep declares a primary input, which is a path.
	/// </summary>
	private static readonly PrimaryInputDeclaration PathInput = new(
		PrimaryInputKind.Path,
		"/path");
	/// <summary>
	/// Only pattern is required here. Grep spells ignore_case in snake case, while files_search
	/// uses ignoreCase.
	/// </summary>
	public static AgentToolDefinition GrepDefinition { get; } = new(
		Grep,
		"Search file contents for a regular expression. Returns each match's file, line number and line, in sorted path order, with each file's sha256. Folders named .git, node_modules, bin, obj, .vs, dist, target and tmp are not searched. Files that time out or are not text are listed as skipped, and the result then says it is not complete. A long result continues with the returned cursor.",
		ToolSchemas.Input(
			ToolSchemas.Paged(new()
			{
				["pattern"] = ToolSchemas.Text(),
				["path"] = ToolSchemas.Text(),
				["glob"] = ToolSchemas.Text(),
				["ignore_case"] = ToolSchemas.Boolean()
			}),
			"pattern"),
		null,
		ToolEffect.ReadOnly,
		false,
		PrimaryInput: PathInput)
	{
		OutputKeep = ToolOutputKeep.Tail
	};
	/// <summary>
	/// No property is required, so roots may be left out, and FilesSearchTool then falls back to
	/// the working directory. The roots, query and includeExcluded keys here are names that tool
	/// reads directly.
	/// </summary>
	public static AgentToolDefinition FilesSearchDefinition { get; } =
		new(
			FilesSearch,
			"Search live files, including untracked files, in path order. Matching is literal by default or .NET regex, line by line. Results include sha256. Without query, globs is required and results are paths. Excludes .git, node_modules, bin, obj, .vs, dist, target and tmp; includeExcluded includes all except .git. Skipped files are listed. complete requires no skips and the last page. Continue with the returned cursor.",
			ToolSchemas.Input(
				ToolSchemas.Paged(
					new JsonObject
					{
						["roots"] = new JsonObject
						{
							["type"] = "array",
							["minItems"] = 1,
							["maxItems"] = 64,
							["items"] = ToolSchemas.Text()
						},
						["query"] = ToolSchemas.Text(),
						["mode"] = ToolSchemas.Enum(["literal", "regex"]),
						["globs"] = new JsonObject
						{
							["type"] = "array",
							["items"] = ToolSchemas.Text()
						},
						["ignoreCase"] = ToolSchemas.Boolean(),
						["contextLines"] = ToolSchemas.Integer(0, 20),
						["resultMode"] = ToolSchemas.Enum(["matches", "paths", "count"]),
						["includeExcluded"] = ToolSchemas.Boolean()
					})),
			null,
			ToolEffect.ReadOnly,
			false)
		{
			OutputKeep = ToolOutputKeep.Tail
		};
}
