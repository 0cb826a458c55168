using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Prompts;

/// <summary>
/// The identity a plugin's permission decisions are made under. For a project inside a git repository
/// it is the normalized origin URL — at the host/path/name level — not its directory, so every checkout
/// of the same repository shares its decisions. Without an origin the identity is the full directory
/// path.
/// </summary>
public static class ConsentSource
{
    public static string For(string projectRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        // Trailing separators are trimmed, so "/src/app/" and "/src/app" fall back to the same
        // identity.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        var config = ConfigPath(root);
        return config is not null
               && OriginUrl(File.ReadAllLines(config)) is string url
               && Normalize(url) is string source
            ? source
            : root;
    }

    public static string? Normalize(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        url = url.Trim();
        string host, path;
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && parsed.Scheme is "https" or "http" or "ssh" or "git")
        {
            host = parsed.Host;
            path = parsed.AbsolutePath;
        }
        else if (url.IndexOf(':') is var colon and > 0 && !url.Contains("://", StringComparison.Ordinal))
        {
            host = url[..colon];
            host = host[(host.IndexOf('@') + 1)..];
            path = url[(colon + 1)..];
        }
        else
        {
            return null;
        }

        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // At least an owner and a name are required, so "host/tool" alone gives no identity.
        if (host.Length == 0 || segments.Length < 2) return null;
        var name = segments[^1].EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            ? segments[^1][..^4]
            : segments[^1];
        return host.ToLowerInvariant() + '/' + string.Join('/', segments[..^1]) + '/' + name;
    }

    // The config file in the root's common git directory, if there is one.
    private static string? ConfigPath(string root)
    {
        var admin = GitCommonDirectories.Of(root);
        return admin is null ? null : Existing(Path.Combine(admin, "config"));
    }

    private static string? Existing(string path) => File.Exists(path) ? path : null;

    private static string? OriginUrl(IEnumerable<string> config)
    {
        var inOrigin = false;
        foreach (var line in config)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('['))
            {
                // Spaces are removed so that [remote "origin"] matches; only the first url in that
                // section is used.
                inOrigin = trimmed.Replace(" ", "", StringComparison.Ordinal) == "[remote\"origin\"]";
            }
            else if (inOrigin && trimmed.StartsWith("url", StringComparison.Ordinal)
                && trimmed.IndexOf('=') is var equals and > 0 && trimmed[..equals].Trim() == "url")
            {
                return trimmed[(equals + 1)..].Trim();
            }
        }

        return null;
    }
}
