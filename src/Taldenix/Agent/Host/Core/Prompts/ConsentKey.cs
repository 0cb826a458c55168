namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// Identifies one question a feature may put about a subject it manages.
/// </summary>
/// <param name="Subject">What the feature is asking about.</param>
public sealed record ConsentKey(string Source, string FeatureId, string Subject);
