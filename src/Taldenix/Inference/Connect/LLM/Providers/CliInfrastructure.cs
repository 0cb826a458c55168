/*
 * Helpers shared by command-line provider clients: they map an endpoint setting to an executable,
 * create and remove a uniquely named scratch directory, check a caller's working directory and
 * thread id, and read the tool's text output as length-bounded lines. CliLineReader keeps state
 * across ReadLineAsync calls (the partial line, a pending carriage return and a captured limit
 * failure), so calls on one instance must not overlap.
 */
using System.Runtime.ExceptionServices;
using System.Text;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class CliInfrastructure
{
    /// <summary>
    /// The endpoint is trimmed and compared ignoring case. Empty text, the local endpoint name, the
    /// command itself or any legacy alias all return the bare command. Otherwise only the command
    /// plus .exe or .cmd, or a fully qualified path, is accepted. With command "tool", " TOOL "
    /// gives "tool", while "bin/tool" throws.
    /// </summary>
    public static string ResolveExecutable(string endpoint, string command, string localEndpoint,
        string errorMessage, params string[] legacyEndpoints)
    {
        var value = endpoint.Trim();
        if (value.Length == 0 || string.Equals(value, localEndpoint, StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, command, StringComparison.OrdinalIgnoreCase)
            || legacyEndpoints.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            return command;
        }
        if (!string.Equals(value, command + ".exe", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(value, command + ".cmd", StringComparison.OrdinalIgnoreCase)
            && !Path.IsPathFullyQualified(value))
        {
            throw new ArgumentException(errorMessage, nameof(endpoint));
        }
        return value;
    }

    public static string CreateWorkingDirectory(string root, string provider)
    {
        // The N format gives 32 hex digits without hyphens, so repeated runs for the same provider
        // get separate directories.
        var path = Path.Combine(root, $"taldenix-inference-connect-{provider}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(path);
        return path;
    }

    public static void DeleteWorkingDirectory(string path)
    {
        // Only IO and access errors are swallowed; other exceptions, such as one for an invalid
        // path, still propagate.
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
            // A temporary workspace has already completed its client command.
        }
        catch (UnauthorizedAccessException)
        {
            // Removal failure must not replace the primary outcome.
        }
    }

    public static string NormalizeWorkingDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A working directory is required.", nameof(path));

        // A relative path is resolved against the process's current directory, so the returned
        // absolute path no longer depends on that directory.
        var normalized = Path.GetFullPath(path);
        if (!Directory.Exists(normalized))
            throw new DirectoryNotFoundException($"The agent working directory '{normalized}' does not exist.");
        return normalized;
    }

    public static void ValidateThreadId(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
            throw new ArgumentException("A thread id is required.", nameof(threadId));
    }
}

internal sealed class CliLineReader
{
    private readonly TextReader _reader;
    private readonly int _maximumCharacters;
    private readonly string _limitMessage;
    /// <summary>
    /// This one-character buffer is reused for every read, so each ReadAsync call consumes at most
    /// one character.
    /// </summary>
    private readonly char[] _character = new char[1];
    private StringBuilder _partial = new();
    /// <summary>
    /// This flag is set after a CR, so a LF that follows is dropped, even in a later call, and CRLF
    /// yields one line instead of an extra empty one.
    /// </summary>
    private bool _skipLineFeed;
    /// <summary>
    /// Once the limit is hit, the failure is kept and rethrown at the start of every later
    /// ReadLineAsync.
    /// </summary>
    private ExceptionDispatchInfo? _failure;

    internal CliLineReader(TextReader reader, int maximumCharacters, string limitMessage)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCharacters);
        _reader = reader;
        _maximumCharacters = maximumCharacters;
        _limitMessage = limitMessage;
    }

    internal async ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken)
    {
        _failure?.Throw();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await _reader.ReadAsync(_character.AsMemory(), cancellationToken).ConfigureAwait(false) == 0)
            {
                // At end of input, a final line without a terminator is still returned. Null comes
                // only when nothing is pending, so input ending in a newline yields no extra empty
                // line.
                return _partial.Length == 0 ? null : CompleteLine();
            }

            var character = _character[0];
            if (_skipLineFeed)
            {
                _skipLineFeed = false;
                if (character == '\n')
                    continue;
            }
            if (character is '\n' or '\r')
            {
                _skipLineFeed = character == '\r';
                return CompleteLine();
            }

            // A line of exactly the maximum length passes, because the check fires on the next
            // non-terminator character. With a limit of 3, "abc\n" returns "abc" but "abcd" throws
            // when d arrives. The partial text is dropped before the throw.
            if (_partial.Length == _maximumCharacters)
            {
                _partial = new StringBuilder();
                _failure = ExceptionDispatchInfo.Capture(new InvalidOperationException(_limitMessage));
                _failure.Throw();
            }
            _partial.Append(character);
        }
    }

    private string CompleteLine()
    {
        var result = _partial.ToString();
        _partial = new StringBuilder();
        return result;
    }

    // Preserve cancellation after the transport aborts a pending
    // read, but stop a detached framing task from retaining the
    // partial text of an unbounded line. The primitive has no buffer lifetime
    // hook; zeroing the reusable space is the bounded residue reduction. Consumption remains
    // fail-closed because any subsequent read replays the captured limit failure.
    internal void ReleaseBufferedText()
    {
        _partial = new StringBuilder();
        _character[0] = '\0';
    }
}
