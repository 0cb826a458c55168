/*
 * Checks version numbers of assemblies whose names start with "Taldenix.Inference." against a
 * fixed floor and a ceiling read from this assembly's own metadata. RequireCompatible enforces
 * both bounds and RequireSupported only the floor. InspectLibrary reads a file's PE metadata and
 * runs RequireCompatible on the assembly itself, then on each assembly it references, throwing
 * FileLoadException at the first version out of range.
 */
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Taldenix.Agent.Sdk;

/// <summary>
/// Checks that Taldenix.Inference libraries fall in the contract version range this host accepts.
/// </summary>
internal static class InferenceAssemblyCompatibility
{
    private static readonly Version Minimum = new(11, 15, 0, 0);
    /// <summary>
    /// Read once when the type initializes. Single throws if the attribute is missing or
    /// duplicated, and Version.Parse throws on a malformed value; either surfaces as a
    /// TypeInitializationException on first use.
    /// </summary>
    private static readonly Version Hosted = Version.Parse(typeof(InferenceAssemblyCompatibility).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "Taldenix.Agent.Host.InferenceAssemblyVersion")
            .Value!);

    /// <summary>
    /// Enforces both bounds, Minimum through Hosted inclusive; names outside the
    /// Taldenix.Inference. prefix and null versions pass.
    /// </summary>
    internal static void RequireCompatible(string? name, Version? version)
    {
        if (name?.StartsWith("Taldenix.Inference.", StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        if (version is not null && (version < Minimum || version > Hosted))
        {
            throw new FileLoadException(
                $"Inference assembly {name}, Version={version} is incompatible with this host. " +
                $"Rebuild against the supported Inference contract ({Minimum} through {Hosted}).");
        }
    }

    /// <summary>
    /// Floor-only check: any version at or above Minimum passes, with no upper limit, so contracts
    /// newer than Hosted are accepted here.
    /// </summary>
    internal static void RequireSupported(string? name, Version? version)
    {
        if (name?.StartsWith("Taldenix.Inference.", StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        if (version is not null && version < Minimum)
        {
            throw new FileLoadException(
                $"Inference assembly {name}, Version={version} is incompatible with this host. " +
                $"Rebuild against the supported Inference contract ({Minimum} or later).");
        }
    }

    internal static void InspectLibrary(string path, CancellationToken cancellationToken = default)
    {
        using FileStream stream = File.OpenRead(path);
        using PEReader reader = new(stream);
        if (!reader.HasMetadata)
        {
            throw new BadImageFormatException("A library must have managed metadata.");
        }

        MetadataReader metadata = reader.GetMetadataReader();
        if (!metadata.IsAssembly)
        {
            throw new BadImageFormatException("A library must be a managed assembly.");
        }

        AssemblyDefinition owner = metadata.GetAssemblyDefinition();
        RequireCompatible(metadata.GetString(owner.Name), owner.Version);
        foreach (AssemblyReferenceHandle handle in metadata.AssemblyReferences)
        {
            // Checked before each reference, so a cancelled inspection ends with
            // OperationCanceledException instead of returning normally.
            cancellationToken.ThrowIfCancellationRequested();
            AssemblyReference reference = metadata.GetAssemblyReference(handle);
            RequireCompatible(metadata.GetString(reference.Name), reference.Version);
        }
    }
}
