/*
 * Builds a ProcessStartInfo for running a command-line program with stdin, stdout and stderr
 * redirected and no window. On Unix, a bare program name is looked up in PATH and then in the
 * user's .local/bin, and the first executable file found is used. On Windows, the name is resolved
 * by probing extensions. A batch file that exactly matches the generated npm node shim is replaced
 * by a direct node.exe call with its JavaScript entry, and any other batch file runs through
 * cmd.exe with a checked, quoted command string. .js, .cjs and .mjs entries also run under node.
 * Windows command lengths are estimated from the argument escaping rules before
 * CliProcessTermination.Isolate is applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static partial class CliProcessLauncher
{
    /// <summary>
    /// The second constructor argument makes invalid UTF-16 throw instead of being replaced. The
    /// first suppresses the byte-order mark, so the child's stdin never starts with a BOM.
    /// </summary>
    private static readonly Encoding Utf8WithoutPreamble = new UTF8Encoding(false, true);

    /// <summary>
    /// Checked by BuildBatchArguments against the whole cmd.exe command line, including the
    /// interpreter path.
    /// </summary>
    internal const int MaximumBatchCommandCharacters = 8191;
    /// <summary>
    /// Checked by ValidateWindowsCommandLength for every launch that does not go through cmd.exe.
    /// </summary>
    private const int MaximumWindowsCommandCharacters = 32767;

    /// <summary>
    /// Calls POSIX access(2), which returns 0 when the requested permission is granted.
    /// ConfigureUnix passes mode 1, the execute-permission check.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "access", StringMarshalling = StringMarshalling.Utf8)]
    [UnsupportedOSPlatform("windows")]
    internal static partial int UnixAccess(
        string path,
        int mode);

    /// <summary>
    /// The executable must be non-blank and arguments non-null. workingDirectory is passed through
    /// unchecked.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string executable, IReadOnlyList<string> arguments, string workingDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executable);
        ArgumentNullException.ThrowIfNull(arguments);

        var start = new ProcessStartInfo
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8WithoutPreamble,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        if (OperatingSystem.IsWindows())
            ConfigureWindows(start, executable, arguments);
        else
            ConfigureUnix(start, executable, arguments, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        // Runs once the program and its arguments are in place: on Unix the child is started
        // through setsid, which takes them as its own, so it leads its own session, as Unix group
        // signalling relies on.
        CliProcessTermination.Isolate(start);

        return start;
    }

    /// <summary>
    /// A name containing '/' is used as given. For example, with PATH "/usr/bin:bin", "tool" probes
    /// /usr/bin/tool, skips "bin" as relative, then probes ~/.local/bin/tool. If nothing matches,
    /// the bare name is left for process start to resolve.
    /// </summary>
    internal static void ConfigureUnix(ProcessStartInfo start, string executable, IReadOnlyList<string> arguments, string userDirectory)
    {
        if (!executable.Contains('/'))
        {
            // PATH is read from the child's environment block, so changes made there take effect.
            // A missing PATH leaves only the .local/bin fallback.
            start.Environment.TryGetValue("PATH", out var path);
            foreach (var directory in (path ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Append(Path.Combine(userDirectory, ".local", "bin")))
            {
                if (!Path.IsPathFullyQualified(directory))
                    continue;
                var candidate = Path.Combine(directory, executable);
                // File.Exists rules out directories, and the access check rules out files that
                // lack execute permission. The loop stops at the first hit.
                if (File.Exists(candidate) && UnixAccess(candidate, 1) == 0)
                {
                    executable = candidate;
                    break;
                }
            }
        }

        AddExecutableArguments(start, executable, arguments);
    }

    internal static void ConfigureWindows(ProcessStartInfo start, string executable, IReadOnlyList<string> arguments)
    {
        executable = ResolveWindowsExecutable(start, executable);
        if (IsBatchFile(executable))
        {
            // node and entry are full paths only when the shim text, the entry file and a node.exe
            // all check out. Otherwise cmd.exe is used.
            if (TryResolveNpmNodeShim(start, executable, out var node, out var entry))
            {
                // Validate the generator's shape, then invoke its node.exe and JavaScript entry directly:
                // cmd.exe interprets % and ! in prompts.
                if (start.Environment.TryGetValue("PATHEXT", out var pathext) && pathext is not null)
                    start.Environment["PATHEXT"] = pathext.Replace(";.JS;", ";", StringComparison.OrdinalIgnoreCase);
                // The entry is added before AddExecutableArguments appends the caller's arguments,
                // giving "node entry args...".
                start.ArgumentList.Add(entry);
                AddExecutableArguments(start, node, arguments);
                ValidateWindowsCommandLength(start);
                return;
            }
            // The Arguments string is used instead of ArgumentList because cmd.exe needs its own
            // quoting. BuildBatchArguments enforces the 8191 limit here, so the 32767 check is
            // skipped.
            start.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            start.Arguments = BuildBatchArguments(start.FileName, executable, arguments);
            return;
        }
        else
        {
            var extension = Path.GetExtension(executable);
            if (extension.Equals(".js", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".cjs", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".mjs", StringComparison.OrdinalIgnoreCase))
            {
                // The entry is made absolute so node receives a full path regardless of the
                // working directory.
                var entry = Path.GetFullPath(executable);
                if (!File.Exists(entry) || !TryResolveNode(start, Path.GetDirectoryName(entry)!, out var node))
                    throw new ArgumentException("The JavaScript CLI entry point and an installed Node executable are required.");
                start.ArgumentList.Add(entry);
                AddExecutableArguments(start, node, arguments);
                ValidateWindowsCommandLength(start);
                return;
            }
            AddExecutableArguments(start, executable, arguments);
        }
        ValidateWindowsCommandLength(start);
    }

    /// <summary>
    /// Estimates the command line as the file name plus two quotes unless it is already quoted,
    /// plus a space, then a separator and the escaped length for each argument. For example, an
    /// unquoted 15-character node path gives 15+2+1 = 18 before any arguments.
    /// </summary>
    private static void ValidateWindowsCommandLength(ProcessStartInfo start)
    {
        var executable = start.FileName.AsSpan().Trim();
        var length = (long)executable.Length + (executable.StartsWith('"') && executable.EndsWith('"') ? 0 : 2) + 1;
        foreach (var argument in start.ArgumentList)
            length += 1 + WindowsArgumentLength(argument);
        if (length > MaximumWindowsCommandCharacters)
            throw new ArgumentException("The Windows CLI command exceeds the 32767-character limit after argument escaping. Reduce the prompt or schema.");
    }

    /// <summary>
    /// Follows the standard Windows argument quoting. An argument with no whitespace or quote is
    /// counted raw. Otherwise it is wrapped in quotes, each quote is escaped, and backslashes
    /// before a quote or the closing quote are doubled. For example, a "b (4 chars) becomes "a
    /// \"b", 7 chars, and "" counts 2.
    /// </summary>
    private static long WindowsArgumentLength(string argument)
    {
        var quoted = argument.Length == 0;
        long length = argument.Length + 2L;
        var backslashes = 0;
        foreach (var ch in argument)
        {
            if (ch == '\\')
            {
                // Backslashes only cost extra if a quote or the end of a quoted argument follows.
                // Any other character resets the run.
                backslashes++;
                continue;
            }
            if (ch == '"')
            {
                quoted = true;
                // A run of n backslashes before a quote doubles, and one more backslash escapes
                // the quote, so n+1 extra characters.
                length += backslashes + 1;
            }
            else if (char.IsWhiteSpace(ch))
            {
                quoted = true;
            }
            backslashes = 0;
        }
        // Unquoted arguments keep backslashes as they are, so trailing ones add nothing.
        if (!quoted)
            return argument.Length;
        // A trailing backslash run is doubled so it does not escape the closing quote.
        return length + backslashes;
    }

    /// <summary>
    /// /d skips AutoRun commands, /q turns echo off and /v:off disables delayed expansion. /s /c
    /// strips the outer quotes, so the result looks like /d /q /v:off /s /c ""C:\x\tool.cmd"
    /// "arg"".
    /// </summary>
    internal static string BuildBatchArguments(string interpreter, string executable, IReadOnlyList<string> arguments)
    {
        var command = new StringBuilder("/d /q /v:off /s /c \"");
        AppendBatchArgument(command, executable);
        foreach (var argument in arguments)
        {
            command.Append(' ');
            AppendBatchArgument(command, argument);
        }
        command.Append('"');
        // The extra 3 counts the two quotes around the interpreter path and the space after it.
        if (interpreter.Length + 3L + command.Length > MaximumBatchCommandCharacters)
            throw new ArgumentException("The Windows CLI batch command exceeds the 8191-character limit. Configure the native executable or Node entry point.");
        return command.ToString();
    }

    private static void AppendBatchArgument(StringBuilder command, string value)
    {
        // cmd.exe would expand % and act on quotes or line breaks even inside quotes. A trailing
        // backslash would sit directly before the closing quote.
        if (value.IndexOfAny(new[] { '"', '%', '!', '\r', '\n', '\0' }) >= 0 || value.EndsWith('\\'))
            throw new ArgumentException("Windows CLI batch arguments cannot contain quotes, percent signs, exclamation marks, line breaks, NUL, or a trailing backslash. Configure the native executable or Node entry point.");
        command.Append('"').Append(value).Append('"');
    }

    private static void AddExecutableArguments(ProcessStartInfo start, string executable, IReadOnlyList<string> arguments)
    {
        // NUL cannot appear in a process command line or argv string, so it is rejected on both
        // platforms.
        if (executable.Contains('\0') || arguments.Any(value => value.Contains('\0')))
            throw new ArgumentException("CLI executable paths and arguments cannot contain NUL.");

        start.FileName = executable;
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
    }

    private static bool IsBatchFile(string executable)
        => Path.GetExtension(executable).Equals(".cmd", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(executable).Equals(".bat", StringComparison.OrdinalIgnoreCase);

    // ProcessStartInfo does not apply PATHEXT on Windows, so resolve the executable's extension
    // here (and, for generated shims, before we parse it).
    private static string ResolveWindowsExecutable(ProcessStartInfo start, string executable)
    {
        // Without an extension, .exe, .com, .cmd, .bat and then the bare name are tried in order.
        // So with both tool.cmd and tool.exe in one folder, tool.exe wins.
        string[] extensions = Path.HasExtension(executable) ? [""] : [".exe", ".com", ".cmd", ".bat", ""];
        // A name with a directory separator is probed as a path, and the first existing candidate
        // is returned as a full path. PATH is not consulted for it.
        if (executable.IndexOfAny(new[] { '/', '\\' }) >= 0)
        {
            foreach (var extension in extensions)
            {
                var path = executable + extension;
                if (File.Exists(path))
                    return Path.GetFullPath(path);
            }
            return executable;
        }
        start.Environment.TryGetValue("PATH", out var pathValue);
        var paths = (pathValue ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var directory in paths)
        {
            // PATH entries may be padded or quoted. Relative entries are skipped, as on Unix.
            var path = directory.Trim().Trim('"');
            if (!Path.IsPathFullyQualified(path))
                continue;
            foreach (var extension in extensions)
            {
                var candidate = Path.Combine(path, executable + extension);
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        // When no candidate exists, the name is returned unchanged and IsBatchFile judges it by
        // its own extension.
        return executable;
    }

    /// <summary>
    /// Anchored at both ends, so the whole shim must match byte for byte after CRLF-to-LF
    /// conversion. The entry group excludes quotes, %, !, line breaks and NUL.
    /// </summary>
    [GeneratedRegex(pattern: "\\A@ECHO off\\n" +
        "GOTO start\\n" +
        ":find_dp0\\n" +
        "SET dp0=%~dp0\\n" +
        "EXIT /b\\n" +
        ":start\\n" +
        "SETLOCAL\\n" +
        "CALL :find_dp0\\n" +
        "\\n" +
        "IF EXIST \"%dp0%\\\\node\\.exe\" \\(\\n" +
        "  SET \"_prog=%dp0%\\\\node\\.exe\"\\n" +
        "\\) ELSE \\(\\n" +
        "  SET \"_prog=node\"\\n" +
        "\\)\\n" +
        "\\n" +
        "endLocal & goto #_undefined_# 2>NUL \\|\\| title %COMSPEC% & set PATHEXT=%PATHEXT:;\\.JS;=;% & " +
        "\"%_prog%\"  \"%dp0%\\\\(?<entry>[^\"%!\\r\\n\\0]+)\" %\\*\\n" +
        "\\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex NpmNodeShim();

    private static bool TryResolveNpmNodeShim(
        ProcessStartInfo start,
        string executable,
        [NotNullWhen(true)] out string? node,
        [NotNullWhen(true)] out string? entry)
    {
        node = entry = null;
        // A missing file cannot be parsed and falls back to the cmd.exe path.
        if (!File.Exists(executable)) return false;
        string generated;
        try
        {
            using var reader = new StreamReader(executable, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var buffer = new char[8192];
            var count = reader.ReadBlock(buffer, 0, buffer.Length);
            // A full 8192-character buffer means the file is at least that long and cannot be the
            // shim, so it is rejected without reading more.
            if (count == buffer.Length) return false;
            generated = new string(buffer, 0, count).Replace("\r\n", "\n", StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable shim is treated as a non-match, not as an error.
            return false;
        }
        var match = NpmNodeShim().Match(generated);
        if (!match.Success) return false;
        var directory = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        var entryName = match.Groups["entry"].Value.Replace('\\', Path.DirectorySeparatorChar);
        // The captured entry must be relative and colon-free before it is combined with the shim's
        // folder.
        if (Path.IsPathRooted(entryName) || entryName.Contains(':')) return false;
        var entryPath = Path.GetFullPath(Path.Combine(directory, entryName));
        if (!File.Exists(entryPath) || !TryResolveNode(start, directory, out node)) return false;
        entry = entryPath;
        return true;
    }

    /// <summary>
    /// Prefers a node.exe beside the given folder, then looks in PATH. Because "node.exe" already
    /// has an extension, only that exact name is probed, and the result is returned as a full path.
    /// </summary>
    private static bool TryResolveNode(ProcessStartInfo start, string directory, [NotNullWhen(true)] out string? node)
    {
        var adjacent = Path.Combine(directory, "node.exe");
        var path = File.Exists(adjacent) ? adjacent : ResolveWindowsExecutable(start, "node.exe");
        node = File.Exists(path) ? Path.GetFullPath(path) : null;
        return node is not null;
    }
}
