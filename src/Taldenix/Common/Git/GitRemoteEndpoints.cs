/*
 * Turns raw Git output about remotes into structured data. ParseConfiguration reads NUL-terminated
 * key/value records and folds them into per-remote URL counts. ParseDestinationsAsync splits
 * newline-terminated URLs and classifies each one through SanitizeAsync. SanitizeAsync routes by
 * URL shape: scheme URLs go to Web, SshUrl or FileUrlAsync, scp-like "host:path" forms go to Scp,
 * and anything else is treated as a local path. Each route returns either a Parsed endpoint with a
 * normalized host, port and path, or a RequiresAssociation endpoint that carries only the
 * transport.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Taldenix.Common.Git;

internal static class GitRemoteEndpoints
{
    /// <summary>
    /// Throws DecoderFallbackException on invalid bytes instead of substituting replacement
    /// characters, so malformed names and URLs are caught rather than silently altered.
    /// </summary>
    static readonly UTF8Encoding Strict = new(false, true);
    /// <summary>
    /// Shared result for input that matches no supported transport; it has no host, port or path.
    /// </summary>
    internal static GitRemoteEndpoint Unrecognized { get; } = new(
        GitRemoteTransport.Unrecognized,
        GitRemoteIdentityStatus.RequiresAssociation,
        null,
        null,
        null);

    /// <summary>
    /// Each record is "key\nvalue" terminated by a NUL, and a key with no newline gets an empty
    /// value. Remotes keep first-seen order, and repeated keys for the same name merge into one
    /// entry.
    /// </summary>
    internal static IReadOnlyList<GitRemoteConfiguration> ParseConfiguration(
        ReadOnlySpan<byte> output)
    {
        var remotes = new List<GitRemoteConfiguration>();
        while (!output.IsEmpty)
        {
            int boundary = output.IndexOf((byte)0);
            // A trailing record without its NUL means the output was cut off, so the whole parse
            // fails instead of returning a partial list.
            if (boundary < 0)
                throw new InvalidDataException(
                    "Git returned unterminated remote configuration.");
            var record = output[..boundary];
            output = output[(boundary + 1)..];
            int separator = record.IndexOf((byte)'\n');
            var key = separator < 0 ? record : record[..separator];
            var value = separator < 0
                ? ReadOnlySpan<byte>.Empty : record[(separator + 1)..];
            // For example, "remote.origin.pushurl" counts as a push URL and "remote.origin.url" as
            // a fetch URL; any other key shape throws.
            bool push = key.EndsWith(".pushurl"u8);
            if (!key.StartsWith("remote."u8) || (!push && !key.EndsWith(".url"u8)))
                throw new InvalidDataException(
                    "Git returned an unexpected remote configuration key.");
            string name;
            try
            {
                // Strips the "remote." prefix and the matched suffix, so "remote.up.stream.url"
                // gives the name "up.stream".
                name = Strict.GetString(
                    key["remote.".Length..^(push ? ".pushurl" : ".url").Length]);
            }
            catch (DecoderFallbackException)
            {
                throw UnsafeName();
            }
            // Rejects empty names, names beginning with '-' (which a command line would read as an
            // option), and names containing NUL, CR or LF.
            if (name.Length == 0 || name[0] == '-' || name.IndexOfAny(['\0', '\r', '\n']) >= 0)
                throw UnsafeName();
            // A CR or LF inside a URL value is recorded in LineBreak, not rejected.
            bool broken = value.IndexOfAny((byte)'\r', (byte)'\n') >= 0;
            // The records are immutable, so an updated copy replaces the stored entry at the same
            // index.
            int existing = remotes.FindIndex(remote => remote.Name == name);
            var remote = existing < 0
                ? new GitRemoteConfiguration(name, 0, 0, false)
                : remotes[existing];
            // For example, two url records and one pushurl record for "origin" end as Urls 2,
            // PushUrls 1.
            remote = remote with
            {
                Urls = remote.Urls + (push ? 0 : 1),
                PushUrls = remote.PushUrls + (push ? 1 : 0),
                LineBreak = remote.LineBreak || broken,
            };
            if (existing < 0) remotes.Add(remote);
            else remotes[existing] = remote;
        }
        return remotes;
    }

    internal static async Task<IReadOnlyList<GitRemoteEndpoint>>
        ParseDestinationsAsync(
            byte[] output, string worktree, IGitPathPolicy paths,
            CancellationToken cancellationToken)
    {
        // A missing final newline means truncated output. Requiring it also guarantees that
        // Array.IndexOf below always finds a terminator for every line.
        if (output.Length == 0 || output[^1] != '\n')
            throw new InvalidDataException(
                "Git returned incomplete remote destinations.");
        var endpoints = new List<GitRemoteEndpoint>();
        int start = 0;
        while (start < output.Length)
        {
            int end = Array.IndexOf(output, (byte)'\n', start);
            string url;
            try { url = Strict.GetString(output, start, end - start); }
            catch (DecoderFallbackException) { endpoints.Add(Unrecognized); start = end + 1; continue; }
            endpoints.Add(await SanitizeAsync(
                url, worktree, paths, cancellationToken).ConfigureAwait(false));
            start = end + 1;
        }
        return endpoints;
    }

    internal static async Task<GitRemoteEndpoint> SanitizeAsync(
        string url, string worktree, IGitPathPolicy paths,
        CancellationToken cancellationToken)
    {
        // Empty input or embedded NUL, CR or LF is never classified.
        if (url.Length == 0 || url.IndexOfAny(['\0', '\r', '\n']) >= 0)
            return Unrecognized;
        int schemeEnd = 0;
        while (schemeEnd < url.Length &&
            (char.IsAsciiLetter(url[schemeEnd]) ||
             (schemeEnd > 0 &&
              (char.IsAsciiDigit(url[schemeEnd]) || url[schemeEnd] is '+' or '-' or '.'))))
            schemeEnd++;
        // "transport::address" is Git's remote-helper syntax, and such URLs are never parsed.
        if (schemeEnd > 0 && url.AsSpan(schemeEnd).StartsWith("::", StringComparison.Ordinal))
            return Unrecognized;
        if (schemeEnd > 0 && url.AsSpan(schemeEnd).StartsWith("://", StringComparison.Ordinal))
        {
            return url[..schemeEnd] switch
            {
                "https" => Web(url, GitRemoteTransport.Https, schemeEnd + 3),
                "http" => Web(url, GitRemoteTransport.Http, schemeEnd + 3),
                "ssh" or "git+ssh" or "ssh+git" => SshUrl(url, schemeEnd + 3),
                "file" => await FileUrlAsync(
                    url, schemeEnd + 3, worktree, paths, cancellationToken).ConfigureAwait(false),
                _ => Unrecognized,
            };
        }
        // Without a scheme, a colon before any slash marks scp-like syntax, as in
        // "git@host:repo.git". In "./a:b" the slash comes first, so it is a local path.
        int colon = url.IndexOf(':', StringComparison.Ordinal);
        int slash = url.IndexOf('/', StringComparison.Ordinal);
        if (colon >= 0 && (slash < 0 || colon < slash))
            return Scp(url);
        return await LocalAsync(url, worktree, paths, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses query strings and fragments. The host comes from Uri.IdnHost, lowercased, the port
    /// from TrySplitPort, and the path is the raw text after the authority, which must be validly
    /// percent-escaped.
    /// </summary>
    static GitRemoteEndpoint Web(string url, GitRemoteTransport transport, int authorityStart)
    {
        var unknown = new GitRemoteEndpoint(
            transport, GitRemoteIdentityStatus.RequiresAssociation, null, null, null);
        if (url.IndexOfAny(['?', '#']) >= 0 ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return unknown;
        int pathStart = url.IndexOf('/', authorityStart);
        string authority = pathStart < 0 ? url[authorityStart..] : url[authorityStart..pathStart];
        string pathText = pathStart < 0 ? "" : url[pathStart..];
        if (!TrySplitPort(authority[(authority.LastIndexOf('@') + 1)..],
                out string host, out int? port) || !IsEscapedPath(pathText) ||
            uri.IdnHost.Length == 0)
            return unknown;
        return new GitRemoteEndpoint(transport,
            GitRemoteIdentityStatus.Parsed, uri.IdnHost.ToLowerInvariant(), port, pathText);
    }

    /// <summary>
    /// Accepts only no user or the user "git"; any other userinfo gives the unparsed SSH endpoint.
    /// The path after the authority is passed through without escape checks.
    /// </summary>
    static GitRemoteEndpoint SshUrl(string url, int authorityStart)
    {
        var unknown = new GitRemoteEndpoint(
            GitRemoteTransport.Ssh, GitRemoteIdentityStatus.RequiresAssociation, null, null, null);
        int pathStart = url.IndexOf('/', authorityStart);
        string authority = pathStart < 0 ? url[authorityStart..] : url[authorityStart..pathStart];
        int targetAt = authority.LastIndexOf('@');
        if (targetAt >= 0 && authority[..targetAt] != "git")
            return unknown;
        if (!TrySplitPort(authority[(targetAt + 1)..], out string rawHost, out int? port) ||
            !TryHost(rawHost, out string? host))
            return unknown;
        return new GitRemoteEndpoint(GitRemoteTransport.Ssh,
            GitRemoteIdentityStatus.Parsed, host, port,
            pathStart < 0 ? "" : url[pathStart..]);
    }

    /// <summary>
    /// Splits at the first colon outside brackets, so "git@[::1]:repo" splits after "]". This form
    /// has no port, and everything after the separator becomes the path verbatim.
    /// </summary>
    static GitRemoteEndpoint Scp(string url)
    {
        var unknown = new GitRemoteEndpoint(
            GitRemoteTransport.Scp, GitRemoteIdentityStatus.RequiresAssociation, null, null, null);
        int separator = -1;
        bool brackets = false;
        for (int i = 0; i < url.Length && separator < 0; i++)
            if (url[i] == '[') brackets = true;
            else if (url[i] == ']') brackets = false;
            else if (url[i] == ':' && !brackets) separator = i;
        if (separator < 0) return unknown;
        string target = url[..separator];
        int targetAt = target.LastIndexOf('@');
        if (targetAt >= 0 && target[..targetAt] != "git")
            return unknown;
        return TryHost(target[(targetAt + 1)..], out string? host)
            ? new GitRemoteEndpoint(GitRemoteTransport.Scp,
                GitRemoteIdentityStatus.Parsed, host, null, url[(separator + 1)..])
            : unknown;
    }

    static async Task<GitRemoteEndpoint> FileUrlAsync(
        string url, int pathStart, string worktree, IGitPathPolicy paths,
        CancellationToken cancellationToken)
    {
        string path = url[pathStart..];
        if (!path.StartsWith('/') || path.Contains('%', StringComparison.Ordinal))
            return new GitRemoteEndpoint(GitRemoteTransport.File,
                GitRemoteIdentityStatus.RequiresAssociation, null, null, null);
        return await LocalAsync(path, worktree, paths, cancellationToken).ConfigureAwait(false);
    }

    static async Task<GitRemoteEndpoint> LocalAsync(
        string path, string worktree, IGitPathPolicy paths,
        CancellationToken cancellationToken)
    {
        // Relative paths resolve against the worktree first, so "../up" from "/w/a" becomes
        // "/w/up". The resolved path is exposed only when PermitsAsync approves it under the path
        // policy.
        string target = paths.Resolve(Path.GetFullPath(path, worktree));
        return await GitRepositoryReader.PermitsAsync(paths, target, cancellationToken).ConfigureAwait(false)
            ? new GitRemoteEndpoint(GitRemoteTransport.File,
                GitRemoteIdentityStatus.Parsed, null, null, target)
            : new GitRemoteEndpoint(GitRemoteTransport.File,
                GitRemoteIdentityStatus.RequiresAssociation, null, null, null);
    }

    /// <summary>
    /// Returns false only for an unclosed bracket, text after "]" that is not ':', or a bad port. A
    /// bare trailing colon, as in "host:", succeeds with a null port. For "[::1]:22", host is
    /// "[::1]" and port is 22.
    /// </summary>
    static bool TrySplitPort(string text, out string host, out int? port)
    {
        port = null;
        host = text;
        int hostEnd;
        if (text.StartsWith('['))
        {
            int close = text.IndexOf(']', StringComparison.Ordinal);
            if (close < 0) return false;
            host = text[..(close + 1)];
            if (close == text.Length - 1) return true;
            if (text[close + 1] != ':') return false;
            hostEnd = close + 2;
        }
        else
        {
            // Splits at the last colon.
            int colon = text.LastIndexOf(':');
            if (colon < 0) return true;
            host = text[..colon];
            hostEnd = colon + 1;
        }
        string number = text[hostEnd..];
        if (number.Length == 0) return true;
        // NumberStyles.None rejects signs and whitespace, and the value must lie in 1 to 65535.
        if (!int.TryParse(number, NumberStyles.None,
                CultureInfo.InvariantCulture, out int parsed) ||
            parsed is < 1 or > 65535)
            return false;
        port = parsed;
        return true;
    }

    static bool TryHost(string host, out string? normalized)
    {
        normalized = null;
        // A bracketed host must be an IPv6 literal. The result is the canonical address text,
        // lowercased and without brackets.
        if (host.StartsWith('[') && host.EndsWith(']'))
        {
            if (!IPAddress.TryParse(
                    host[1..^1], out var address) ||
                address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return false;
            normalized = address.ToString().ToLowerInvariant();
            return true;
        }
        // Other hosts may contain only ASCII letters, digits, '-', '.' and '_'.
        if (host.Length == 0 || host.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '.' and not '_'))
            return false;
        normalized = host.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Allows unreserved characters, sub-delimiters, ':', '@' and '/', and treats "%XX" with two
    /// hex digits as a single unit. A trailing "%2" fails.
    /// </summary>
    static bool IsEscapedPath(string path)
    {
        for (int i = 0; i < path.Length; i++)
        {
            char character = path[i];
            if (!char.IsAsciiLetterOrDigit(character) &&
                !"-._~!$&'()*+,;=:@/".Contains(character, StringComparison.Ordinal))
            {
                if (character != '%' || i + 2 >= path.Length ||
                    !char.IsAsciiHexDigit(path[i + 1]) || !char.IsAsciiHexDigit(path[i + 2]))
                    return false;
                i += 2;
            }
        }
        return true;
    }

    /// <summary>
    /// Shared by both name checks in ParseConfiguration so they raise the same error.
    /// </summary>
    static InvalidDataException UnsafeName() =>
        new InvalidDataException("The repository configures a remote whose name the host refuses.");
}
