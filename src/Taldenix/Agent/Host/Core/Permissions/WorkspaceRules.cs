namespace Taldenix.Agent.Host.Core.Permissions;

/// <summary>The path, reading and parsing of a workspace's deny rules.</summary>
public static class WorkspaceRules
{
    /// <summary>The committed file, below the workspace directory.</summary>
    public const string RelativePath = ".agent-ds/permission-rules.json";

    /// <summary>
    /// Reads and parses a workspace's rules file. Missing is no rules; unreadable or unusable is no rules plus the cause.
    /// </summary>
    public static async Task<(IReadOnlyList<DenyRule>? Rules, string? Refused)> ReadAsync(string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var path = Path.Combine(directory, RelativePath);
        // A missing file is not a refusal, so both values are null.
        if (!File.Exists(path)) return (null, null);
        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            return (PermissionRules.ReadWorkspace(json, path, out var refused), refused);
        }
        catch (Exception cause) when (cause is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Malformed JSON is caught here, while a version or shape problem arrives through
            // refused instead.
            return (null, $"{path} was not used: reading it failed {ExceptionLogText.Cause(cause)}");
        }
    }
}
