namespace Taldenix.Agent.Sdk;

/// <summary>
/// Compact status rendered by Surface on the tool's navigation row. The label
/// is shown as-is beside the triggered row; <see cref="ToolSourceTone"/>
/// classifies it for the theme's existing dot colours (waiting/running/healthy/error/off).
/// Tools own the vocabulary; there is no shared enum of status words.
/// </summary>
public sealed record ToolSourceStatus(string Label, ToolSourceTone Tone);
