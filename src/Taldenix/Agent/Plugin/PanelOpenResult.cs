/*
 * Record of a panel status, an optional instance id and diagnostic text.
 */
namespace Taldenix.Agent.Plugin;

public sealed record PanelOpenResult(
    PanelOpenStatus Status,
    Guid? InstanceId,
    string? Diagnostic = null);
