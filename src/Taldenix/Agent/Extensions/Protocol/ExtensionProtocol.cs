/*
 * Defines the parameter records that extension protocol calls pass about conversation background
 * workers, plus a version check between application and extension. The current version is the
 * major.minor of the assembly that declares ConversationOwner, and IsCompatible compares two such
 * strings.
 */
using System.Collections.Generic;
using System.Globalization;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

public sealed record WorkerSourceParams(ConversationCommandSource Source);
public sealed record ConversationWorkerStartParams(
    ConversationCommandSource Source,
    BackgroundWorkerRequest Request);
public sealed record ConversationWorkerParams(ConversationCommandSource Source, System.Guid WorkerId);
public sealed record ConversationWorkerTranscriptParams(
    ConversationCommandSource Source,
    System.Guid WorkerId,
    TranscriptPage Page);
public sealed record ConversationWorkerFinishParams(
    ConversationCommandSource Source,
    System.Guid WorkerId,
    string Response);
/// <summary>
/// AttachmentPaths may be omitted and then stays null.
/// </summary>
public sealed record ConversationWorkerContinueParams(
    ConversationCommandSource Source,
    System.Guid WorkerId,
    string Prompt,
    IReadOnlyList<string>? AttachmentPaths = null);

public static class ExtensionApiVersion
{
    public static string Current { get; } = Format(typeof(ConversationOwner).Assembly.GetName().Version!);

    public static bool IsCompatible(string application, string extension)
    {
        System.ArgumentNullException.ThrowIfNull(application);
        System.ArgumentNullException.ThrowIfNull(extension);
        // An extension needs the same major and a minor no newer than the application's:
        // application "2.5" accepts "2.3" but rejects "2.6" and "3.0".
        return TryParse(application, out var expectedMajor, out var applicationMinor) &&
            TryParse(extension, out var extensionMajor, out var extensionMinor) &&
            expectedMajor == extensionMajor &&
            applicationMinor >= extensionMinor;
    }

    private static string Format(System.Version version) => $"{version.Major}.{version.Minor}";

    private static bool TryParse(string value, out int major, out int minor)
    {
        major = minor = default;
        var parts = value.Split('.');
        // Exactly two parts are required, and NumberStyles.None rejects signs and whitespace, so
        // "2.5.1", "-1.0" and " 2.5" all fail.
        return parts.Length == 2 &&
            int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major) &&
            int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor);
    }
}
