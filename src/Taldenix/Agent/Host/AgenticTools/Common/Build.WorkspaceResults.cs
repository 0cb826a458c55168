using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// The rendering of a discovered workspace configuration — action and
/// profile names.
/// </summary>
internal static class BuildWorkspaceResults
{
	/// <summary>One addable unit per action/other-system action, flattened in order.</summary>
	public static IReadOnlyList<PageUnit> ActionUnits(WorkspaceConfiguration configuration)
	{
		var units = new List<PageUnit>();
		// Build actions come before other-system actions, and this order is the offset space page
		// cursors index into.
		units.AddRange(configuration.Configuration.BuildActions.Select(action => new PageUnit(
			ActionText(action), "actions",
			BuildDiscovery.ActionJson(action))));
		units.AddRange(configuration.Configuration.OtherSystemActions.Select(other => new PageUnit(
			$"{other.Name}: not available on {configuration.Configuration.SystemName} (runs on {string.Join(", ", other.SystemNames)}).",
			"otherSystemActions",
			new JsonObject { ["name"] = other.Name, ["runsOn"] = new JsonArray(other.SystemNames.Select(name => (JsonNode)name).ToArray()) })));
		return units;
	}

	/// <summary>Profile names as a data/array fragment.</summary>
	public static JsonArray ProfileNames(WorkspaceConfiguration configuration)
		=> new([.. configuration.Configuration.BuildProfiles.Select(profile => (JsonNode)profile.Name)]);

	/// <summary>The configuration preamble every grounded builds tool writes first.</summary>
	public static void ConfigurationHeader(ToolResultBuilder result, WorkspaceConfiguration configuration)
	{
		result.AddLine("Workspace: " + configuration.Workspace);
		// A null hash means the workspace has no configuration file, not that the file is empty.
		result.AddLine(configuration.ConfigHash is { } hash
			? ".agent-ds/project.json: " + configuration.Configuration.BuildActions.Count.ToString(CultureInfo.InvariantCulture) + " action(s), configHash " + hash
			: "No .agent-ds/project.json, so the workspace defines no build actions or profiles.");
		if (configuration.Configuration.BuildProfiles.Count > 0)
		{
			result.AddLine("Build profiles: " +
				string.Join(", ", configuration.Configuration.BuildProfiles.Select(profile => profile.Name)) +
				(configuration.Configuration.DefaultBuildProfile is { } defaultName ? "; default " + defaultName : "; no default"));
		}
	}

	/// <summary>One action's discovery line — purpose, description, parameters, steps, bundle.</summary>
	private static string ActionText(BuildAction action)
	{
		// The purpose is always shown in parentheses, even when no description follows.
		var text = new System.Text.StringBuilder("Action ").Append(action.Name).Append(" (").Append(action.Purpose).Append(')');
		if (action.Description is { } description)
		{
			text.Append(": ").Append(description);
		}

		// A declared parameter must be visible in discovery: the names it can take, the pattern
		// each must match, and what it is for.
		if (action.Parameters.Count > 0)
		{
			text.Append(". Parameters: ").Append(string.Join(", ",
				action.Parameters.Select(parameter => parameter.Name + " matching " + parameter.Pattern +
					(parameter.Description is { } description ? " (" + description + ")" : string.Empty))));
		}

		// Steps are numbered from 0 and shown only by kind; command contents are never included in
		// the discovery text.
		text.Append(". Steps: ").Append(string.Join(", ", action.Commands.Select((command, index) =>
			index.ToString(CultureInfo.InvariantCulture) + " " + (command.Dotnet is null ? "command" : "dotnet"))));
		if (action.HostBundlePath is { } bundle)
		{
			text.Append(". Host bundle: ").Append(bundle);
		}

		return text.ToString();
	}
}
