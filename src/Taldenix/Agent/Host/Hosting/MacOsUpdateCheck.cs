#pragma warning disable CA1416

namespace Taldenix.Agent.Host.Hosting;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Taldenix.Agent.Host.AppIdentity.MacOS;

/// <summary>The version and build of a verified bundle, by which a downloaded bundle is compared to the installed copy.</summary>
internal sealed record BundleIdentity(string Version, string Build);

/// <summary>The macOS facts an update is decided on: a downloaded candidate must carry an intact signature and our bundle
/// identifier, be signed by the same team as the installed copy, and carry a build strictly greater than the installed copy's.</summary>
[SupportedOSPlatform("macos")]
internal static class MacOsBundleCheck
{
	internal const string BundleIdentifier = "com.dortevel.agent";

	/// <summary>Verifies a candidate bundle against the installed copy, running the signing tools as real processes.</summary>
	internal static Task<BundleIdentity?> VerifyAsync(string candidate, string installed, CancellationToken cancellationToken) =>
		VerifyAsync(candidate, installed, MacAppBundle.RunProcessAsync, cancellationToken);

	/// <summary>Verifies a candidate bundle and compares it against the installed copy's signing team and build; nothing is
	/// "newer" when either half does not hold.</summary>
	internal static async Task<BundleIdentity?> VerifyAsync(string candidate, string installed, MacToolRunner run, CancellationToken cancellationToken)
	{
		// The candidate's own signature and identifier are checked first, so its Team ID is never
		// compared unless it is intact.
		var checkedBundle = await CheckAsync(candidate, run, cancellationToken).ConfigureAwait(false);
		if (checkedBundle is null) return null;
		
		string team = checkedBundle.Value.Team;
		var installedSignature = await MacAppBundle.ReadCodeSignatureAsync(installed, run, cancellationToken).ConfigureAwait(false);
		// A null installed Team ID never matches, because CheckAsync has already rejected a null
		// team for the candidate.
		if (team != installedSignature.TeamId) return null;
		
		string installedBuild = (await MacAppBundle.ReadIdentityAsync(installed, run, cancellationToken).ConfigureAwait(false)).Build;
		// Builds are compared as whole numbers, not text. "120" over "119" passes, while "120"
		// over "120" and "10" over "9" turned around are refused. A build that does not parse on
		// either side yields null.
		return TryBuild(checkedBundle.Value.Identity.Build, out ulong build)
			&& TryBuild(installedBuild, out ulong current)
			&& build > current
			? checkedBundle.Value.Identity
			: null;
	}

	/// <summary>Verifies a bundle's signature and identifier and returns its identity together with its certificate's Team ID;
	/// null when the bundle is not ours or not intact.</summary>
	internal static async Task<(BundleIdentity Identity, string Team)?> CheckAsync(string bundle, MacToolRunner run, CancellationToken cancellationToken)
	{
		var outcome = await MacAppBundle.VerifyAsync(bundle, run, cancellationToken).ConfigureAwait(false);
		// Any state other than Valid is refused, so a signature that is unsigned, altered or
		// cannot be read never counts as an update.
		if (outcome.State != MacSignatureState.Valid) return null;
		
		var signature = await MacAppBundle.ReadCodeSignatureAsync(bundle, run, cancellationToken).ConfigureAwait(false);
		string? team = signature.TeamId;
		if (team is null) return null;
		
		var identity = await MacAppBundle.ReadIdentityAsync(bundle, run, cancellationToken).ConfigureAwait(false);
		// The candidate must carry this exact identifier, so a correctly signed bundle from the
		// same team but for a different app is still refused.
		if (identity.Identifier != BundleIdentifier
			|| identity.Version is not { } version
			|| !TryBuild(identity.Build, out _))
			return null;
		// The build text is returned as read, and it has already been confirmed to parse as a
		// number.
		return (new BundleIdentity(version, identity.Build), team);
	}

	/// <summary>The build number the installed copy's information property list carries.</summary>
	internal static async Task<string> InstalledBuildAsync(string installed, CancellationToken cancellationToken) =>
		(await MacAppBundle.ReadIdentityAsync(installed, MacAppBundle.RunProcessAsync, cancellationToken).ConfigureAwait(false)).Build;

	/// <summary>Runs a tool without a shell and waits for it; exit code 127 stands in for a tool that did not start.</summary>
	internal static (int ExitCode, string StandardOutput, string StandardError) Run(string tool, IReadOnlyList<string> arguments)
	{
		var startInfo = new ProcessStartInfo(tool)
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
		
		try
		{
			using var process = Process.Start(startInfo) ?? throw new Win32Exception(tool + " did not start.");
			// Standard error drains in the background while standard output is read. If a tool
			// fills one pipe while the other is being read, it blocks and both sides wait forever.
			var error = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			// The process has exited by this point, so ExitCode can be read safely.
			process.WaitForExit();
			return (process.ExitCode, output, error.GetAwaiter().GetResult());
		}
		catch (Win32Exception)
		{
			// A tool that cannot be started reports exit code 127 with empty output instead of
			// throwing, so callers handle it like any other failed run.
			return (127, string.Empty, string.Empty);
		}
	}

	/// <summary>
	/// NumberStyles.None accepts digits only. Signs, whitespace, separators and dotted forms such
	/// as "1.2" fail, as do values above the ulong range.
	/// </summary>
	private static bool TryBuild(string text, out ulong build) =>
		ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out build);
}
