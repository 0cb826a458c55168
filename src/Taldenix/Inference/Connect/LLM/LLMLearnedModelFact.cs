namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// A named fact recorded about a model, with the time it was learned.
/// </summary>
public sealed record LlmLearnedModelFact(string ModelId, string Name, string Value, DateTimeOffset? LearnedAt);
