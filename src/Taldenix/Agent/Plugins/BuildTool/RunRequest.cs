namespace Taldenix.Agent.Plugins.BuildTool;

using System.Text.Json.Nodes;

/// <summary>Validated destructive-run request before the model-approval gate.</summary>
internal sealed record RunRequest(string Target, string Configuration, JsonNode Selection, bool Tests);
