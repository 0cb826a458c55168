namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One role a plugin implements or consumes.</summary>
public sealed record PluginRoleDeclaration(string Id, Version ContractVersion)
{
    /// <summary>The engine a store-role plugin's store class drives.</summary>
    public string? StoreEngine { get; init; }
}
