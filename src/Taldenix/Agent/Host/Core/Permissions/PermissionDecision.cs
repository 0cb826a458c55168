/*
 * Carries a tool call's verdict; Allow is one shared instance with no reason.
 */
namespace Taldenix.Agent.Host.Core.Permissions;

// What the evaluation decided for a tool call, and the reason where it was
// not simply allowed.
public sealed record PermissionDecision(PermissionAction Action, string? Reason = null)
{
    public static readonly PermissionDecision Allow = new(PermissionAction.Allow);
}
