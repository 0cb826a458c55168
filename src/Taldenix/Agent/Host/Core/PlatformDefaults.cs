namespace Taldenix.Agent.Host.Core;

/// <summary>Defaults that differ between operating systems.</summary>
public sealed record PlatformDefaults(
	string? DefaultTempLocation = null,
	IReadOnlyList<string>? BuiltInReadablePaths = null)
{

}
