namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// The session store's history clearing, when the store offers it (null otherwise), handed to the
/// session manager as one service.
/// </summary>
public sealed record SessionHistory(ISessionHistoryClearing? Value);
