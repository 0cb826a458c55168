namespace Taldenix.Agent.Sdk;

/// <summary>
/// A label/value pair in a tool's published summary. Both Workbench and
/// Surface render these verbatim; <see cref="ToolSourceTone"/> tints the value.
/// Wrapping long values is the renderer's problem, never the tool's.
/// </summary>
public sealed record ToolSourceFact(string Label, string Value, ToolSourceTone Tone = ToolSourceTone.Neutral);
