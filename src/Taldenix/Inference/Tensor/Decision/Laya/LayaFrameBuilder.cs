/*
 * Builds a capped token sequence for a decision question. Render turns each supported question
 * kind into option ids, option texts and a type code. Frame tokenizes the instructions and options
 * into a prefix, records where each option starts, and reports how many tokens are left for state.
 * Build calls Frame, then appends the encoded state within that budget and a closing token 50282.
 * Every "[MASK]" in instructions, options and state is replaced by a space before encoding.
 */
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;

namespace Taldenix.Inference.Tensor.Decision.Laya;

internal readonly record struct LayaFrame(
	int[] Prefix,
	int[] MarkerPositions,
	string[] OptionIds,
	int QuestionType,
	int StateBudget);

internal static class LayaSequenceBuilder
{
	/// <summary>
	/// Limits the encoded text of each option, so an option holds at most 49 tokens once its
	/// leading 50284 is counted.
	/// </summary>
	const int MaximumOptionLength = 48;

	public static LayaSequence Build(
		ILayaTokenizer tokenizer,
		JsonElement state,
		DecisionQuestion question,
		int maximumLength,
		int maximumHeadLength)
	{
		var frame = Frame(tokenizer, question, maximumLength, maximumHeadLength);
		var remainingStateBudget = frame.StateBudget;
		var values = new List<int>(maximumLength);
		values.AddRange(frame.Prefix);
		// The state is cut to the budget so that the closing token still fits within
		// maximumLength.
		values.AddRange(EncodeState(tokenizer, state).Take(remainingStateBudget));
		values.Add(50282);
		// Truncation only bites when the prefix alone is too long, for example when the kept
		// minimum of 8 head tokens overruns. Markers past the cut are dropped so every position
		// indexes into the array.
		return new LayaSequence(
			values.Take(maximumLength).ToArray(),
			frame.MarkerPositions.Where(marker => marker < maximumLength).ToArray(),
			frame.OptionIds,
			frame.QuestionType);
	}

	public static IReadOnlyList<int> EncodeState(ILayaTokenizer tokenizer, JsonElement state)
	{
		ArgumentNullException.ThrowIfNull(tokenizer);
		// A JSON string contributes its unquoted value, while any other kind contributes its raw
		// JSON text.
		var value = state.ValueKind == JsonValueKind.String
			? state.GetString() ?? string.Empty
			: state.GetRawText();
		return tokenizer.Encode(value.Replace("[MASK]", " ", StringComparison.Ordinal));
	}

	public static LayaFrame Frame(
		ILayaTokenizer tokenizer,
		DecisionQuestion question,
		int maximumLength,
		int maximumHeadLength)
	{
		ArgumentNullException.ThrowIfNull(tokenizer);
		ArgumentNullException.ThrowIfNull(question);
		var (questionType, optionIds, optionTexts, type) = Render(question);
		var instructions = question.Instructions.Replace("[MASK]", " ", StringComparison.Ordinal);
		var head = tokenizer.Encode($"{questionType} question: {instructions}").ToList();
		var options = optionTexts.Select(text =>
		{
			var output = new List<int>(1 + MaximumOptionLength) { 50284 };
			output.AddRange(tokenizer.Encode($" {text.Replace("[MASK]", " ", StringComparison.Ordinal)}").Take(MaximumOptionLength));
			return output;
		}).ToArray();
		// Example: with maximumHeadLength 128 and three 49-token options, headBudget is 128 - 147
		// = -19. Each option is then cut to max(4, 112 / 3) = 37 tokens, which leaves a headBudget
		// of 17.
		var headBudget = maximumHeadLength - options.Sum(item => item.Count);
		if (headBudget < 16)
		{
			var perOption = Math.Max(4, (maximumHeadLength - 16) / Math.Max(1, options.Length));
			for (var index = 0; index < options.Length; index++)
				options[index] = options[index].Take(perOption).ToList();
			headBudget = maximumHeadLength - options.Sum(item => item.Count);
		}
		head = head.Take(Math.Max(8, headBudget)).ToList();
		var values = new List<int>(maximumLength) { 50281 };
		values.AddRange(head);
		values.Add(50282);
		var markers = new List<int>(options.Length);
		foreach (var option in options)
		{
			// Each marker is the index of that option's 50284 token within the prefix.
			markers.Add(values.Count);
			values.AddRange(option);
		}
		values.Add(50282);
		// One slot is held back for the closing token that Build appends. The budget is clamped to
		// 0 when the prefix is already too long.
		var stateBudget = Math.Max(0, maximumLength - values.Count - 1);
		return new LayaFrame(values.ToArray(), markers.ToArray(), optionIds, type, stateBudget);
	}

	/// <summary>
	/// The type codes are 0 for choice, 1 for score and 2 for boolean. Score ids are the level
	/// indexes in invariant culture, and any other question subtype throws.
	/// </summary>
	static (string QuestionType, string[] OptionIds, string[] OptionTexts, int Type) Render(DecisionQuestion question)
	{
		switch (question)
		{
			case ChoiceDecisionQuestion choice:
				return ("choice",
					choice.Choices.Select(item => item.Id).ToArray(),
					choice.Choices.Select(item => string.IsNullOrEmpty(item.Description) ? item.Id : $"{item.Id}: {item.Description}").ToArray(), 0);
			case ScoreDecisionQuestion score:
				return ("score",
					score.Levels.Select((_, index) => index.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
					score.Levels.Select((item, index) => $"level {index}: {item.Description}").ToArray(), 1);
			case BooleanDecisionQuestion boolean:
				// A boolean question always yields two options in false, true order, with default
				// wording when a description is empty.
				return ("boolean", new[] { "false", "true" },
					new[] { $"false: {(string.IsNullOrEmpty(boolean.FalseDescription) ? "no, the statement does not hold" : boolean.FalseDescription)}", $"true: {(string.IsNullOrEmpty(boolean.TrueDescription) ? "yes, the statement holds" : boolean.TrueDescription)}" }, 2);
			default:
				throw new ArgumentOutOfRangeException(nameof(question));
		}
	}
}
