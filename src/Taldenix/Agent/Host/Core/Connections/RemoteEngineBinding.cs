using System.Reflection;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Remote;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// A connection's engine choice by structure, never by condition: the driver a
/// server activates (<see cref="Owner" />) with its package directory (resolved
/// from the generation registry on each launch, so a generation change is
/// observed), entry assembly and type, the LibraryVersion the client offers
/// for the activation check, and the Remote retry discipline. Absent for a
/// connection made on a host that never serves engines.
/// </summary>
internal sealed record RemoteEngineBinding(
    InferenceGenerationIdentity Owner,
    Func<string?> PackageDirectory,
    string EntryAssembly,
    string EntryType,
    string LibraryVersion,
    RemoteEngineOptions Options)
{
    /// <summary>The library's own assembly pair: the entry receives the
    /// client's command-line ServeRequest (the activation facts the host
    /// folds out of the event stream have no argv form).</summary>
    internal const string DriverId = "ggml";
    internal const string LibraryEntryAssembly = "Taldenix.Agent.Host.Inference.Engine.Library.dll";
    internal const string LibraryEntryType = "Taldenix.Agent.Host.Inference.Engine.Library.TensorEngineEntry";

    /// <summary>The library's runtime-selection version: assembly informational
    /// version with the source-revision metadata stripped, exactly as the
    /// installer reads it for a staged library package.</summary>
    internal static string InferenceLibraryVersion()
    {
        var attribute = typeof(global::Taldenix.Inference.Common.InferenceException).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        // A missing informational version would leave the activation check nothing to compare, so
        // it fails here instead.
        if (attribute?.InformationalVersion is null)
            throw new InvalidOperationException("The Inference library carries no informational version.");
        // For example "1.4.2+abc123" yields "1.4.2"; a version with no '+' is returned whole.
        var metadata = attribute.InformationalVersion.IndexOf('+', StringComparison.Ordinal);
        return metadata < 0 ? attribute.InformationalVersion : attribute.InformationalVersion[..metadata];
    }

    /// <summary>The active library's engine binding: owned by itself, resolved
    /// through the generation registry on each launch (a generation change is
    /// observed), the library's version for the activation check, the Remote
    /// retry discipline.</summary>
    internal static RemoteEngineBinding ForLibrary(InferenceGenerationIdentity owner, PluginGenerationRegistry generations)
    {
        // Both are captured by the lambda, so a null would only surface later at launch time.
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(generations);
        return new RemoteEngineBinding(
            owner,
            // Through the serve permits: a generation being replaced refuses the
            // engine's directory, so a launch in flight never sees it disappear.
            () => generations.EngineOwnerDirectory(owner, "core.inference"),
            LibraryEntryAssembly,
            LibraryEntryType,
            InferenceLibraryVersion(),
            RemoteEngineOptions.Default);
    }

    /// <summary>The per-connection launch request; the host mints a fresh
    /// request id and run id per activation (out-of-process ids, outside the
    /// device-trace path). Empty lease set: the proxy that starts the engine
    /// adds the driver leases it acquires. Purpose is the seam the exclusive driver role enforces.</summary>
    internal EngineLaunchRequest Launch(EngineProcessPurpose purpose) => new(Owner, PackageDirectory()
        ?? throw new InvalidOperationException($"The core.inference generation {Owner.GenerationId} no longer serves engines."),
        EntryAssembly, EntryType, purpose, Array.Empty<DriverLeaseId>());
}
