namespace Taldenix.Common.Markdown;

/// <summary>Which link targets of rendered markdown may be handed to the system browser.</summary>
public static class MarkdownSafety
{
    /// <summary>Whether the target is an absolute web or mail address; anything else is not opened.</summary>
    public static bool IsAllowedTarget(string? target) =>
        target is not null && Taldenix.Agent.Host.Ui.Shell.ShellLinks.IsExternal(target);
}
