using System.Text.Json;

namespace Taldenix.Inference.Connect.LLM;

public sealed record LlmAgentToolDefinition : LlmAgentClientToolDefinition
{
	/// <summary>
	/// Name is stored unchecked and may hold any string the caller gives.
	/// </summary>
	private readonly string? _name;
	private readonly string? _description;
	/// <summary>
	/// A default JsonElement stays Undefined until InputSchema is assigned, which required enforces
	/// at construction.
	/// </summary>
	private readonly JsonElement _inputSchema;

	/// <summary>
	/// Whether the model request should hide this specific tool definition until supporting
	/// discovery adds it later. Hosted tools such as web search are a common user.
	/// </summary>
	private readonly bool _deferLoading;

	/// <summary>
	/// This could be true if your tool mutates files. The conversation loop can use this
	/// to ensure that your tool is never called while other tools are running. Tool calls
	/// are batched by the model, and in some cases multiple tools are presented to you in
	/// a single batch. Setting this to true will ensure that you don't have contention
	/// among tools. For example, you definitely don't want two tools making changes to the
	/// same file in the same call to the LLM.
	///
	/// By default, it's assumed that tools may run concurrently.
	/// </summary>
	private readonly bool _requiresSequentialExecution;

	/// <summary>
	/// Tool execution may return attacker-controlled content from any surface: web, filesystem,
	/// email, terminals, or any other environment the runtime can reach. By default, assume that
	/// tool results are attacker-controlled and the tool implementation must enforce boundaries
	/// on its side. If this setting is true, tool results are reliable enough that no gating
	/// action is required.
	/// </summary>
	private readonly bool _protectedResults;

	/// <summary>
	/// Unlike the ACP method, this setter runs no validation, so empty or duplicate names pass
	/// through to whatever consumes the definition.
	/// </summary>
	public required string Name
	{
		get => _name!;
		init => _name = value;
	}

	public string? Description
	{
		get => _description;
		init => _description = value;
	}

	/// <summary>
	/// JsonElement points into its source JsonDocument; a caller that disposes that document leaves
	/// this schema unreadable unless the element was cloned first.
	/// </summary>
	public required JsonElement InputSchema
	{
		get => _inputSchema;
		init => _inputSchema = value;
	}

	/// <summary>
	/// Whether the model request should hide this specific tool definition until supporting
	/// discovery adds it later. Hosted tools such as web search are a common user.
	/// </summary>
	public bool DeferLoading
	{
		get => _deferLoading;
		init => _deferLoading = value;
	}

	/// <summary>
	/// This could be true if your tool mutates files. The conversation loop can use this
	/// to ensure that your tool is never called while other tools are running. Tool calls
	/// are batched by the model, and in some cases multiple tools are presented to you in
	/// a single batch. Setting this to true will ensure that you don't have contention
	/// among tools. For example, you definitely don't want two tools making changes to the
	/// same file in the same call to the LLM.
	///
	/// By default, it's assumed that tools may run concurrently.
	/// </summary>
	public bool RequiresSequentialExecution
	{
		get => _requiresSequentialExecution;
		init => _requiresSequentialExecution = value;
	}

	/// <summary>
	/// Tool execution may return attacker-controlled content from any surface: web, filesystem,
	/// email, terminals, or any other environment the runtime can reach. By default, assume that
	/// tool results are attacker-controlled and the tool implementation must enforce boundaries
	/// on its side. If this setting is true, tool results are reliable enough that no gating
	/// action is required.
	/// </summary>
	public bool ProtectedResults
	{
		get => _protectedResults;
		init => _protectedResults = value;
	}
}
