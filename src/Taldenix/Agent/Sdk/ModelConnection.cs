namespace Taldenix.Agent.Sdk;

/// <summary>A provider connection facade resolved by the host.</summary>
/// <param name="ConnectionId">Stable connection ID, not a secret reference.</param>
public sealed record ModelConnection(string ConnectionId, string ProviderId, string DisplayName, bool? IsAuthenticated, string? Diagnostic = null);
