using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>One configured account.</summary>
internal sealed record McpAccount(string Id, string Label);

/// <summary>The outcome of resolving an account: the account, or why none was found.</summary>
internal sealed record McpAccountResolution(McpAccount? Account, string? Failure, bool Assigned = false);

/// <summary>
/// Every configured account, the projects by id, and the user.
/// </summary>
internal sealed record McpAccounts(
    IReadOnlyList<McpAccount> Accounts,
    IReadOnlyDictionary<Guid, string> Projects,
    string? User = null)
{
    /// <summary>
    /// Returns the first account whose Id matches with ordinal, case-sensitive string equality, so
    /// a duplicate Id later in the list is never returned; null when none matches.
    /// </summary>
    internal McpAccount? Find(string accountId) => Accounts.FirstOrDefault(account => account.Id == accountId);
}
