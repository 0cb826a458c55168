using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Read a batch of background resource entries from sequence cursor onward.</summary>
/// <param name="Key">The resource to read.</param>
/// <param name="Cursor">The sequence cursor to read from.</param>
public sealed record BackgroundReadParams(BackgroundResourceKey Key, string Cursor);
