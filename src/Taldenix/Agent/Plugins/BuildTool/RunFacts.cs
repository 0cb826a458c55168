namespace Taldenix.Agent.Plugins.BuildTool;

using System.Text.Json.Nodes;

using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

/// <summary>The recorded facts of a single build or test run.</summary>
/// <param name="RunId">The run identifier.</param>
/// <param name="State">The run state.</param>
/// <param name="Workspace">The workspace the run executed in.</param>
/// <param name="Target">The solution or project that was built or tested.</param>
/// <param name="Configuration">The build configuration.</param>
/// <param name="Selection">The requested selection, or <see langword="null" /> if none.</param>
/// <param name="Commands">The executed steps.</param>
/// <param name="Diagnostics">The build diagnostics.</param>
/// <param name="Tests">The test outcome.</param>
/// <param name="LogState">The state of the run log.</param>
/// <param name="ReportState">The state of the test report.</param>
internal sealed record RunFacts(Guid RunId, string State, string Workspace, string Target,
    string Configuration, JsonNode? Selection, IReadOnlyList<StepOutcome> Commands,
    IReadOnlyList<BuildError> Diagnostics, TestOutcome Tests, string LogState,
    string ReportState)
{
    /// <summary>Gets the host upgrade receipt, or <see langword="null" /> if none.</summary>
    public HostUpgradeReceipt? HostUpgrade { get; init; }

    /// <summary>Gets the plugin install receipt, or <see langword="null" /> if none.</summary>
    public PluginInstallReceipt? PluginInstall { get; init; }
}
