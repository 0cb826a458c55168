using System.IO;
using System.Security.Cryptography;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>The shared base text applications should use.</summary>
/// <param name="Text">The current user copy, or bundled text.</param>
/// <param name="IsUserCopy">Whether a user file supplies <paramref name="Text"/>.</param>
/// <remarks>
/// A missing or unreadable user copy cannot weaken the floor: the bundled
/// publisher text remains the effective value.
/// </remarks>
public sealed record BaseDocumentState(string Text, bool IsUserCopy);

/// <summary>The user's instructions as the Instructions tab edits them.</summary>
/// <param name="Exists">Whether the home file itself exists; false shows the
/// create prompt rather than an empty-looking file.</param>
/// <param name="EditPath">Where the text is read from and saved to: the home
/// file, or its redirect target.</param>
/// <param name="Text">The text of the file at <paramref name="EditPath"/>.</param>
/// <param name="RedirectTarget">Whether <paramref name="EditPath"/> is the
/// target of a redirect rather than the home file.</param>
public sealed record UserInstructionsState(bool Exists, string EditPath, string Text, bool RedirectTarget);

/// <summary>Editable plain-text files fixed by this application version.</summary>
/// <remarks>
/// The resource text is authoritative for one running application version.
/// A user copy shadows it to allow local editing; an unreadable copy cannot
/// downgrade the publisher floor. This store intentionally has no schema or
/// migration path.
/// </remarks>
public static class BaseInstructionDocuments
{
    /// <summary>
    /// Logger tagged with this class as its source context.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BaseInstructionDocuments));

    /// <summary>The per-user instruction file - named for the role rather than
    /// for any one model's product family.</summary>
    private const string AgentInstructionFileName = "AGENTS.md";

    /// <summary>The user-owned file for one document.</summary>
    public static string FileName(BaseDocument document) => document switch
    {
        BaseDocument.VendorInstructions => "VendorInstructions.md",

        BaseDocument.SystemDefaults => "System_Defaults.md",

        _ => throw new ArgumentOutOfRangeException(nameof(document), document, "Unknown base instruction document.")
    };

    /// <summary>The overriding path directly under the settings home. Its
    /// absence means no user copy, never an error.</summary>
    public static string UserCopyPath(SettingsLocations locations, BaseDocument document)
    {
        ArgumentNullException.ThrowIfNull(locations);

        // The file sits directly in the home folder, not a subfolder, so it survives as long as
        // the settings home.
        return Path.Combine(locations.HomeDirectory, FileName(document));
    }

    /// <summary>The fixed text compiled into this application.</summary>
    public static string BundledText(BaseDocument document)
    {
        // The resource name is the file name under a fixed prefix, so renaming a case in FileName
        // also needs the embedded resource renamed.
        string resourceName = "BaseInstructions." + FileName(document);
        using Stream stream = typeof(BaseInstructionDocuments).Assembly
            .GetManifestResourceStream(resourceName) ?? throw new InvalidDataException(
                $"Bundled base instruction resource '{resourceName}' is missing.");
        using StreamReader reader = new(stream);

        // Read in full on every call; no copy is cached, so each call costs a resource read.
        return reader.ReadToEnd();
    }

    /// <summary>The user copy, or null when none is usable.</summary>
    /// <remarks>
    /// A file that is missing is ordinary absence. Permission or transient
    /// I/O failure is logged and then treated as no usable copy: a degraded
    /// app cannot weaken the published base.
    /// </remarks>
    public static async Task<string?> ReadUserCopyAsync(SettingsLocations locations, BaseDocument document, CancellationToken cancellationToken)
    {
        string path = UserCopyPath(locations, document);

        try
        {

            // Text is decoded only after the entire file has been read. A failure cannot expose a partial user copy.
            return await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Absence is silent; only real read failures below are logged.
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(
                "Base instruction file {Path} could not be read; the bundled text applies: {Reason}",
                path,
                exception.Message);
            return null;
        }
    }

    /// <summary>Resolves the effective text and whether the user copy won.
    /// A user copy supplies the document in its entirety; there is
    /// deliberately no overlay of one file's lines over another.</summary>
    public static async Task<BaseDocumentState> ReadAsync(
        SettingsLocations locations,
        BaseDocument document,
        CancellationToken cancellationToken)
    {
        string? user = await ReadUserCopyAsync(locations, document, cancellationToken).ConfigureAwait(false);

        // An empty user file is still a user copy and wins over the bundled text; only null falls
        // back.
        return user is null
            ? new BaseDocumentState(BundledText(document), false)
            : new BaseDocumentState(user, true);
    }

    /// <summary>Creates <see cref="SettingsLocations.HomeDirectory"/> and
    /// writes the user copy atomically. The text is written verbatim.</summary>
    public static async Task SaveAsync(
        SettingsLocations locations,
        BaseDocument document,
        string text,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(text);

        // The folder must exist before the atomic write creates its file beside it.
        Directory.CreateDirectory(locations.HomeDirectory);
        await AtomicFile.WriteAsync(UserCopyPath(locations, document), text, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes the override and reveals the bundled text.</summary>
    public static void Reset(SettingsLocations locations, BaseDocument document)
    {
        // Deleting a missing file does not throw, so resetting twice is harmless.
        File.Delete(UserCopyPath(locations, document));
    }

    /// <summary>
    /// The per-user instruction file under the settings home.
    /// </summary>
    public static string UserInstructionsPath(SettingsLocations locations)
    {
        ArgumentNullException.ThrowIfNull(locations);

        return Path.Combine(locations.HomeDirectory, AgentInstructionFileName);
    }

    /// <summary>Reads the user's instructions for the Instructions tab: the
    /// home file, or what a redirect points at instead.</summary>
    public static async Task<UserInstructionsState> ReadUserInstructionsAsync(SettingsLocations locations, CancellationToken cancellationToken)
    {
        string home = UserInstructionsPath(locations);
        // Follows the same absence rule as the base documents: missing is not an error, other I/O
        // failures propagate.
        string? onDisk = await ReadExistingAsync(home, cancellationToken).ConfigureAwait(false);

        if (onDisk is null)
        {
            // Editing starts at the home path with empty text, so the first save creates the home
            // file.
            return new UserInstructionsState(false, home, "", false);
        }

        // Only an unambiguous redirect is followed: the whole file must be one
        // directive, so ordinary instructions are never swallowed by guesswork.
        string trimmed = onDisk.Trim();
        // A file spanning several lines is treated as ordinary instructions without tokenising.
        IReadOnlyList<ImportToken>? tokens = trimmed.Contains('\n', StringComparison.Ordinal)
            ? []
            : InstructionImports.Tokens(trimmed);

        // Exactly one token that starts at zero and spans the whole trimmed text counts as a
        // redirect; anything else is shown as written.
        if (tokens is not [{ Start: 0 } token] || token.Start != 0 || token.Length != trimmed.Length)
        {
            return new UserInstructionsState(true, home, onDisk, false);
        }

        string target;

        try
        {
            // The home is resolved first, so a relative redirect is taken from the real folder
            // when the home file is itself a link.
            string? homeRoot = Path.GetDirectoryName(ToolPaths.Real(home));
            target = InstructionImports.ResolvePath(locations, homeRoot, token.Path);
        }
        catch (ArgumentException)
        {
            // A target that cannot be resolved leaves the home file as the thing edited, rather
            // than failing the tab.
            return new UserInstructionsState(true, home, onDisk, false);
        }

        // A missing target reads as empty text; saving then creates it.
        string text = await ReadExistingAsync(target, cancellationToken).ConfigureAwait(false) ?? "";

        return new UserInstructionsState(true, target, text, true);
    }

    /// <summary>Writes <paramref name="text"/> where <paramref name="state"/>
    /// says the user's instructions are edited - the home file, or through a
    /// redirect into its target.</summary>
    public static async Task SaveUserInstructionsAsync(
        SettingsLocations locations,
        UserInstructionsState state,
        string text,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(text);

        // The caller's state decides the destination, so a state read before the file changed
        // still saves to the path it was read from.
        string path = state.EditPath;

        // Creating the home file is an ordinary user save: the folder is
        // created on first use, which is where the instructions live.
        if (string.Equals(path, UserInstructionsPath(locations), StringComparison.Ordinal))
        {
            // Only the home path gets its folder created; a redirect target's folder must already
            // exist.
            Directory.CreateDirectory(locations.HomeDirectory);
        }

        // Saving through the resolved target rather than the redirect file
        // itself: replacing a symbolic link with a regular file would
        // silently disconnect the user's file from the shared one.
        await AtomicFile.WriteAsync(File.Exists(path) ? ToolPaths.Real(path) : path, text, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Renders a path under <c>~</c> when it lies beneath the user's
    /// own folder, so the agent and the user share one vocabulary for the
    /// same file.</summary>
    public static string DisplayPath(SettingsLocations locations, string path)
    {
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(path);

        // Adding the separator stops a sibling folder sharing the name's prefix from being shown
        // under ~.
        string prefix = Path.TrimEndingDirectorySeparator(locations.UserDirectory) + Path.DirectorySeparatorChar;

        // The path's own separators are kept after ~/, so on Windows the result mixes separators.
        return path.StartsWith(prefix, StringComparison.Ordinal) ? "~/" + path[prefix.Length..] : path;
    }

    /// <summary>The file's text, or null when there is none - the same
    /// absence rule as every other read in this store.</summary>
    private static async Task<string?> ReadExistingAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Other I/O and permission failures are not caught here and reach the caller.
            return null;
        }
    }
}
