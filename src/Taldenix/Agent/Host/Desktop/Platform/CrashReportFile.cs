namespace Taldenix.Agent.Host.Desktop.Platform;

/// <summary>A crash-report file, and when its last write finished.</summary>
internal sealed record CrashReportFile(string Path, DateTime WrittenUtc);
