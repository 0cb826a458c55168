namespace Taldenix.Agent.Plugins.BuildTool;

/// One timestamped line of a run's output, in the order it came.
internal sealed record LogLine(DateTimeOffset Time, int Step, string Channel, string Text);
