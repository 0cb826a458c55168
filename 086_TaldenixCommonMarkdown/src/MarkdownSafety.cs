namespace Taldenix.Common.Markdown;

/// <summary>Which link targets of rendered markdown may be handed to the system browser.</summary>
public static class MarkdownSafety
{
    /// <summary>Whether the target is an absolute web or mail address; anything else is not opened.</summary>
    public static bool IsAllowedTarget(string? target) =>
        Uri.TryCreate(target, UriKind.Absolute, out var address)
        && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeMailto);
}
