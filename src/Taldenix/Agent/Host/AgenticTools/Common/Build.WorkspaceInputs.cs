using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Shared builds-tool input schemas.
/// </summary>
internal static class BuildWorkspaceInputs
{
	/// <summary>The fully optional workspace selector shared by discovery, building, and artifact tools.</summary>
	public static JsonObject WorkspaceSchema() =>
		ToolSchemas.Text();
}
