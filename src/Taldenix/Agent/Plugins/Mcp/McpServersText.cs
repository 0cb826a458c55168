using System;
using System.Collections.Generic;
using System.Globalization;
using Taldenix.Mcp.Contracts;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Render read models to the wording the servers page shows, so it is defined once.</summary>
internal static class McpServersText
{
    /// <summary>The current display string for a row's state combination.</summary>
    internal static string Status(McpServerStatus status) =>
        status switch
        {
            McpServerStatus.Connected => "Connected",
            McpServerStatus.Ready => "Ready",
            McpServerStatus.Connecting => "Connecting",
            McpServerStatus.SignInRequired => "Needs sign-in",
            McpServerStatus.ApprovalRequired => "Needs approval",
            McpServerStatus.Declined => "Not allowed",
            McpServerStatus.Failed => "Failed",
            McpServerStatus.Disabled => "Disabled",
            McpServerStatus.NotRunning => "Not running",
            _ => "Overridden",
        };

    /// <summary>The status tone a stylesheet colours from (active, attention, error, off, neutral).</summary>
    internal static string Tone(McpServerStatus status) =>
        status switch
        {
            McpServerStatus.Connected or McpServerStatus.Ready => "mcp-tone-active",
            McpServerStatus.Declined or McpServerStatus.Failed => "mcp-tone-error",
            McpServerStatus.SignInRequired or McpServerStatus.ApprovalRequired => "mcp-tone-attention",
            McpServerStatus.Disabled or McpServerStatus.Overridden => "mcp-tone-off",
            _ => "mcp-tone-neutral",
        };

    /// <summary>The level name, hiding the project name above the project level.</summary>
    internal static string Level(McpLevel level, string? projectName) =>
        level == McpLevel.Global ? "Global" : (projectName ?? string.Empty);

    /// <summary>Whose account a server uses, in the words the detail shows.</summary>
    internal static string Account(McpServerRowState state) =>
        state.AccountLabel is { } account
            ? $"{account} account ({(state.ProjectAccount ? "this project" : "global")})"
            : string.Empty;

    /// <summary>The one-line explanation of a losing entry, naming the entry that won.</summary>
    internal static string OverriddenBy(McpOverride winner, string? projectName) =>
        $"overridden by {winner.Name} ({Level(winner.Level, projectName)}, {winner.StoreLabel})";

    /// <summary>The recorded decision on the current definition, in the plugin's words.</summary>
    internal static string Consent(McpConsentDecision decision) =>
        decision switch
        {
            McpConsentDecision.Approved => "Allowed",
            McpConsentDecision.Declined => "Not allowed",
            _ => "Not decided",
        };

    /// <summary>Whether a service-level credential is in place.</summary>
    internal static string AccountState(McpAccountDetails account)
    {
        // Parts are added sign-in first, then secrets, and that order is the order they are joined
        // in.
        var parts = new List<string>();
        // A null SignedIn means sign-in does not apply to this account, so no sign-in wording is
        // shown rather than "not signed in".
        if (account.SignedIn is { } signedIn)
        {
            parts.Add(signedIn ? "signed in" : "not signed in");
        }

        // SecretsSaved follows the same rule: null leaves the secrets part out entirely.
        if (account.SecretsSaved is { } saved)
        {
            parts.Add(saved ? "secrets saved" : "secrets missing");
        }

        // Each part appears only when its flag is known, so with both flags null the result is an
        // empty string, and with both set it reads "signed in, secrets missing".
        return string.Join(", ", parts);
    }

    /// <summary>Where a server is used right now.</summary>
    internal static string Sessions(int sessions, int workers) =>
        $"Used by {Count(sessions, "session")} and {Count(workers, "worker")} in this project";

    /// <summary>The transport line, with the tool count once the server has answered.</summary>
    internal static string Transport(McpServerRow row) =>
        row.ToolCount is { } count ? $"{row.Transport} · {Count(count, "tool")}" : row.Transport;

    /// <summary>"N things", so a collection header is plural and one entry is singular.</summary>
    internal static string Count(int count, string noun) =>
        $"{count.ToString(CultureInfo.CurrentCulture)} {noun}{(count == 1 ? "" : "s")}";

    /// <summary>A wall time in local time.</summary>
    internal static string Time(DateTimeOffset at) =>
        at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
}
