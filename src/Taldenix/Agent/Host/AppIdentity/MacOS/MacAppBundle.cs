using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Taldenix.Agent.Host.AppIdentity.MacOS;

/// The outcome of one system-tool invocation.
public sealed record MacToolResult(int ExitCode, string Output, string Errors);

/// The identity fields read from a bundle's `Info.plist`.
public sealed record MacBundleIdentity(
    string Identifier, string? Version, string? Build, string? Executable);

/// What `codesign --verify` reported. `Invalid` is kept apart from `Unsigned`:
/// a signature that fails to verify is a different finding from no signature at all.
public enum MacSignatureState
{
    /// The signature verified against the bundle as it stands on disk.
    Valid,

    /// `codesign --verify` failed for a reason other than a missing signature.
    Invalid,

    /// `codesign` found no signature at all.
    Unsigned,
}

/// The outcome of one `codesign` verification, collapsed onto
/// `MacSignatureState`, keeping the human-readable reason for operator logs.
public sealed record MacSignatureVerdict(MacSignatureState State, string? Detail);

/// The subset of `codesign --display --verbose=4` this package depends on.
public sealed record MacCodeSignature(string? CdHash, string? TeamId, IReadOnlyList<string> Authorities);

/// Runs a system tool and captures its output.
public delegate Task<MacToolResult> MacToolRunner(
    string executable, IReadOnlyList<string> arguments, string? workingDirectory,
    CancellationToken cancellationToken);

/// Evidence read from a macOS application bundle with the system's own tools.
///
/// `Info.plist` is converted with `plutil` and parsed as JSON rather than XML.
/// A malformed Info.plist fails here rather than leaking into every claim built
/// from `Identifier`.
///
/// Signature verification is `codesign --verify --deep --strict` alone; the bundle
/// is only read, never modified or re-signed.
[SupportedOSPlatform("macos")]
public static class MacAppBundle
{
    public const string Plutil = "/usr/bin/plutil";
    public const string Codesign = "/usr/bin/codesign";

    /// codesign's wording for a bundle that carries no signature at all.
    private const string NotSigned = "not signed at all";

    public static string InfoPlist(string bundle)
        => Path.Combine(bundle, "Contents", "Info.plist");

    /// Whether `path` names an application bundle rather than an installed binary.
    public static bool HasBundleName(string path)
        => Path.GetFileName(Path.TrimEndingDirectorySeparator(path))
            .EndsWith(".app", StringComparison.OrdinalIgnoreCase);

    public static async Task<MacBundleIdentity> ReadIdentityAsync(
        string bundle, MacToolRunner run, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);

        // Output goes to stdout with "-o -"; the path is one argv element, so spaces or leading
        // dashes inside the bundle path are not split.
        var result = await run(
            Plutil, ["-convert", "json", "-o", "-", $"{Path.GetFullPath(InfoPlist(bundle))}"], Folder(bundle),
            cancellationToken).ConfigureAwait(false);
        // A nonzero plutil exit covers a missing file and a plist that is not valid in any format.
        if (result.ExitCode != 0)
            throw new InvalidDataException($"Info.plist could not be read: {result.Errors}");

        try
        {
            using var document = JsonDocument.Parse(result.Output);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Info.plist is not a dictionary");

            // A CFBundleIdentifier that is present but not a string counts as missing and throws.
            var identifier = Key(root, "CFBundleIdentifier")
                ?? throw new InvalidDataException("Info.plist has no CFBundleIdentifier");
            return new MacBundleIdentity(
                identifier, Key(root, "CFBundleShortVersionString"), Key(root, "CFBundleVersion"),
                Key(root, "CFBundleExecutable"));
        }
        catch (JsonException exception)
        {
            // Parse failures are rethrown as InvalidDataException so callers handle one exception
            // type for any unreadable Info.plist.
            throw new InvalidDataException($"Info.plist could not be read: {exception.Message}", exception);
        }
    }

    public static async Task<MacSignatureVerdict> VerifyAsync(
        string bundle, MacToolRunner run, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);

        var result = await run(
            Codesign, ["--verify", "--deep", "--strict", Path.GetFullPath(bundle)], Folder(bundle), cancellationToken)
            .ConfigureAwait(false);

        // Any nonzero exit is Invalid unless stderr holds codesign's "not signed at all" wording,
        // matched case-sensitively; other failures, including a tool that could not run properly,
        // count as Invalid.
        var state = result.ExitCode == 0
            ? MacSignatureState.Valid
            : result.Errors.Contains(NotSigned, StringComparison.Ordinal)
                ? MacSignatureState.Unsigned
                : MacSignatureState.Invalid;
        // Detail is null for Valid and when stderr is empty, so an Invalid verdict may carry no
        // reason.
        return new MacSignatureVerdict(state,
            state == MacSignatureState.Valid || result.Errors.Length == 0 ? null : result.Errors);
    }

    public static async Task<MacCodeSignature> ReadCodeSignatureAsync(
        string bundle, MacToolRunner run, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);

        // `--display` writes its findings to stderr.
        var result = await run(
            Codesign, ["--display", "--verbose=4", Path.GetFullPath(bundle)], Folder(bundle), cancellationToken)
            .ConfigureAwait(false);

        // A failed or empty codesign run is not an error here: it yields null hash, null team and
        // no authorities.
        string? cdHash = null, teamId = null;
        var authorities = new List<string>();
        // Later lines overwrite CDHash and TeamIdentifier, so the last occurrence wins; every
        // Authority line is kept in output order, typically leaf to root.
        foreach (var line in result.Errors.Split('\n'))
        {
            // Prefixes must start the line exactly; indented or differently cased keys are ignored
            // and leave the field null.
            if (Value(line, "CDHash=") is { } hash) cdHash = hash;
            else if (Value(line, "TeamIdentifier=") is { } team)
                teamId = team is "not set" ? null : team;
            else if (Value(line, "Authority=") is { } authority) authorities.Add(authority);
        }
        return new MacCodeSignature(cdHash, teamId, authorities);
    }

    /// The default `MacToolRunner`: starts a fixed executable with an argv vector
    /// and captures both streams. No shell and no string concatenation, so a
    /// bundle path may contain any character without changing the command.
    public static async Task<MacToolResult> RunProcessAsync(
        string executable, IReadOnlyList<string> arguments, string? workingDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // The tool is checked by absolute path before starting, so a missing tool surfaces as
        // FileNotFoundException rather than a start failure.
        if (!File.Exists(executable))
            throw new FileNotFoundException($"{executable} does not exist.", executable);

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)
            ?? throw new Win32Exception($"{executable} did not start.");
        // Both streams are drained before waiting for exit; a child that fills an unread pipe
        // blocks and never exits. Reads ignore the token so killing the process is what ends them.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the tool and its children before rethrowing, so no codesign or
            // plutil run outlives the caller.
            process.Kill(entireProcessTree: true);
            throw;
        }
        return new MacToolResult(process.ExitCode, (await output.ConfigureAwait(false)).Trim(),
            (await errors.ConfigureAwait(false)).Trim());
    }

    /// <summary>
    /// Runs the tool from the folder holding the bundle, e.g. "/Applications/Foo.app/" gives
    /// "/Applications"; a root path with no parent falls back to the bundle itself.
    /// </summary>
    private static string Folder(string bundle)
        => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(bundle)) ?? bundle;

    /// <summary>
    /// Non-string values, such as a numeric CFBundleVersion, read as null rather than being
    /// converted.
    /// </summary>
    private static string? Key(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
            ? value.GetString()
            : null;

    private static string? Value(string line, string prefix)
        => line.StartsWith(prefix, StringComparison.Ordinal) ? line[prefix.Length..].Trim() : null;
}
