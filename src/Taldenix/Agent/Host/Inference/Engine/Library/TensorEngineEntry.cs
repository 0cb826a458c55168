using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Embedding;
using Taldenix.Inference.Tensor.Ggml;
using Taldenix.Inference.Tensor.LLM.Qwen;
using Taldenix.Inference.Tensor.Registry;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Inference.Engine.Library;

/// <summary>The declared entry type a library host instantiates once it has loaded this file.</summary>
public static class TensorEngineEntry
{
    /// <summary>The file this library is named on disk.</summary>
    public const string AssemblyFileName = "Taldenix.Agent.Host.Inference.Engine.Library.dll";

    /// <summary>The declared entry type fully qualified.</summary>
    public const string TypeName =
        "Taldenix.Agent.Host.Inference.Engine.Library.TensorEngineEntry";

    /// <summary>
    /// Serves the host lifetime over the given pipes.
    /// </summary>
    public static Task<int> RunAsync(Stream protocolInput, Stream protocolOutput, CancellationToken shutdown)
        => EngineServer.RunAsync(new TensorEngineLibrary(), protocolInput, protocolOutput, shutdown);
}

/// <summary>
/// The tensor engines of this package, served to the host through the engine library contract.
/// </summary>
public sealed class TensorEngineLibrary : IEngineLibrary
{
    /// <summary>What the unreachable and out-of-process answers carry as their reason.</summary>
    public const string NoProbeReason =
        "This engine kind has no out-of-process probe in this library release.";

    /// <summary>Implementations that load a ggml plan and so answer only through it.</summary>
    internal static IReadOnlySet<string> GgmlImplementationIds { get; } =
        new HashSet<string>(StringComparer.Ordinal) { QwenSetup.Definition.Implementation.Id, EmbeddingSetup.Definition.Implementation.Id };

    /// <summary>The package release this assembly was built from, read from its own metadata.</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>The package release this library was built from.</summary>
    public string LibraryVersion => Version;

    /// <summary>
    /// Answers a probe request: rebuilds the plan from this host's executing build and the request's
    /// own RID, offers each candidate's identity to the native runtime, and reports one row per
    /// offered candidate.
    /// </summary>
    public async Task<EngineProbeResult> ProbeAsync(EngineProbe probe, CancellationToken cancellationToken)
    {
        // A null probe fails here rather than deep inside plan building.
        ArgumentNullException.ThrowIfNull(probe);
        // Only a JSON object is deserialized; an absent, null or non-object request falls through
        // to the throw below.
        var request = probe.Request is { ValueKind: JsonValueKind.Object } element
            ? JsonSerializer.Deserialize(element, TensorJson.BackendProbeRequest)
            : null;
        if (request is null)
            throw new InvalidOperationException("The probe names no backend probe request.");
        // The plan is rebuilt from this host's executing build and the probe's own RID, so
        // candidates built for another build or RID become refusals here rather than reaching the
        // native runtime.
        var native = NativePlan.Create(probe.Candidates, probe.Rid);
        // The request's own candidate list is replaced by the identities this plan admitted, so
        // the runtime is only ever offered what passed admission.
        var binding = new TensorBackendProbeRequest(request.OperationId, request.ImplementationId,
            request.RequestedBackend, request.TargetRid, request.ExpectedTensorSharpBuild, native.Identities);
        // Only ggml-backed implementations are actually checked; every other implementation is
        // answered as Unknown with NoProbeReason and no devices, without touching native code.
        var availability = GgmlImplementationIds.Contains(binding.ImplementationId)
            ? await GgmlRuntimeOwner.GetOrCreate(native.Plan).CheckAsync(binding, cancellationToken).ConfigureAwait(false)
            : TensorBackendAvailability.Observe(binding, TensorBackendAvailabilityState.Unknown, NoProbeReason,
                devices: null, diagnostics: null);
        // The rows and the raw availability travel together so the host can show per-candidate
        // answers and still read the full observation.
        return new EngineProbeResult(Rows(native, availability),
            JsonSerializer.SerializeToElement(availability, TensorJson.BackendAvailability));
    }

    /// <summary>
    /// Builds and loads one model for the loaded kind and hands back the lifetime channel for it.
    /// </summary>
    public async Task<IEngineModel> LoadAsync(EngineInitialize initialize, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(initialize);
        // Both the configuration and the model pack are required; a JSON null in either is turned
        // into an explicit error instead of a null passed onward.
        var configuration = JsonSerializer.Deserialize(initialize.Configuration, TensorJson.SetupConfiguration)
            ?? throw new InvalidOperationException("The initialize message names no setup configuration.");
        var pack = JsonSerializer.Deserialize(initialize.Definition, TensorJson.ModelPack)
            ?? throw new InvalidOperationException("The initialize message names no model.");
        var ggml = GgmlImplementationIds.Contains(configuration.ImplementationId);
        // Non-ggml implementations get an empty plan for the same RID, so no native candidate is
        // admitted or loaded for them.
        var native = ggml ? NativePlan.Create(initialize.Candidates, initialize.Rid) : NativePlan.Empty(initialize.Rid);
        return await TensorEngineModel.LoadAsync(initialize, configuration, pack, native, ggml, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one row per offered candidate in catalog order: a refused candidate is unavailable
    /// with its refusal, the loaded candidate is available, one with a diagnostic is unavailable,
    /// and any other is left undecided (null).
    /// </summary>
    internal static IReadOnlyList<EngineBackendAvailability> Rows(NativePlan plan, TensorBackendAvailability availability)
    {
        var rows = new List<EngineBackendAvailability>();
        foreach (var candidate in plan.Offered)
        {
            // Refusals are matched by install key, so a candidate kept out of the plan is reported
            // before any runtime diagnostic is consulted.
            var refusal = plan.Refusals.FirstOrDefault(item => item.Candidate == candidate.Install);
            if (refusal is not null)
            {
                rows.Add(new EngineBackendAvailability(candidate.Install, false,
                    refusal.Code + ": " + refusal.Message, availability.ObservedAt));
                continue;
            }
            var id = NativePlan.IdOf(candidate.Install);
            var diagnostic = availability.CandidateDiagnostics.FirstOrDefault(item => item.CandidateId == id);
            // Available only when the runtime reports success and loaded exactly this id; an
            // available result for another candidate still leaves this one unavailable or
            // undecided.
            rows.Add(availability.IsAvailable && availability.LoadedCandidateId == id
                ? new EngineBackendAvailability(candidate.Install, true, null, availability.ObservedAt)
                : diagnostic is not null
                    ? new EngineBackendAvailability(candidate.Install, false, diagnostic.Code + ": " + diagnostic.Message,
                        availability.ObservedAt)
                    : new EngineBackendAvailability(candidate.Install, null, null, availability.ObservedAt));
        }
        return rows.AsReadOnly();
    }

    /// <summary>
    /// Turns runtime diagnostics into at most one refusal per install, ordered by catalog order
    /// rather than by diagnostic order.
    /// </summary>
    internal static IReadOnlyList<DriverRefusal> Refusals(NativePlan plan, TensorBackendAvailability availability)
    {
        var refusals = new List<DriverRefusal>();
        var seen = new HashSet<DriverInstallKey>();
        foreach (var diagnostic in availability.CandidateDiagnostics)
        {
            var candidate = plan.Find(diagnostic.CandidateId);
            // Diagnostics for ids outside this plan are dropped, as are "not-selected" ones whose
            // native state may remain, since those describe a candidate that was passed over
            // rather than refused.
            if (candidate is null || (diagnostic.Code == "not-selected" && diagnostic.NativeStateMayRemain))
                continue;
            // The first diagnostic seen for an install wins; later ones for the same install are
            // ignored.
            if (seen.Add(candidate.Install))
                refusals.Add(new DriverRefusal(candidate.Install, RefusalCode(diagnostic), diagnostic.Message));
        }
        var ordered = new List<DriverRefusal>();
        // Every refused candidate came from plan.Find, so it is among Offered and First does not
        // throw here.
        ordered.AddRange(refusals.OrderBy(refusal => plan.Offered.First(candidate => candidate.Install == refusal.Candidate).Order));
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// Validation failures whose code mentions "hash" or "size" become hash-mismatch, other
    /// validation failures a missing prerequisite, load failures load-failed, and every other phase
    /// incompatible hardware.
    /// </summary>
    internal static string RefusalCode(TensorBackendCandidateDiagnostic diagnostic)
        => diagnostic.Phase switch
        {
            TensorBackendProbePhase.Validation when diagnostic.Code.Contains("hash", StringComparison.Ordinal)
                || diagnostic.Code.Contains("size", StringComparison.Ordinal) => "hash-mismatch",
            TensorBackendProbePhase.Validation => "missing-prerequisite",
            TensorBackendProbePhase.Load => "load-failed",
            _ => "incompatible-hardware",
        };

    private static string ReadVersion()
    {
        // The version is read from the Taldenix.Inference.Common assembly, not this one; a missing
        // attribute fails type initialization of Version.
        var version = typeof(InferenceJson).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? throw new InvalidOperationException(
            "Taldenix.Inference.Common declares no informational version.");
        // Build metadata after '+' is dropped, e.g. "1.4.0+abc123" is reported as "1.4.0".
        var marker = version.IndexOf('+', StringComparison.Ordinal);
        return marker < 0 ? version : version[..marker];
    }

    internal static ServiceProvider Engines(NativePlan plan)
        => new ServiceCollection().AddTensorEngines(plan.Plan).BuildServiceProvider();

    internal static bool GeneratesText(ITensorEngineProvider provider)
        => provider.Definition.Setup.Implementation.Tasks.Contains(InferenceTask.TextGeneration);
}
