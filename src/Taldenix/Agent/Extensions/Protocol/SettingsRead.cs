namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Request to read the stored settings documents.</summary>
/// <param name="ProjectId">Null for the user-level document.</param>
public sealed record SettingsRead(Guid? ProjectId);
