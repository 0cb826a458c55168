/*
 * Immutable record holding two resolved revision strings, their merge bases, ahead counts and
 * mutual containment flags.
 */
namespace Taldenix.Common.Git;

/// <summary>
/// Record equality compares MergeBases by list reference, not by its elements.
/// </summary>
public sealed record GitAncestryResult
(
    string ResolvedLeft,
    string ResolvedRight,
    IReadOnlyList<string> MergeBases,
    int LeftAhead,
    int RightAhead,
    bool LeftContainsRight,
    bool RightContainsLeft
);
