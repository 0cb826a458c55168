/*
 * Translates between the Antigravity CLI's JSON wire format and typed records. WriteUserInput
 * frames a prompt as one user event per line. Parse decodes one streamed line into an init, step,
 * result or unrecognized event, and ParseResultEnvelope decodes a single result object. Every
 * structural check they make fails with the same LlmProviderException. AntigravityStepLedger then
 * deduplicates step updates by index, optionally sharing claimed (generation, index) pairs with
 * other holders of one set, and sums usage from final agent_response and checkpoint steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class AntigravityProtocol
{
	/// <summary>
	/// ConversationId rejects any identifier longer than this.
	/// </summary>
	private const int MaximumConversationIdLength = 128;

	/// <summary>
	/// Produces the newline-framed input accepted by <c>--input-format stream-json</c>.
	/// The message object is built with the JSON serializer, so every prompt is escaped
	/// losslessly rather than interpolated into a JSON string.
	/// </summary>
	public static string WriteUserInput(string prompt)
	{
		var message = new System.Text.Json.Nodes.JsonObject
		{
			["event"] = "user",
			["message"] = new System.Text.Json.Nodes.JsonObject { ["content"] = prompt },
		};
		// ToJsonString writes compact JSON and escapes newlines inside the prompt, so the appended
		// newline is the only line break in the frame.
		return message.ToJsonString() + "\n";
	}

	public static AntigravityEvent Parse(string line)
	{
		try
		{
			using var doc = JsonDocument.Parse(line);
			var root = doc.RootElement;
			// A root that is an array or a bare value is malformed, not ignored.
			if (root.ValueKind != JsonValueKind.Object) throw Malformed();
			// A missing, non-string or unknown event name falls to the default arm, giving
			// AntigravityUnrecognizedEvent rather than an error. An init whose conversation_id
			// fails ConversationId, such as "a b", throws instead.
			return String(root, "event") switch
			{
				"init" => new AntigravityInit(ConversationId(String(root, "conversation_id")) ?? throw Malformed()),
				"step_update" => root.TryGetProperty("step_update", out var step) && step.ValueKind == JsonValueKind.Object
					? ParseStep(step) : throw Malformed(),
				"result" => root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object
					? ParseResult(result) : throw Malformed(),
				_ => new AntigravityUnrecognizedEvent(),
			};
		}
		catch (JsonException ex)
		{
			// JSON syntax errors are rewrapped so callers catch one exception type, with the
			// parser error kept as the inner exception.
			throw Malformed(ex);
		}
	}

	/// <summary>
	/// Decodes the object emitted by <c>--output-format json</c>. The headless CLI therefore uses
	/// the same Antigravity result contract whether stdout contains one JSON object or one JSON
	/// object per line.
	/// </summary>
	public static AntigravityResult ParseResultEnvelope(string json)
	{
		try
		{
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object) throw Malformed();
			// Here the root object is the result body itself, not an envelope with an event field.
			return ParseResult(doc.RootElement);
		}
		catch (JsonException ex)
		{
			throw Malformed(ex);
		}
	}

	/// <summary>
	/// Accepts 1 to 128 characters of ASCII letters, digits, '-' or '_'. For example, "conv_01-a"
	/// passes, while null, "" or "a.b" give null.
	/// </summary>
	public static string? ConversationId(string? value)
		=> value is { Length: > 0 and <= MaximumConversationIdLength }
			&& value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
			? value
			: null;

	private static AntigravityStep ParseStep(JsonElement step)
	{
		var state = String(step, "state");
		var stepType = String(step, "step_type");
		// step_index must be a non-negative integer within int range, so 2.5 or -1 fails. state
		// must be exactly ACTIVE, DONE or ERROR, and step_type must be non-empty.
		if (!step.TryGetProperty("step_index", out var stepIndex) || !stepIndex.TryGetInt32(out var index)
			|| index < 0 || state is not ("ACTIVE" or "DONE" or "ERROR") || string.IsNullOrEmpty(stepType))
			throw Malformed();

		AntigravityToolStep? tool = null;
		if (string.Equals(stepType, "tool", StringComparison.Ordinal))
		{
			var toolInfo = step.TryGetProperty("tool_info", out var info) && info.ValueKind == JsonValueKind.Object
				? info : default(JsonElement?);
			var name = toolInfo.HasValue ? String(toolInfo.Value, "name") : null;
			// The name comes from tool_info.name, falling back to a top-level tool_name; if
			// neither is present, the step is malformed.
			name ??= String(step, "tool_name") ?? throw Malformed();
			// Clone detaches the parameters from the JsonDocument that Parse disposes on return;
			// absent or non-object parameters become an empty object.
			var parameters = toolInfo.HasValue && toolInfo.Value.TryGetProperty("parameters", out var p)
				&& p.ValueKind == JsonValueKind.Object ? p.Clone() : JsonElement.Parse("{}");
			var output = toolInfo.HasValue ? String(toolInfo.Value, "output") : null;
			string? error = null;
			// The error is read from tool_info whenever that object exists, otherwise from the
			// step itself. An error object without a string message gets the generic text.
			var errorOwner = toolInfo ?? step;
			if (errorOwner.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object)
			{
				error = String(e, "message") ?? "The native tool reported an error.";
			}
			tool = new AntigravityToolStep(name, parameters, output, error);
		}

		return new AntigravityStep(
			String(step, "conversation_id"),
			index,
			state,
			stepType,
			String(step, "text_delta"),
			tool,
			ParseUsage(step));
	}

	/// <summary>
	/// Missing status and response become empty strings, not null. Any structured_output other than
	/// null is cloned, including strings and arrays.
	/// </summary>
	private static AntigravityResult ParseResult(JsonElement result)
		=> new(
			String(result, "conversation_id"),
			String(result, "status") ?? string.Empty,
			String(result, "response") ?? string.Empty,
			result.TryGetProperty("structured_output", out var so) && so.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
				? so.Clone() : null,
			ParseUsage(result),
			ReadError(result));

	internal static string? ReadError(JsonElement result)
	{
		var value = String(result, "error");
		// A blank error is reported as no error at all.
		return string.IsNullOrWhiteSpace(value) ? null : SanitizeDiagnostic(value);
	}

	internal static string SanitizeDiagnostic(string source)
	{
		// Line breaks become spaces so the diagnostic stays on one line. The result is capped at
		// 512 characters plus "...", so a 600-character message comes out 515 long.
		var sanitized = SecretRedactor.Sanitize(source, null).ReplaceLineEndings(" ").Trim();
		return sanitized.Length <= 512 ? sanitized : sanitized[..512] + "...";
	}

	private static AntigravityUsage? ParseUsage(JsonElement owner)
	{
		if (!owner.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return null;
		var invalid = false;
		// A missing or null counter is simply absent. A negative, fractional or non-numeric
		// counter sets invalid, which makes Normalize discard the whole usage.
		long? Counter(string name)
		{
			if (!usage.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
			if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var count) && count >= 0) return count;
			invalid = true;
			return null;
		}

		return new AntigravityUsage(
			Counter("input_tokens"), Counter("output_tokens"), Counter("thinking_tokens"),
			Counter("cache_read_tokens"), Counter("total_tokens"), invalid);
	}

	/// <summary>
	/// A property that is missing or not a string reads as null, never as an error.
	/// </summary>
	private static string? String(JsonElement owner, string name)
		=> owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

	private static LlmProviderException Malformed(Exception? innerException = null) => new(
		"Antigravity CLI returned malformed streaming JSON.", LlmTransport.GoogleAntigravityCli, null,
		"antigravity_cli_invalid_json", null, null, null, innerException);
}

/// <summary>
/// Holds the final data of each finished step by index, so repeated or conflicting final reports
/// can be detected.
/// </summary>
internal sealed class AntigravityStepLedger
{
	private int _generation;
	/// <summary>
	/// When supplied, this set is shared. A final step whose (generation, index) is already claimed
	/// in it by any holder is neither reported nor counted again.
	/// </summary>
	private System.Collections.Generic.ISet<(int Generation, int StepIndex)>? _accounted;
	private readonly Dictionary<int, AntigravityStep> _done;

	public AntigravityStepLedger(
		int generation = 0,
		System.Collections.Generic.ISet<(int Generation, int StepIndex)>? accounted = null)
	{
		_generation = generation;
		_accounted = accounted;
		_done = new Dictionary<int, AntigravityStep>();
	}

	/// <summary>
	/// ACTIVE step 3 returns true; DONE 3 then returns true and is stored. A later ACTIVE 3 returns
	/// false, and a repeated DONE 3 with equal content returns false, while differing content
	/// throws.
	/// </summary>
	public bool Record(AntigravityStep step)
	{
		if (!step.IsDone)
			return !_done.ContainsKey(step.StepIndex)
				&& _accounted?.Contains((_generation, step.StepIndex)) != true;
		if (_done.TryGetValue(step.StepIndex, out var previous))
		{
			if (!SameContent(previous, step))
				throw new InvalidDataException("Antigravity CLI reported conflicting final data for one step.");
			// The latest copy of a repeated final replaces the stored one, so its usage, which
			// SameContent ignores, reflects the last report.
			_done[step.StepIndex] = step;
			return false;
		}
		// A step already claimed in the shared set is not stored, so it adds nothing to Usage.
		if (_accounted != null && !_accounted.Add((_generation, step.StepIndex))) return false;
		_done.Add(step.StepIndex, step);
		return true;
	}

	public LlmUsage? Usage
	{
		get
		{
			LlmUsage? total = null; var first = true;
			// Only agent_response and checkpoint steps contribute; with no such steps the total
			// stays null.
			foreach (var step in _done.Values.Where(step => step.StepType is "agent_response" or "checkpoint"))
			{
				total = Internal.UsageTotals.Add(total, Normalize(step.Usage), first);
				first = false;
			}
			return total;
		}
	}

	public static LlmUsage? Normalize(AntigravityUsage? usage)
	{
		// Invalid or absent usage yields null rather than partial counts.
		if (usage is not { Invalid: false })
			return null;
		var input = Count(usage.InputTokens);
		var output = Count(usage.OutputTokens);
		var total = Count(usage.TotalTokens);
		// A missing total is derived from the other two counts: 1200 input plus 300 output gives
		// 1500. If the sum exceeds int.MaxValue, as with 2,000,000,000 plus 500,000,000, Count
		// makes the total null.
		if (usage.TotalTokens is null && input is not null && output is not null)
			total = Count(checked((long)input.Value + output.Value));
		return input is null && output is null && total is null
			? null
			: new LlmUsage(input, output, total);
	}

	/// <summary>
	/// Values outside int range become null instead of wrapping.
	/// </summary>
	private static int? Count(long? value)
		=> value is >= 0 and <= int.MaxValue ? (int)value.Value : null;

	/// <summary>
	/// Usage, parameters, state and conversation id are not compared, so finals that differ only in
	/// those count as the same.
	/// </summary>
	private static bool SameContent(AntigravityStep left, AntigravityStep right)
		=> left.StepType == right.StepType
			&& left.TextDelta == right.TextDelta
			&& left.Tool?.Name == right.Tool?.Name
			&& left.Tool?.Output == right.Tool?.Output
			&& left.Tool?.ErrorMessage == right.Tool?.ErrorMessage;
}
