namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Request reading the stored value at a top-level <paramref name="Key"/>
/// as a JSON object section.</summary>
/// <param name="Key">The section key.</param>
/// <param name="ProjectId">Null for the user-level document only.</param>
public sealed record StructuredSettingsRead(string Key, Guid? ProjectId);
