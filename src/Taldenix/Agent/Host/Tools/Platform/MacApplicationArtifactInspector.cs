/*
 * Decides whether a path is a macOS app bundle and, if it is, returns its identity and
 * code-signature state. Both checks must pass before any external tool runs: the bundle-name test
 * and an Info.plist that is a regular file. After that, one process-backed runner is built and
 * passed to three sequential reads: identity, signature details, then verification. The
 * verification state decides which signature details are reported.
 */
using Taldenix.Agent.Host.AppIdentity.MacOS;
using Taldenix.Agent.Sdk;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Tools.Platform;

/// <summary>Inspects a macOS application bundle through the bounded process and host file abstractions.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacApplicationArtifactInspector : IApplicationArtifactInspector
{
    internal const string Format = "macos-app-bundle";

    public async Task<ApplicationArtifactInspection> InspectAsync(
        string path,
        IFileScope files,
        IProcessAccess processes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);

        // A missing Info.plist, or one that is a directory, gives NotRecognized. So does a failed
        // name check.
        if (!MacAppBundle.HasBundleName(path) ||
            await files.GetInfoAsync(MacAppBundle.InfoPlist(path), cancellationToken).ConfigureAwait(false) is not { Kind: FileEntryKind.File })
            return new(ApplicationArtifactStatus.NotRecognized, null, null);

        // A null process access only throws here, after the path is already recognized, because
        // the null check sits in Runner.
        var run = Runner(processes);
        var identity = await MacAppBundle.ReadIdentityAsync(path, run, cancellationToken).ConfigureAwait(false);
        var display = await MacAppBundle.ReadCodeSignatureAsync(path, run, cancellationToken).ConfigureAwait(false);
        var verdict = await MacAppBundle.VerifyAsync(path, run, cancellationToken).ConfigureAwait(false);
        // The remaining state, no signature at all, maps to Unsigned.
        var state = verdict.State switch
        {
            MacSignatureState.Valid => ArtifactSignatureState.Valid,
            MacSignatureState.Invalid => ArtifactSignatureState.Invalid,
            _ => ArtifactSignatureState.Unsigned
        };
        // An Invalid verdict drops the signer details: CdHash and TeamId become null and the
        // authorities list is empty. The verdict detail is kept.
        var signature = state is ArtifactSignatureState.Invalid
            ? new ArtifactSignature(state, null, null, [], verdict.Detail)
            : new ArtifactSignature(state, display.CdHash, display.TeamId, display.Authorities, verdict.Detail);
        return new(
            ApplicationArtifactStatus.Inspected,
            new(Format, identity.Identifier, identity.Version, identity.Build, identity.Executable),
            signature);
    }

    internal static MacToolRunner Runner(IProcessAccess processes)
    {
        ArgumentNullException.ThrowIfNull(processes);
        return async (executable, arguments, workingDirectory, cancellationToken) =>
        {
            var result = await processes.RunAsync(
                new(new(executable, arguments, workingDirectory), default),
                cancellationToken).ConfigureAwait(false);
            // A missing exit code becomes -1, so it cannot read as success. Standard output and
            // error are decoded as UTF-8 and trimmed.
            return new(result.Exit.ExitCode ?? -1,
                System.Text.Encoding.UTF8.GetString(result.Output).Trim(),
                System.Text.Encoding.UTF8.GetString(result.Errors).Trim());
        };
    }
}
