using System.Text.Json;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// One scenario's example inputs and verbatim successful results.
/// </summary>
public sealed record WorkflowExample(string Scenario, string Title, IReadOnlyList<WorkflowExampleStep> Steps);

/// <summary>A single call within a <see cref="WorkflowExample"/>.</summary>
public sealed record WorkflowExampleStep(
    string Tool,
    JsonElement Input,
    JsonElement Result,
    string? Note);
