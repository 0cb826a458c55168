/*
 * Immutable records holding a crash report summary with its crashing thread's frames, a list of
 * summaries with an omitted count, and one page of report text with an optional cursor.
 */
namespace Taldenix.Agent.Plugin;

public sealed record CrashReportSummary(
    string Path, string ProgramPath, string ParentProcess, string CodeSigningId,
    string Version, DateTimeOffset? CrashTime, string Exception, CrashReportThread CrashingThread, string Problem);

public sealed record CrashReportThread(int Index, string Name, IReadOnlyList<string> Frames);

public sealed record CrashReportList(IReadOnlyList<CrashReportSummary> Reports, int Omitted);

public sealed record CrashReportPage(CrashReportSummary Summary, string Text, string? Cursor);
