using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Taldenix.Agent.Host.Engines;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Agent.Host.Inference.Engine.Library;

/// <summary>
/// The native candidates plus, per offered candidate, either an admission against this host's
/// executing build or the refusal that keeps it out of the plan.
/// </summary>
internal sealed class NativePlan
{
    /// <summary>
    /// Keyed by IdOf with ordinal comparison; holds admitted candidates only, so Find never returns
    /// a refused one.
    /// </summary>
    private readonly Dictionary<string, DriverCandidate> byId;

    private NativePlan(TensorRuntimePlan plan, IReadOnlyList<DriverCandidate> offered,
        IReadOnlyList<DriverRefusal> refusals, Dictionary<string, DriverCandidate> byId)
    {
        Plan = plan;
        Offered = offered;
        Refusals = refusals;
        this.byId = byId;
    }

    /// <summary>The runtime plan the native loader picks exactly one candidate from.</summary>
    public TensorRuntimePlan Plan { get; }

    /// <summary>Every candidate offered, with its catalog order.</summary>
    public IReadOnlyList<DriverCandidate> Offered { get; }

    /// <summary>Every candidate kept out of the plan, each with its reason.</summary>
    public IReadOnlyList<DriverRefusal> Refusals { get; }

    /// <summary>The identities offered in catalog order.</summary>
    public IReadOnlyList<TensorNativeCandidate> Identities
    {
        get
        {
            var identities = new List<TensorNativeCandidate>();
            // Copied into a new list on every read, so callers cannot change the plan through it.
            identities.AddRange(Plan.Candidates.Select(candidate => candidate.Identity));
            return identities.AsReadOnly();
        }
    }

    /// <summary>
    /// The `{Rid}/{DriverId}/{Version}/{Variant}/{Sha256}` id a candidate is named by here and read
    /// back by the host.
    /// </summary>
    public static string IdOf(DriverInstallKey key)
        => key.Rid + "/" + key.DriverId + "/" + key.Version + "/" + key.Variant + "/" + key.Sha256;

    /// <summary>A plan with nothing to choose from.</summary>
    public static NativePlan Empty(string rid) => Create([], ExecutingBuild, rid);

    /// <summary>Each candidate admitted against this host's executing build and the plan's RID.</summary>
    public static NativePlan Create(IReadOnlyList<DriverCandidate> candidates, string rid)
        => Create(candidates, ExecutingBuild, rid);

    /// <summary>
    /// Each candidate admitted against the stated build and RID, or refused with its reason; each
    /// admitted candidate becomes one identity in the plan the native loader picks exactly one from.
    /// </summary>
    public static NativePlan Create(IReadOnlyList<DriverCandidate> candidates,
        TensorSharpBuildIdentity build, string rid)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Candidates are sorted by Order once, so Offered, the runtime plan and refusals all
        // follow catalog order regardless of input order.
        var ordered = candidates.OrderBy(candidate => candidate.Order).ToArray();
        var runtime = new List<TensorRuntimeCandidate>();
        var refusals = new List<DriverRefusal>();
        var byId = new Dictionary<string, DriverCandidate>(StringComparer.Ordinal);
        foreach (var candidate in ordered)
        {
            // Backend is only meaningful when no problem is returned; otherwise it stays at its
            // default.
            var problem = Problem(candidate, build, rid, out var backend);
            if (problem is not null)
                refusals.Add(new DriverRefusal(candidate.Install, "missing-prerequisite", problem));
            else
            {
                var id = IdOf(candidate.Install);
                // The entry library path is resolved under the candidate's own directory, and the
                // candidate's version becomes its build identity, which admission has already made
                // equal to the executing build.
                var identity = new TensorNativeCandidate(id,
                    Path.Combine(candidate.Directory, candidate.Native.EntryLibrary),
                    candidate.Install.Variant, new TensorSharpBuildIdentity(candidate.Install.Version),
                    candidate.Install.Rid);
                runtime.Add(new TensorRuntimeCandidate(identity, backend,
                    candidate.Files.Select(file => new TensorRuntimeNativeFile(file.Path, file.Size, file.Sha256)).ToList().AsReadOnly(),
                    candidate.Native.Preload));
                // Add throws on a duplicate id, so two candidates with identical install keys make
                // Create fail rather than silently shadow one another.
                byId.Add(id, candidate);
            }
        }
        return new NativePlan(new TensorRuntimePlan(build, rid, runtime), ordered, refusals, byId);
    }

    /// <summary>The driver candidate the given id names, or null.</summary>
    public DriverCandidate? Find(string? id) => id is not null && byId.TryGetValue(id, out var candidate) ? candidate : null;

    /// <summary>
    /// The backend a driver variant loads on, or null for a variant naming no backend this engine
    /// runs.
    /// </summary>
    public static TensorBackendKind? BackendOf(string variant) => variant switch
    {
        "metal" => TensorBackendKind.Metal,
        "cpu" => TensorBackendKind.Cpu,
        "vulkan" => TensorBackendKind.Vulkan,
        "cuda12" or "cuda13" or "cuda13-gb10" => TensorBackendKind.Cuda,
        "mlx" => TensorBackendKind.Mlx,
        _ => null,
    };

    /// <summary>
    /// Why a candidate cannot be admitted against the stated build and RID, or null when it can.
    /// </summary>
    private static string? Problem(DriverCandidate candidate, TensorSharpBuildIdentity build, string rid,
        out TensorBackendKind backend)
    {
        backend = default;
        // Checked first so a candidate with no native description or files is refused before its
        // variant is inspected.
        if (candidate.Native is null || candidate.Files.Count == 0)
            return "The driver catalog lists no files for this variant.";
        if (BackendOf(candidate.Install.Variant) is not { } kind)
            return "The variant '" + candidate.Install.Variant + "' names no GGML or MLX backend this engine loads.";
        // RID and version must match exactly (ordinal equality), so a driver from any other build
        // or platform is refused even if its variant is supported.
        if (candidate.Install.Rid != rid || candidate.Install.Version != build.Version)
            return $"The variant was built for another TensorSharp build or runtime than this engine runs "
                + $"(TensorSharp {build.Version} on {rid}).";
        backend = kind;
        return null;
    }

    /// <summary>The build identity of this host's executing TensorSharp runtime.</summary>
    public static TensorSharpBuildIdentity ExecutingBuild { get; } =
        new(TensorSharpRelease.Version);
}
