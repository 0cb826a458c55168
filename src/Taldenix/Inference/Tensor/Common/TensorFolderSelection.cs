using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Persisted Tensor setup configuration.
/// </summary>
/// <param name="TransferFolder">Selected transfer folder.</param>
/// <param name="TargetRuntimeRid">Selected TensorSharp runtime RID.</param>
public sealed record TensorSetupConfiguration(
    string? TransferFolder,
    string TargetRuntimeRid);

/// <summary>
/// Describes a Tensor setup configuration update.
/// </summary>
/// <param name="Identity">Configuration identity.</param>
/// <param name="Configuration">Configuration values after update.</param>
/// <param name="TransferFolderChanged">Whether the transfer folder changed.</param>
/// <param name="ModelPack">Model-pack direction after update.</param>
public sealed record TensorSetupChanges(
    SetupConfigurationIdentity Identity,
    TensorSetupConfiguration Configuration,
    bool TransferFolderChanged,
    TensorModelPackDefinition ModelPack)
{
    /// <summary>
    /// Gets whether a transfer folder is configured.
    /// </summary>
    public bool HasTransferFolder => !string.IsNullOrWhiteSpace(Configuration.TransferFolder);

    /// <summary>
    /// Gets the selected transfer folder.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when no transfer folder is configured.</exception>
    public string TransferFolder => Configuration.TransferFolder ?? throw new InvalidOperationException("The Tensor setup transfer folder is not configured.");
}

/// <summary>
/// Persisted Tensor model-pack direction.
/// </summary>
/// <param name="SourcePath">Source .tzst path.</param>
/// <param name="DestinationRoot">Destination root path.</param>
public sealed record TensorModelPackDefinition(string SourcePath, string DestinationRoot);

/// <summary>
/// Persisted transfer status.
/// </summary>
/// <param name="State">Current state.</param>
/// <param name="TotalBytes">Known total bytes.</param>
/// <param name="CompletedBytes">Known completed bytes.</param>
/// <param name="Error">Terminal error, when present.</param>
public sealed record TensorModelPackStatus(TensorModelPackState State, long? TotalBytes, long CompletedBytes, string? Error);

/// <summary>
/// Captured observation of a source or destination archive.
/// </summary>
/// <param name="Path">Observed full path.</param>
/// <param name="Exists">Whether the path exists on disk.</param>
/// <param name="LengthBytes">File size in bytes when the path exists.</param>
/// <param name="LastWriteUtcTicks">Last-write time in UTC ticks when the path exists.</param>
/// <param name="CapturedAtUtc">UTC time at which this observation was captured.</param>
public sealed record TensorModelObservation(
    string Path,
    bool Exists,
    long? LengthBytes,
    long? LastWriteUtcTicks,
    DateTimeOffset CapturedAtUtc);
