/*
 * Chooses, verifies and loads one native tensor backend per process, and reports the result to
 * probes and callers. A single generation-wide owner, created under a static lock, binds the
 * runtime plan, and later callers must present the same plan. CheckAsync and AcquireBackendAsync
 * both go through SelectAsync, which shares one selection task under the instance lock. That task
 * ranks the catalog candidates, checks each one's files by size and SHA-256, then loads and starts
 * the first that passes. The outcome sets the shared current identity and state; after that,
 * requests either reuse the loaded backend or get a conflict.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Ggml;

/// <summary>The generation's bound TensorSharp discovery and process-wide native-loader owner.</summary>
public sealed partial class GgmlRuntimeOwner : ITensorRuntimeOwner, ITensorBackendProbe
{
    /// <summary>
    /// Both GetOrCreate and ValidateGenerationPlan take this lock, so a plan check cannot
    /// interleave with creating the owner.
    /// </summary>
    private static readonly object GenerationGate = new();
    /// <summary>
    /// The process-wide owner. Nothing shown here clears it, so its plan stays bound once it is
    /// set.
    /// </summary>
    private static GgmlRuntimeOwner? _generation;

    private readonly object _gate = new();
    private readonly INativeLibraries _native;
    /// <summary>
    /// The in-flight or finished selection; concurrent requests await this same task instead of
    /// each starting a load.
    /// </summary>
    private Task<Selection>? _selection;
    /// <summary>
    /// The backend the current _selection was started for, which decides whether a finished
    /// selection may be restarted for a different request.
    /// </summary>
    private TensorBackendKind _selectionBackend;
    /// <summary>
    /// Set just before the first native load is attempted and never cleared. From then on a
    /// completed selection is not restarted, even if that load failed.
    /// </summary>
    private bool _loaded;
    private TensorRuntimeState _state;
    private TensorRuntimeBackendIdentity? _current;
    /// <summary>
    /// Set by DisposeAsync; SelectAsync then throws ObjectDisposedException, but any loaded backend
    /// stays in place.
    /// </summary>
    private bool _fenced;

    /// <summary>Returns the existing plan-bound owner or atomically creates the only owner.</summary>
    public static GgmlRuntimeOwner GetOrCreate(TensorRuntimePlan? plan = null)
    {
        lock (GenerationGate)
        {
            if (_generation is not null)
            {
                // A null plan accepts whatever plan is bound; a non-null plan must match it under
                // SamePlan, or the call throws.
                if (plan is not null && !SamePlan(_generation.Plan, plan))
                    throw new ArgumentException("The generation already owns a different GGML runtime plan.", nameof(plan));
                return _generation;
            }

            // With no plan, the default is the bundled TensorSharp release, this process's RID and
            // no catalog, so Auto ends up on the managed CPU backend.
            return _generation = new GgmlRuntimeOwner(plan ?? new TensorRuntimePlan(new(TensorSharpRelease.Version), RuntimeInformation.RuntimeIdentifier, null), NativeLibraries.Instance);
        }
    }

    internal GgmlRuntimeOwner(TensorRuntimePlan plan, INativeLibraries native)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(native);
        // A new plan record is built from the caller's parts; the Candidates list reference is
        // passed on as it is.
        Plan = new TensorRuntimePlan(plan.Build, plan.TargetRid, plan.Candidates);
        _native = native;
    }

    /// <summary>The immutable build, target RID and native catalog.</summary>
    public TensorRuntimePlan Plan { get; }

    /// <summary>Current runtime state.</summary>
    public TensorRuntimeState State { get { lock (_gate) return _state; } }

    /// <summary>Loaded native identity, when one exists.</summary>
    public TensorRuntimeBackendIdentity? Current { get { lock (_gate) return _current; } }

    /// <summary>
    /// Two plans match when build and RID are equal and either both catalogs are null, or both have
    /// equal length with pairwise equal identity, backend and ordered file list. The same
    /// candidates in a different order therefore count as a different plan.
    /// </summary>
    internal static bool SamePlan(TensorRuntimePlan left, TensorRuntimePlan right) =>
        left.Build == right.Build && left.TargetRid == right.TargetRid
        && (left.Candidates is null
            ? right.Candidates is null
            : right.Candidates is not null
                && left.Candidates.Count == right.Candidates.Count
                && left.Candidates.Zip(right.Candidates)
                    .All(pair => pair.First.Identity == pair.Second.Identity && pair.First.Backend == pair.Second.Backend
                        && pair.First.Files.SequenceEqual(pair.Second.Files)));

    /// <summary>
    /// Rejects a conflicting plan without creating an owner; while no owner exists, any plan
    /// passes.
    /// </summary>
    internal static void ValidateGenerationPlan(TensorRuntimePlan plan)
    {
        lock (GenerationGate)
        {
            if (_generation is not null && !SamePlan(_generation.Plan, plan))
                throw new ArgumentException("The generation already owns a different GGML runtime plan.", nameof(plan));
        }
    }

    /// <summary>
    /// The catalog backends a request may run on, most preferred first: the requested one alone,
    /// or for Auto the accelerators of the target platform (MLX then Metal on macOS, CUDA then
    /// Vulkan elsewhere) followed by GGML's CPU build.
    /// </summary>
    internal static IReadOnlyList<TensorBackendKind> CompatibleBackends(TensorBackendKind requested, string targetRid) =>
        requested != TensorBackendKind.Auto ? [requested]
        : targetRid.StartsWith("osx", StringComparison.Ordinal) ? [TensorBackendKind.Mlx, TensorBackendKind.Metal, TensorBackendKind.Cpu]
        : [TensorBackendKind.Cuda, TensorBackendKind.Vulkan, TensorBackendKind.Cpu];

    /// <summary>
    /// Only these kinds go through native selection: CheckAsync reports the others as unsupported,
    /// and AcquireBackendAsync returns them unchanged. Auto counts as native so that it can pick an
    /// accelerator.
    /// </summary>
    internal static bool IsNative(TensorBackendKind backend) => backend is TensorBackendKind.Auto
        or TensorBackendKind.CUDA or TensorBackendKind.Vulkan or TensorBackendKind.HIP
        or TensorBackendKind.SYCL or TensorBackendKind.MLX;

    /// <summary>Reports whether the requested native backend is available under the bound plan.</summary>
    public async Task<TensorBackendAvailability> CheckAsync(TensorBackendProbeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // A probe for another RID or a non-native backend is answered without touching the
        // selection.
        if (request.TargetRid != Plan.TargetRid || !IsNative(request.RequestedBackend))
            return TensorBackendAvailability.Observe(request, TensorBackendAvailabilityState.Unsupported, "The bound native runtime cannot execute this implementation, backend or target.");

        // The expected build and candidate list are both optional. When the candidate list is
        // given, its identities must equal the plan's in the same order, and with no catalog only
        // an empty list matches. A mismatch yields Unknown rather than Unsupported.
        if ((request.ExpectedTensorSharpBuild is not null && request.ExpectedTensorSharpBuild != Plan.Build) || (request.NativeCandidates is not null
            && !request.NativeCandidates.SequenceEqual(Plan.Candidates?.Select(candidate => candidate.Identity) ?? [])))
            return TensorBackendAvailability.Observe(request, TensorBackendAvailabilityState.Unknown, "The probe request does not match the bound runtime plan.");

        // This may start or join the one-time native load, so a probe can itself load the
        // process's backend.
        Selection selection = await SelectAsync(request.RequestedBackend, cancellationToken).ConfigureAwait(false);
        // Supported is true whenever a backend was chosen, managed CPU included, and is left null
        // otherwise.
        return new(request.OperationId, request.ImplementationId, request.RequestedBackend, selection.State, selection.Reason,
            DateTimeOffset.UtcNow, Plan.TargetRid, selection.Backend, Plan.Build, selection.Identity?.CandidateId,
            Supported: selection.Backend is not null ? true : null, Presence: selection.Presence, Diagnostics: selection.Diagnostics);
    }

    internal async Task<TensorBackendKind> AcquireBackendAsync(TensorBackendKind requested, CancellationToken cancellationToken)
    {
        if (!IsNative(requested)) return requested;
        Selection selection = await SelectAsync(requested, cancellationToken).ConfigureAwait(false);
        // Every missing backend, conflict or failure surfaces as a backend-unavailable failure,
        // carrying the load or start exception when there was one.
        return selection.Backend ?? throw (selection.Error is not null
            ? new InferenceException(InferenceFailureCode.BackendUnavailable, selection.Reason, selection.Error)
            : new InferenceException(InferenceFailureCode.BackendUnavailable, selection.Reason));
    }

    private async Task<Selection> SelectAsync(TensorBackendKind requested, CancellationToken cancellationToken)
    {
        Task<Selection> task;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_fenced, this);
            // Once a backend is loaded, Auto and the same kind reuse it, and any other kind gets a
            // conflict.
            if (_current is not null)
                return requested is TensorBackendKind.Auto || requested == _current.Backend
                    ? Selection.Ready(_current, [], [])
                    : Selection.Conflict();
            // A new selection starts only on first use, or when the previous one has finished, no
            // load was attempted, and a different backend is asked for. For example, a Cuda
            // request whose candidates all failed verification can be followed by a Vulkan
            // request, but not after a load was tried.
            if (_selection is null || (_selection.IsCompleted && !_loaded && requested != _selectionBackend))
            {
                _selectionBackend = requested;
                _state = TensorRuntimeState.Initializing;
                // Task.Run only schedules the work, so the lock is released before any hashing or
                // native loading begins.
                _selection = Task.Run(() => RunSelectionAsync(requested));
            }
            task = _selection;
        }

        // Cancellation abandons only this caller's wait; the shared selection keeps running for
        // the other callers.
        Selection selected = await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A joined selection may have been started for another kind, so a loaded identity of a
        // different backend becomes a conflict here. Results with no identity, such as failures or
        // managed CPU, pass through unchanged.
        return selected.Identity is not null && requested is not TensorBackendKind.Auto && requested != selected.Identity.Backend
            ? Selection.Conflict()
            : selected;
    }

    private async Task<Selection> RunSelectionAsync(TensorBackendKind requested)
    {
        Selection selected;
        // Every exception except OutOfMemoryException becomes a failed selection that keeps the
        // exception, so the shared task does not fault.
        try { selected = await SelectCoreAsync(requested).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { selected = Selection.Failed(TensorBackendAvailabilityState.Unavailable, "The native runtime could not be selected.", [], []) with { Error = ex }; }
        lock (_gate)
        {
            // Managed CPU has a backend but no identity, which maps to CpuFallback; a failure has
            // neither and maps to Failed.
            _current = selected.Identity;
            _state = selected.Identity is not null
                ? TensorRuntimeState.Ready
                : selected.Backend is not null ? TensorRuntimeState.CpuFallback : TensorRuntimeState.Failed;
        }
        return selected;
    }

    private async Task<Selection> SelectCoreAsync(TensorBackendKind requested)
    {
        // Candidates are ordered by backend preference, then by catalog order within each backend;
        // for example, Auto on linux-x64 lists every Cuda entry before any Vulkan one.
        TensorRuntimeCandidate[] candidates = CompatibleBackends(requested, Plan.TargetRid)
            .SelectMany(backend => (Plan.Candidates ?? []).Where(candidate => candidate.Backend == backend)).ToArray();
        // Only Auto may fall back to managed CPU when the catalog offers nothing; a named backend
        // fails instead.
        if (candidates.Length == 0)
            return requested is TensorBackendKind.Auto
                ? Selection.ManagedCpu()
                : Selection.Failed(TensorBackendAvailabilityState.Unavailable, $"No installed driver offers {requested}.", [], []);

        var presence = new List<TensorNativeCandidatePresence>();
        var diagnostics = new List<TensorBackendCandidateDiagnostic>();
        TensorRuntimeCandidate? chosen = null;
        // Verification stops at the first candidate that passes, and the rest are recorded as not
        // tried. Presence is true for a passing candidate and null for a failing one, so a failure
        // never claims the library is absent.
        foreach (TensorRuntimeCandidate candidate in candidates)
        {
            if (chosen is not null)
            {
                diagnostics.Add(new(candidate.Identity.Id, TensorBackendProbePhase.Initialization, "not-selected",
                    "The candidate was not tried because a native library is already loaded in this process.", true));
                continue;
            }

            TensorBackendCandidateDiagnostic? verification = await VerifyAsync(candidate).ConfigureAwait(false);
            presence.Add(new(candidate.Identity.Id, verification is null ? true : null));
            if (verification is null) chosen = candidate;
            else diagnostics.Add(verification);
        }

        if (chosen is null)
            return Selection.Failed(TensorBackendAvailabilityState.Unavailable, $"No installed driver for {requested} passed its catalog check.", presence, diagnostics);

        // Marked before loading, so that no later request can restart the selection after a
        // partial load.
        lock (_gate) _loaded = true;
        string directory = Path.GetDirectoryName(chosen.Identity.AbsoluteBridgePath)!;
        // Tracks the file being loaded, so that the failure message names whichever preload or
        // bridge threw.
        string failedPath = chosen.Identity.AbsoluteBridgePath;
        nint bridgeHandle;
        try
        {
            // Preloads are loaded in catalog order from the bridge's directory, all before the
            // bridge itself.
            foreach (string preload in chosen.Preload)
            {
                failedPath = Path.Combine(directory, preload);
                _native.Load(failedPath);
            }
            failedPath = chosen.Identity.AbsoluteBridgePath;
            bridgeHandle = _native.Load(failedPath);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            string reason = $"`{Path.GetRelativePath(directory, failedPath)}` could not be loaded: {ex.Message}";
            // Inserted first, so the load failure leads the diagnostics ahead of the verification
            // refusals.
            diagnostics.Insert(0, new(chosen.Identity.Id, TensorBackendProbePhase.Load, "load-failed", reason, true));
            return Selection.Failed(TensorBackendAvailabilityState.Unavailable, reason, presence, diagnostics) with { Error = ex };
        }

        try
        {
            // MLX is started from the bridge path; every other backend is started from the loaded
            // bridge handle.
            if (chosen.Backend == TensorBackendKind.MLX) _native.StartMlx(chosen.Identity.AbsoluteBridgePath);
            else _native.StartGgml(chosen.Backend, bridgeHandle);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the exception's type name goes into the message; the exception itself is
            // carried in Error.
            string reason = $"TensorSharp could not start the {chosen.Backend} backend from the {chosen.Identity.Variant} driver ({ex.GetType().Name}).";
            diagnostics.Insert(0, new(chosen.Identity.Id, TensorBackendProbePhase.Initialization, "incompatible-hardware", reason, true));
            return Selection.Failed(TensorBackendAvailabilityState.Unavailable, reason, presence, diagnostics) with { Error = ex };
        }

        return Selection.Ready(new(chosen.Backend, Plan.Build, Plan.TargetRid, chosen.Identity.Variant, chosen.Identity.Id), presence, diagnostics);
    }

    private static async Task<TensorBackendCandidateDiagnostic?> VerifyAsync(TensorRuntimeCandidate candidate)
    {
        string directory = Path.GetDirectoryName(candidate.Identity.AbsoluteBridgePath)!;
        string variant = candidate.Identity.Variant;
        foreach (TensorRuntimeNativeFile file in candidate.Files)
        {
            var info = new FileInfo(Path.Combine(directory, file.RelativePath));
            // The checks run cheapest first (existence, then size, then a full SHA-256 read), and
            // the first failing file ends verification.
            if (!info.Exists) return Refusal(candidate, "file-missing", $"`{file.RelativePath}` is missing from the {variant} driver.");
            if (info.Length != file.Size) return Refusal(candidate, "size-mismatch", $"`{file.RelativePath}` has {info.Length} bytes; the driver catalog lists {file.Size}.");
            // Opens the file for one sequential hashing pass with a 1 MiB buffer; FileShare.Read
            // lets others read the file meanwhile.
            await using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
            byte[] hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream).ConfigureAwait(false);
            // The comparison is ordinal against lowercase hex, so the catalog's hash must be
            // written in lowercase.
            if (Convert.ToHexStringLower(hash) != file.Sha256)
                return Refusal(candidate, "hash-mismatch", $"`{file.RelativePath}` does not match the driver catalog's SHA-256.");
        }
        // Null means every listed file passed; a candidate with no listed files passes without any
        // checks.
        return null;
    }

    private static TensorBackendCandidateDiagnostic Refusal(TensorRuntimeCandidate candidate, string code, string message)
        => new(candidate.Identity.Id, TensorBackendProbePhase.Validation, code, message, NativeStateMayRemain: false);

    /// <summary>Stops the probe owner without replacing the process-exclusive initialized backend.</summary>
    public ValueTask DisposeAsync()
    {
        // Only fences this owner: loaded libraries stay loaded, and the static generation still
        // refers to this instance.
        lock (_gate) _fenced = true;
        return ValueTask.CompletedTask;
    }

    private sealed record Selection(TensorBackendAvailabilityState State, string Reason, TensorBackendKind? Backend,
        TensorRuntimeBackendIdentity? Identity, IReadOnlyList<TensorNativeCandidatePresence> Presence,
        IReadOnlyList<TensorBackendCandidateDiagnostic> Diagnostics)
    {
        /// <summary>
        /// Set through a with-expression on failures, so AcquireBackendAsync can attach the load or
        /// start exception.
        /// </summary>
        internal Exception? Error { get; init; }

        /// <summary>
        /// Available here means the backend initialized; the reason states that model allocation
        /// may still fail.
        /// </summary>
        internal static Selection Ready(TensorRuntimeBackendIdentity identity, IReadOnlyList<TensorNativeCandidatePresence> presence, IReadOnlyList<TensorBackendCandidateDiagnostic> diagnostics)
            => new(TensorBackendAvailabilityState.Available, $"The {identity.Backend} backend initialized. Model allocation is not guaranteed.", identity.Backend, identity, presence, diagnostics);

        /// <summary>
        /// A backend with no identity, which RunSelectionAsync records as CpuFallback.
        /// </summary>
        internal static Selection ManagedCpu()
            => new(TensorBackendAvailabilityState.Available, "No installed driver offers an accelerated backend; models run on TensorSharp's managed CPU backend.", TensorBackendKind.CPU, null, [], []);

        /// <summary>
        /// Has neither backend nor identity, so AcquireBackendAsync throws BackendUnavailable for
        /// it.
        /// </summary>
        internal static Selection Conflict()
            => new(TensorBackendAvailabilityState.Unavailable, "The initialized backend conflicts with this request.", null, null, [], []);

        internal static Selection Failed(TensorBackendAvailabilityState state, string reason, IReadOnlyList<TensorNativeCandidatePresence> presence, IReadOnlyList<TensorBackendCandidateDiagnostic> diagnostics)
            => new(state, reason, null, null, presence, diagnostics);
    }
}
