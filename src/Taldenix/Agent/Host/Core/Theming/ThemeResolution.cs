
/*
 * Pairs a resolved theme with the key it was resolved under.
 */
namespace Taldenix.Agent.Host.Core.Theming;

public sealed record ThemeResolution(
    Theme Theme,
    string Key);
