using Taldenix.Agent.Host.Core.Inference;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>
/// An extracted vendor driver package for one (inference generation, platform): the
/// backend driver — its main module and everything it needs to run — laid flat under one
/// directory. That directory sits on the native load path for the whole process, so the
/// loader resolves the driver's dependencies from it; each package is vendor+version
/// coherent, so the set never straddles two vendor revisions.
/// </summary>
/// <param name="Owner">The inference-driver generation that ordered this package — the
/// driver id plus the inference data contract it plugs into. Not the name of one engine.</param>
/// <param name="PackageId">The NuGet package id, e.g. <c>Taldenix.Driver.Ollama.CUDA12.linux-x64</c>.</param>
/// <param name="PackageVersion">The exact package version that was extracted.</param>
/// <param name="Directory">Where the package's files were extracted.</param>
public sealed record DriverPackage(
    InferenceGenerationIdentity Owner,
    string PackageId,
    string PackageVersion,
    string Directory);
