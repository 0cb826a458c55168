namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Workflow help is one compiled assembly data source.</summary>
public static class WorkflowSource
{
    /// <summary>
    /// Identifies the source that serves workflow help content.
    /// </summary>
    public const string SourceId = "workflow";
    public const string SourceKey = "default";
}
