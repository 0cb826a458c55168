using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent.Tools;

/// <summary>
/// The path entry point for tools: resolve relative to the call's working directory and reduce
/// to a final real path.
/// </summary>
public static class ToolPaths
{
    /// <summary>Resolves a possibly-relative argument to a final real path.</summary>
    public static ValueTask<string> ResolveAsync(
        AgentToolContext context,
        string path,
        CancellationToken cancellationToken = default)
    {
        // The token is checked before any resolving work starts.
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // A rooted argument is used unchanged; a relative one is joined to the call's working
        // directory, so "a.txt" in "/w" gives "/w/a.txt".
        string absolute = Path.IsPathRooted(path) ? path : Path.Combine(context.WorkingDirectory, path);
        // Resolving finishes synchronously; the ValueTask form only satisfies the async shape.
        return ValueTask.FromResult(Real(absolute));
    }

    /// <summary>
    /// The full path, reduced through the current path rules' resolve.
    /// </summary>
    public static string Real(string path)
    {
        // GetFullPath removes "." and ".." segments first; the path rules then produce the final
        // form.
        ArgumentException.ThrowIfNullOrEmpty(path);
        return PathRules.Current.Resolve(Path.GetFullPath(path));
    }
}
