using System.Text.Json;
using Taldenix.Agent.Host.Core.Session;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Encodes the per-context execution configuration.</summary>
public static class StoredExecutionConfiguration
{
    /// <summary>The current payload format version.</summary>
    public const int CurrentFormatVersion = 2;

    internal const int NumberFormatVersion = 1;

    /// <summary>Serializes a configuration to its stored form.</summary>
    public static string Write(ExecutionContextConfiguration configuration) =>
        JsonSerializer.Serialize(configuration);

    /// <summary>Reads a stored configuration according to its format version.</summary>
    public static ExecutionContextConfiguration Read(
        string text,
        int formatVersion,
        Guid rowId)
    {
        // Only the current version is decoded. Older payloads throw here rather than being
        // deserialized with a shape they may not match. Write records no version, so callers must
        // store CurrentFormatVersion alongside the text.
        if (formatVersion != CurrentFormatVersion)
        {
            throw new InvalidDataException(
                $"The execution configuration of row {rowId:D} has format "
                + $"{formatVersion}, which is pending conversion.");
        }

        // The JSON literal "null" deserializes to null, so it is rejected here instead of being
        // returned as a missing configuration.
        return JsonSerializer.Deserialize<ExecutionContextConfiguration>(text)
            ?? throw new InvalidDataException(
                $"The execution configuration of row {rowId:D} is null.");
    }
}
