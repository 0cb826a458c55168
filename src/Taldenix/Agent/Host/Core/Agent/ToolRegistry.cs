/*
 * Holds the compiled tools keyed by exact, case-sensitive name and filters them by permission
 * mode, both when looking up one tool and when building the catalog. The workflow help tool is
 * listed only when help groups exist, and its schema is built from those groups.
 */
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Sdk;


namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Immutable lookup of all compiled tools.</summary>
public sealed class ToolRegistry
{
    private readonly IReadOnlyDictionary<string,IAgentTool> tools;
    /// <summary>
    /// ToDictionary throws if two tools share a name, so each tool name must be unique.
    /// </summary>
    public ToolRegistry(IEnumerable<IAgentTool> tools)
        => this.tools=tools.ToDictionary(t=>t.Name,StringComparer.Ordinal);

    public static ToolRegistry Default(
        Func<CoreUpgradeAsk,CancellationToken,Task<CoreUpgradeReceipt>>? upgrades=null)
    {
        List<IAgentTool> compiled=
        [
            new ToolOutputTool(), new WorkflowHelpTool()
        ];
        // The upgrade tool exists only when an upgrade handler is supplied.
        if(upgrades!=null)compiled.Add(new CoreUpgradeTool(upgrades));
        return new ToolRegistry(compiled);
    }

    /// <summary>
    /// The tool is returned only if the name matches exactly and the mode offers it; otherwise the
    /// result is null.
    /// </summary>
    public IAgentTool? Find(string name,PermissionMode mode)
        => tools.TryGetValue(name,out var t)&&Offers(mode,t)?t:null;

    internal CoreToolCatalog Catalog(ToolContextFacts facts)
    {
        // Tools are sorted ordinally by name, so the catalog order stays stable; with zero help
        // groups the catalog leaves out the workflow help tool.
        IReadOnlyList<CoreToolDescriptor> descriptors=
        [..tools.Values.Where(tool=>Offers(facts.Mode,tool)
            &&(tool is not WorkflowHelpTool||facts.HelpGroups.Count>0))
         .OrderBy(t=>t.Name,StringComparer.Ordinal)
         .Select(tool=>new CoreToolDescriptor(tool.Name,tool.Description,
            tool is WorkflowHelpTool?WorkflowHelpTool.SchemaFor(facts.HelpGroups):tool.InputSchema,
            tool.Effect,tool.ReadOnlyCompatible,tool.OutputKeep))];
        return new CoreToolCatalog(descriptors);
    }
    /// <summary>
    /// Plan mode offers only Inspect and ReadOnly tools; every other mode offers all tools.
    /// </summary>
    private static bool Offers(PermissionMode mode,IAgentTool tool)
        => mode!=PermissionMode.Plan||tool.Effect==ToolEffect.Inspect||tool.Effect==ToolEffect.ReadOnly;
}
