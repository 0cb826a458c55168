using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Represents one optional ACP remote authentication method. Values are metadata only; intentionally
/// do not embed or echo any secret values hidden inside <see cref="Flow"/>.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAcpAuthenticationMethod
{
	/// <summary>
	/// Fields back init-only setters so every assignment, including JSON deserialization, runs
	/// through the validators below.
	/// </summary>
	private readonly string? _id;
	private readonly string? _name;
	private readonly string? _description;
	private readonly LlmAcpAuthenticationFlow _flow;

	public required string Id
	{
		get => _id!;
		// Id and Name are checked at init; the getters' null-forgiving reads rely on both being
		// required.
		init => _id = CallerData.Id(value);
	}

	public required string Name
	{
		get => _name!;
		init => _name = CallerData.Required(value);
	}

	public string? Description
	{
		get => _description;
		init => _description = value;
	}

	[JsonRequired]
	public LlmAcpAuthenticationFlow Flow
	{
		get => _flow;
		init => _flow = RuntimeAuthData.Defined(value);
	}

	/// <summary>
	/// Only the type name is printed, so no field value can leak into logs.
	/// </summary>
	public override string ToString() => nameof(LlmAcpAuthenticationMethod) + " { <redacted> }";
}
