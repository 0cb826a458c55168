/*
 * Shared enums for tool result status, the reasons a result can be incomplete, and the kinds of
 * evidence.
 */
namespace Taldenix.Agent.Host.AgenticTools.Common;

public enum ToolStatus
{
    Succeeded,
    Partial,
    Refused,
    Failed,
    Cancelled,
    Unknown,
    Unavailable,
    Inconsistent,
}

public enum IncompleteReason
{
    PageBudget,
    TimeBudget,
    SkippedItems,
    ReportMissing,
    LogMissing,
}

public enum EvidenceKind
{
    Run,
    Log,
    Report,
    LogFile,
    CrashReport,
}
