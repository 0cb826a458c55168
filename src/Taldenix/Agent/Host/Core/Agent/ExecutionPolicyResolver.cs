namespace Taldenix.Agent.Host.Core.Agent;

using System.Collections.ObjectModel;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Sdk;

/// <summary>The trusted authority which derives execution policies from requested modes.</summary>
public static class ExecutionPolicyResolver {
	/// <summary>Resolves the execution policy for a requested interactive mode.</summary>
	/// <param name="mode">The requested permission mode.</param>
	/// <param name="roots">The application managed roots.</param>
	/// <param name="readableExtras">Additional file grants operation preflight may request.</param>
	/// <param name="writableExtras">Optional supplemental operational-disk grants operation preflight may request.</param>
	/// <param name="writableInAnyMode">Durable agent guardrail files writable in every mode.</param>
	/// <returns>The resolved immutable execution policy.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="roots"/> is <see langword="null"/>.</exception>
	public static ExecutionPolicy Resolve(
		PermissionMode mode,
		IReadOnlyList<FileRoot> roots,
		IReadOnlyList<string>? readableExtras = null,
		IReadOnlyList<string>? writableExtras = null,
		IReadOnlyList<string>? writableInAnyMode = null) {
		ArgumentNullException.ThrowIfNull(roots);
		// Full access never carries guardrail grants, since its unconfined sandbox needs no
		// per-file write list; every other mode keeps them, read-only included.
		IReadOnlyList<string> guardrails = mode == PermissionMode.FullAccess
			? Array.Empty<string>()
			: writableInAnyMode ?? Array.Empty<string>();
		// Supplemental operational writes are honoured only in read-write mode; read-only and full
		// access drop them silently.
		IReadOnlyList<string> operationalWritableExtras = mode == PermissionMode.ReadWrite
			? writableExtras ?? Array.Empty<string>()
			: Array.Empty<string>();
		IReadOnlyList<string> requestedWrites = [.. operationalWritableExtras, .. guardrails];
		// Blank or whitespace paths are skipped and the rest resolved to real paths, so later
		// ordinal comparisons see one spelling per location.
		string[] managedRoots = Roots(from root in roots select root.Path);
		string[] writableRoots = Roots(from root in roots where !root.ReadOnly select root.Path);
		// Unconfined fills managed writable roots only for read-write, so read-only ends up with
		// none and can write just through its guardrail roots.
		var resolved = mode == PermissionMode.ReadOnly
			? Unconfined(mode, Array.Empty<string>()) with {
				WritableRoots = Roots(guardrails)
			}
			: Unconfined(mode, [.. writableRoots, .. Roots(requestedWrites)]);

		// A read-only root stays write-denied unless the same real path is also granted writable,
		// for example as a guardrail or requested extra.
		if (mode == PermissionMode.ReadWrite) {
			resolved = resolved with {
				WriteDeniedRoots = new ReadOnlyCollection<string>([
					.. Roots(from root in roots where root.ReadOnly select root.Path)
						.Except(resolved.WritableRoots, StringComparer.Ordinal)
				])
			};
		}

		// Readable roots are narrowed only when extras are passed; a null list leaves readable
		// roots as Unconfined set them, and full access ignores extras. Requested writes are added
		// so every writable grant also stays readable.
		if (readableExtras is not null && mode != PermissionMode.FullAccess) {
			resolved = resolved with {
				ReadableRoots = new ReadOnlyCollection<string>([
					.. managedRoots.Concat(Roots([.. readableExtras, .. requestedWrites]))
						.Distinct(StringComparer.Ordinal)
				])
			};
		}

		return resolved;
	}

	private static string[] Roots(IEnumerable<string> paths) =>
		(from path in paths where !string.IsNullOrWhiteSpace(path) select Tools.ToolPaths.Real(path.Trim()))
		.Distinct(StringComparer.Ordinal).ToArray();

	private static ExecutionPolicy Unconfined(PermissionMode mode, IEnumerable<string> roots) =>
		new(
			mode,
			SandboxLevelFor(mode),
			NetworkAllowed: true,
			mode == PermissionMode.ReadWrite ? new ReadOnlyCollection<string>([.. roots.Distinct(StringComparer.Ordinal)]) : Array.Empty<string>());

	/// <summary>Maps one host permission mode to its strongest command-sandbox tier.</summary>
	/// <param name="mode">The requested permission mode.</param>
	/// <returns>The strongest supported sandbox for the mode.</returns>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> is unknown.</exception>
	internal static CommandSandboxLevel SandboxLevelFor(PermissionMode mode) =>
		mode switch {
			PermissionMode.ReadOnly => CommandSandboxLevel.ReadOnly,
			PermissionMode.ReadWrite => CommandSandboxLevel.WorkspaceWrite,
			PermissionMode.FullAccess => CommandSandboxLevel.DangerFullAccess,
			_ => throw new ArgumentOutOfRangeException(nameof(mode))
		};

	/// <summary>Determines whether a requested execution policy covers the authority of an executing policy.</summary>
	/// <param name="requested">The requested mutation authority.</param>
	/// <param name="executing">The authority currently being exercised.</param>
	/// <returns><see langword="true"/> when the executing authority does not exceed the requested grant.</returns>
	internal static bool Covers(ExecutionPolicy requested, ExecutionPolicy executing) {
		ArgumentNullException.ThrowIfNull(requested);
		ArgumentNullException.ThrowIfNull(executing);
		if (executing.NetworkAllowed && !requested.NetworkAllowed) {
			return false;
		}
		// Each executing managed root must sit inside some requested root; an empty executing list
		// passes this check.
		if (executing.ManagedWritableRoots.Any(root => !requested.ManagedWritableRoots.Any(grant => PathContainment.IsWithin(root, grant)))) {
			return false;
		}
		// Modes rank read-only below read-write below full access; an executing mode outside the
		// enum fails even under full access.
		bool modeAtLeast = requested.Mode switch {
			PermissionMode.FullAccess => true,
			PermissionMode.ReadWrite => executing.Mode is PermissionMode.ReadOnly or PermissionMode.ReadWrite,
			PermissionMode.ReadOnly => executing.Mode == PermissionMode.ReadOnly,
			_ => false
		};
		if (!modeAtLeast || !Enum.IsDefined(executing.Mode)) {
			return false;
		}
		// When the request limits reads, an executing policy without a readable list counts as
		// broader and is refused.
		if (requested.ReadableRoots is { } readable
			&& (executing.ReadableRoots is not { } executingReadable
				|| !executingReadable.All(root => readable.Any(grant => PathContainment.IsWithin(root, grant))))) {
			return false;
		}
		// For the file-system mediated tier, every root named by either policy is probed, and any
		// root the executing policy may write must also be writable under the request. A read-only
		// mediated executor always passes.
		return requested.SandboxLevel switch {
			CommandSandboxLevel.DangerFullAccess => Enum.IsDefined(executing.SandboxLevel),
			CommandSandboxLevel.ReadOnly => executing.SandboxLevel == CommandSandboxLevel.ReadOnly,
			CommandSandboxLevel.WorkspaceWrite => executing.SandboxLevel == CommandSandboxLevel.ReadOnly ||
				(executing.SandboxLevel == CommandSandboxLevel.WorkspaceWrite &&
					requested.WritableRoots.Concat(requested.WriteDeniedRoots)
						.Concat(executing.WritableRoots).Concat(executing.WriteDeniedRoots)
						.All(root => !ExecutionPolicyWrites.Allows(executing, root) || ExecutionPolicyWrites.Allows(requested, root))),
			_ => false
		};
	}
}
