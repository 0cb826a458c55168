/*
 * Declares the setup contracts. A profile binds a runtime identifier and a hashed runtime package
 * to a backend kind, an implementation and a model pack. A configuration holds a versioned list of
 * profiles plus optional backend defaults, and a change plan reports one action with download
 * totals and a message.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

public sealed record TensorAcceleratorProfile(
    string Rid,
    string AcceleratorProfile,
    string RuntimePackage,
    string RuntimePackageHash,
    TensorBackendKind ImplementationKind,
    string Implementation,
    TensorModelPackDefinition ModelPack);

/// <summary>
/// None is the first member, so a default-initialized action means nothing to do.
/// </summary>
public enum TensorSetupAction
{
    None,
    Download,
    UpdateRuntimePackage,
    ReplaceAcceleratorModel
}

public sealed record TensorSetupConfiguration(
    int Version,
    IReadOnlyList<TensorAcceleratorProfile> Profiles,
    string? BackendDefaultRid = null,
    string? BackendDefaultKind = null,
    string? BackendDefaultImplementation = null,
    string? BackendDefaultModelDirectory = null,
    string? BackendDefaultModelPack = null);

public sealed record TensorSetupChanges(
    TensorSetupAction Action,
    int BundlesToDownload,
    long BytesToDownload,
    string Message);
