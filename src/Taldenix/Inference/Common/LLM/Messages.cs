using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

/// <summary>Provider-hosted tool result reported by a completed response.</summary>
public sealed record LlmHostedToolCall
{
	private readonly LlmHostedToolOutput output;
	private readonly string callId;
	private readonly LlmHostedToolKind kind;
	private readonly string name;
	private readonly string status;
	private readonly JsonElement? input;

	/// <summary>Creates a provider-hosted tool record.</summary>
	public LlmHostedToolCall(string CallId, LlmHostedToolKind Kind,
		string Name, string Status, JsonElement? Input,
		LlmHostedToolOutput Output) =>
		(this.CallId, this.Kind, this.Name, this.Status, input, this.Output) =
		(CallId, Kind, Name, Status, Input?.Clone(), Output);

	/// <summary>The normalized output observed inline.</summary>
	public LlmHostedToolOutput Output
	{
		get => output;
		init => output = value;
	}

	/// <summary>The provider identifier.</summary>
	[JsonRequired]
	public string CallId
	{
		get => callId;
		init => callId = value;
	}

	/// <summary>The tool kind.</summary>
	[JsonRequired]
	public LlmHostedToolKind Kind
	{
		get => kind;
		// Rejects casts of undefined numbers such as (LlmHostedToolKind)7, whether they come from
		// the constructor or from a with-expression.
		init => kind = HostedSnapshot.Defined(value);
	}

	/// <summary>The provider-reported tool name.</summary>
	[JsonRequired]
	public string Name
	{
		get => name;
		init => name = HostedSnapshot.Identity(value);
	}

	/// <summary>The provider-reported final status.</summary>
	[JsonRequired]
	public string Status
	{
		get => status;
		init => status = value;
	}

	/// <summary>The provider-reported input object.</summary>
	public JsonElement? Input
	{
		get => input;
		init => input = value;
	}

	/// <summary>Deconstructs the record into its values.</summary>
	public void Deconstruct(out string CallId, out LlmHostedToolKind Kind,
		out string Name, out string Status, out JsonElement? Input,
		out LlmHostedToolOutput Output)
	{
		CallId = this.CallId;
		Kind = this.Kind;
		Name = this.Name;
		Status = this.Status;
		Input = this.Input;
		Output = this.Output;
	}
}

/// <summary>A ProviderHosted invocation has started.</summary>
public sealed record LlmHostedToolCallStartedEvent : LlmStreamEvent
{
	private readonly string callId;
	private readonly LlmHostedToolKind kind;
	private readonly string name;

	/// <summary>Creates a hosted-tool start event.</summary>
	public LlmHostedToolCallStartedEvent(string CallId, LlmHostedToolKind Kind,
		string Name)
	{
		// The constructor checks each value itself, since assigning fields directly skips the init
		// accessors.
		callId = HostedSnapshot.Identity(CallId);
		kind = HostedSnapshot.Defined(Kind);
		name = HostedSnapshot.Identity(Name);
	}

	/// <summary>The provider identifier.</summary>
	[JsonRequired]
	public string CallId
	{
		get => callId;
		// The init accessors repeat the constructor's checks so that a with-expression or JSON
		// binding cannot bring in a blank id.
		init => callId = HostedSnapshot.Identity(value);
	}

	/// <summary>The tool kind.</summary>
	[JsonRequired]
	public LlmHostedToolKind Kind
	{
		get => kind;
		init => kind = HostedSnapshot.Defined(value);
	}

	/// <summary>The provider-reported tool name.</summary>
	[JsonRequired]
	public string Name
	{
		get => name;
		init => name = HostedSnapshot.Identity(value);
	}

	/// <summary>Deconstructs the event into its values.</summary>
	public void Deconstruct(out string CallId, out LlmHostedToolKind Kind,
		out string Name)
	{
		CallId = this.CallId;
		Kind = this.Kind;
		Name = this.Name;
	}
}

/// <summary>A ProviderHosted invocation reports observable progress.</summary>
public sealed record LlmHostedToolCallProgressEvent : LlmStreamEvent
{
	private readonly string callId;
	private readonly LlmHostedToolPhase phase;

	/// <summary>Creates a hosted-tool progress event.</summary>
	public LlmHostedToolCallProgressEvent(string CallId, LlmHostedToolPhase Phase)
	{
		// Progress events carry only the id, so a blank id would leave nothing to match them to
		// their start event.
		callId = HostedSnapshot.Identity(CallId);
		phase = HostedSnapshot.Defined(Phase);
	}

	/// <summary>The provider identifier.</summary>
	[JsonRequired]
	public string CallId
	{
		get => callId;
		init => callId = HostedSnapshot.Identity(value);
	}

	/// <summary>The observed phase.</summary>
	[JsonRequired]
	public LlmHostedToolPhase Phase
	{
		get => phase;
		init => phase = HostedSnapshot.Defined(value);
	}

	/// <summary>Deconstructs the event into its values.</summary>
	public void Deconstruct(out string CallId, out LlmHostedToolPhase Phase)
	{
		CallId = this.CallId;
		Phase = this.Phase;
	}
}

/// <summary>A ProviderHosted invocation has final output.</summary>
public sealed record LlmHostedToolCallCompletedEvent : LlmStreamEvent
{
	private readonly LlmHostedToolCall call;

	/// <summary>Creates a hosted-tool completion event.</summary>
	public LlmHostedToolCallCompletedEvent(LlmHostedToolCall Call) =>
		call = HostedSnapshot.Required(Call);

	/// <summary>The raw invocation record.</summary>
	[JsonRequired]
	public LlmHostedToolCall Call
	{
		get => call;
		init => call = HostedSnapshot.Required(value);
	}

	/// <summary>Deconstructs the event into its values.</summary>
	public void Deconstruct(out LlmHostedToolCall Call)
	{
		Call = this.Call;
	}
}

/// <summary>A URL citation without fetched content.</summary>
public sealed record LlmCitation
{
	private readonly string? title;
	private readonly int? startIndex;
	private readonly int? endIndex;
	private readonly string url;

	/// <summary>Creates a citation.</summary>
	public LlmCitation(string Url, string? Title = null, int? StartIndex = null,
		int? EndIndex = null) =>
		(this.Title, this.StartIndex, this.EndIndex, this.Url) =
		(Title, StartIndex, EndIndex, Url);

	/// <summary>The provider-reported source title, when present.</summary>
	public string? Title
	{
		get => title;
		init => title = value;
	}

	/// <summary>The inclusive output start, when specific span metadata exists.</summary>
	public int? StartIndex
	{
		get => startIndex;
		init => startIndex = value;
	}

	/// <summary>The exclusive output end, when specific span metadata exists.</summary>
	public int? EndIndex
	{
		get => endIndex;
		init => endIndex = value;
	}

	/// <summary>The citation URL.</summary>
	[JsonRequired]
	public string Url
	{
		get => url;
		// Required allows an empty Url, unlike Identity, which would also reject whitespace.
		init => url = HostedSnapshot.Required(value);
	}

	/// <summary>Deconstructs the citation into its values.</summary>
	public void Deconstruct(out string Url, out string? Title,
		out int? StartIndex, out int? EndIndex)
	{
		Url = this.Url;
		Title = this.Title;
		StartIndex = this.StartIndex;
		EndIndex = this.EndIndex;
	}
}

/// <summary>A separate completed URL citation attached to output.</summary>
public sealed record LlmCitationEvent : LlmStreamEvent
{
	private readonly LlmCitation citation;

	/// <summary>Creates a citation event.</summary>
	public LlmCitationEvent(LlmCitation Citation) =>
		citation = HostedSnapshot.Required(Citation);

	/// <summary>The completed citation.</summary>
	[JsonRequired]
	public LlmCitation Citation
	{
		get => citation;
		init => citation = HostedSnapshot.Required(value);
	}

	/// <summary>Deconstructs the event into its values.</summary>
	public void Deconstruct(out LlmCitation Citation)
	{
		Citation = this.Citation;
	}
}

internal static class HostedSnapshot
{
	/// <summary>
	/// Copies into a fresh array, so later changes to the caller's list do not show through; null
	/// stays null.
	/// </summary>
	internal static IReadOnlyList<T>? List<T>(IReadOnlyList<T>? value) =>
		value is null ? null : Array.AsReadOnly(value.ToArray());

	internal static T Required<T>(T value) where T : class
	{
		ArgumentNullException.ThrowIfNull(value);
		return value;
	}

	internal static string Identity(string? value)
	{
		// Throws ArgumentNullException on null and ArgumentException on "" or whitespace-only text
		// such as "  ".
		ArgumentException.ThrowIfNullOrWhiteSpace(value);
		return value;
	}

	internal static T Defined<T>(T value) where T : struct, Enum
	{
		// Enum.IsDefined checks for an exact named value, so any number without a name is
		// rejected.
		if (!Enum.IsDefined(value)) throw new ArgumentOutOfRangeException(nameof(value));
		return value;
	}
}
