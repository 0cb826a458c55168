using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Tool progress streaming straight out of the running tool.
/// </summary>
public sealed record AgentToolProgress(Guid RunId, string CallId, ToolProgress Progress)
	: AgentActivity(RunId);

/// <summary>
/// A tool call the model is writing: its item, call id and tool name.
/// </summary>
public sealed record AgentToolCallWriting(Guid RunId, string ItemId, string CallId, string Name)
	: AgentActivity(RunId);
