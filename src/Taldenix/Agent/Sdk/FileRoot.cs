/*
 * Pairs a root path with a primary flag and an init-only read-only flag, which defaults to false.
 */
namespace Taldenix.Agent.Sdk;

public sealed record FileRoot(string Path, bool IsPrimary)
{
    public bool ReadOnly { get; init; }
}
