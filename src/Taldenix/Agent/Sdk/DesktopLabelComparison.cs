namespace Taldenix.Agent.Sdk;

/// <summary>
/// Content-free, agent-local comparison of a synthetic expected label against
/// an observed on-screen label string.
/// </summary>
/// <param name="Expected">The synthetic expected label text (never real user data).</param>
/// <param name="Observed">The observed label string from the screen.</param>
/// <param name="Comparison">"exact" when Expected and Observed are byte-identical, "mismatch" otherwise.</param>
public sealed record DesktopLabelComparison(
    string Expected,
    string Observed,
    string Comparison);
