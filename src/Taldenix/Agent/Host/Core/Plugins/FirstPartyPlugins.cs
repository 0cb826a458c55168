using System.Collections.Immutable;

using Serilog;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The identity allowlist for the agent's own plugins.</summary>
public static class FirstPartyPlugins
{
    /// <summary>
    /// Ordinal comparison: an id differing only in case is not first-party.
    /// </summary>
    public static readonly ImmutableHashSet<string> Ids = ImmutableHashSet.Create(StringComparer.Ordinal, "taldenix.tickets", "taldenix.spotify");

    /// <summary>The manifest's account declarations when its plugin is first-party, otherwise none declared.</summary>
    public static ImmutableArray<AccountDeclaration> AcceptedAccounts(PluginManifest manifest, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(logger);
        // An empty declaration passes through unchanged without logging, whatever the plugin.
        if (manifest.Accounts.IsEmpty || Ids.Contains(manifest.Id)) return manifest.Accounts;
        // Non-first-party declarations are dropped entirely rather than partly accepted.
        logger.Error("Plugin {PluginId} declares OAuth accounts {AccountKeys}, but only first-party plugins may; the accounts are ignored", manifest.Id, manifest.Accounts.Select(account => account.Key).ToArray());
        return ImmutableArray<AccountDeclaration>.Empty;
    }
}
