/*
 * Gives each host upgrade error kind a fixed diagnostic code, status and recovery text, and turns
 * host upgrade errors into tool diagnostics. HostUpgradeKinds builds its table once, in the static
 * constructor, by calling For on every enum value. FindCode searches that table by code, and
 * Diagnostic looks up an error's kind and attaches the error's own message.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

public sealed record HostUpgradeKind(HostUpgradeErrorKind Kind, string Code, ToolStatus Status, ToolText Recovery)
{
    /// <summary>
    /// The code, status and recovery come from the kind, so only the message varies between calls.
    /// A null, empty or whitespace message throws.
    /// </summary>
    public ToolDiagnostic Diagnostic(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new ToolDiagnostic(Code, Status, ToolText.Literal(message), Recovery);
    }
}

public static class HostUpgradeKinds
{
    static HostUpgradeKinds()
    {
        // All holds one entry per enum value, in Enum.GetValues order. FindCode scans it in that
        // order, so if two kinds shared a code, the first one would win.
        All = [.. Enum.GetValues<HostUpgradeErrorKind>().Select(For)];
    }

    public static IReadOnlyList<HostUpgradeKind> All
    {
        get;
    }

    /// <summary>
    /// A value with no arm, such as a cast integer, throws. Because the static constructor calls
    /// this for every defined value, an enum member added without an arm makes HostUpgradeKinds
    /// fail to initialize.
    /// </summary>
    public static HostUpgradeKind For(HostUpgradeErrorKind kind) => kind switch
    {
        HostUpgradeErrorKind.InvalidRequest => Kind(kind, "invalid-input", ToolStatus.Refused, "Fix the named field and call again."),
        HostUpgradeErrorKind.Forbidden => Kind(kind, "denied", ToolStatus.Refused, "Ask the user to run it from a session with that permission."),
        HostUpgradeErrorKind.UpgradePending => Kind(kind, "upgrade-pending", ToolStatus.Refused, "Wait for the pending upgrade or core replacement to finish."),
        HostUpgradeErrorKind.UpgradeNotApproved => Kind(kind, "upgrade-not-approved", ToolStatus.Refused, "None; the user declined. Run the action again to ask again."),
        HostUpgradeErrorKind.UpgradeWrongOwner => Kind(kind, "upgrade-wrong-owner", ToolStatus.Refused, "Run the host-install action from a top-level session."),
        HostUpgradeErrorKind.InvalidHostCandidate => Kind(kind, "invalid-host-candidate", ToolStatus.Failed, "Rebuild the candidate and check its version, build and signature."),
        HostUpgradeErrorKind.HostDrainUnconfirmed => Kind(kind, "host-drain-unconfirmed", ToolStatus.Failed, "None; the current host keeps running. Retry after active work ends."),
        HostUpgradeErrorKind.UpgradeFailed => Kind(kind, "upgrade-failed", ToolStatus.Failed, "Report the recorded phase to the user before retrying."),
        HostUpgradeErrorKind.HostNotInstalled => Kind(kind, "host-not-installed", ToolStatus.Refused, "Run the action from the installed app."),
        HostUpgradeErrorKind.StateUnavailable => Kind(kind, "state-unavailable", ToolStatus.Unavailable, "Report it to the user; host upgrades stay blocked until the host verifies its state."),
        HostUpgradeErrorKind.PlatformUnavailable => Kind(kind, "platform-unavailable", ToolStatus.Unavailable, "None; this needs macOS arm64."),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The kind is not a host upgrade error."),
    };

    /// <summary>
    /// For example, an error of kind UpgradeFailed gives code "upgrade-failed" and status Failed,
    /// with the error's message as literal text and the recovery asking to report the recorded
    /// phase.
    /// </summary>
    public static ToolDiagnostic Diagnostic(HostUpgradeError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return For(error.Kind).Diagnostic(error.Message);
    }

    // Unknown and null codes match nothing, so a message from a newer core
    // degrades to no guidance instead of an exception.
    public static HostUpgradeKind? FindCode(string? code) => All.FirstOrDefault(entry => string.Equals(entry.Code, code, StringComparison.Ordinal));

    /// <summary>
    /// The recovery string is wrapped as literal text, just as the message is in Diagnostic.
    /// </summary>
    private static HostUpgradeKind Kind(HostUpgradeErrorKind kind, string code, ToolStatus status, string recovery) =>
        new(kind, code, status, ToolText.Literal(recovery));
}
