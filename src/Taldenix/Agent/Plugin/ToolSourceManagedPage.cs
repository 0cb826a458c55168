/*
 * Record pairing a page's display name with its tab value, compared by value equality.
 */
namespace Taldenix.Agent.Plugin;

public sealed record ToolSourceManagedPage(
    string DisplayName,
    string TabValue);
