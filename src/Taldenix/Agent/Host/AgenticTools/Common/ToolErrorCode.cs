using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// A tool error's machine-readable identity.
/// </summary>
public sealed record ToolErrorCode(
    string Code,
    ToolStatus Status,
    string Message,
    ToolText Recovery);
