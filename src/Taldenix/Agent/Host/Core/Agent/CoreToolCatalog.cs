namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The assembled tool set from core, plugins, custom API entries and MCP discovery.</summary>
public sealed record CoreToolCatalog(IReadOnlyList<CoreToolDescriptor> Tools)
{
    public static CoreToolCatalog Empty { get; } = new([]);

    /// <summary>
    /// Returns the first tool whose name matches by ordinal comparison, so when names repeat the
    /// earlier entry wins.
    /// </summary>
    public CoreToolDescriptor? Find(string name) => Tools.FirstOrDefault(tool => tool.Name == name);
}
