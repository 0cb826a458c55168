using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Shell;

/// <summary>
/// Opens a link the shell shows (a transcript's, a settings note's) that points outside the
/// program, in the system browser; any other target is a file reference and not the shell's.
/// </summary>
public sealed class ShellLinks(IExternalBrowser browser)
{
    /// <summary>Whether the target is an absolute web or mail address.</summary>
    public static bool IsExternal(string target) =>
        Uri.TryCreate(target, UriKind.Absolute, out var address)
        && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeMailto);

    public Task OpenAsync(string target, CancellationToken cancellationToken = default) =>
        IsExternal(target)
            ? browser.OpenAsync(new Uri(target), cancellationToken)
            : throw new ArgumentException($"{target} is not a web address.", nameof(target));
}
