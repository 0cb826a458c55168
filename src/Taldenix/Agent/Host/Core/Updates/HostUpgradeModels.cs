using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>
/// The authenticated caller that requested an operation. The caller is never supplied by the model
/// (which holds no identity and no secret): it is curated by a trusted seam — the owner-public
/// route or the Zeta built-in tool. The recorder verifies the claim against the presented secret.
/// </summary>
public sealed record HostUpgradeRequester(ConversationOwner Owner, Guid RunId, string InvocationId);

/// <summary>The recoverable portion of a failure recorded against an upgrade.</summary>
public sealed record HostUpgradeRecordError(string Kind, string Message)
{
    /// <summary>Builds the recorded form of a typed host-upgrade error.</summary>
    public static HostUpgradeRecordError Of(HostUpgradeError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // The kind is stored as its enum name, so renaming an enum member changes what existing
        // files contain.
        return new HostUpgradeRecordError(error.Kind.ToString(), error.Message);
    }
}

/// <summary>
/// The single shared mutable owner of a host upgrade. Nothing else writes it, except the pre-mutation
/// instant's recovery reconciliation.
/// </summary>
public sealed record HostUpgradeRecord(
    Guid Id,
    HostUpgradeRequester? Requester,
    string Version,
    string Build,
    string PreviousBuild,
    int ParentPid,
    int? InstallerPid,
    HostUpgradeState State,
    bool CallerReady,
    [property: System.Text.Json.Serialization.JsonPropertyName("failureReported")] bool OutcomeReported,
    DateTimeOffset? ReadinessDeadlineUtc,
    HostUpgradeRecordError? Error,
    string? UpdateId = null,
    string? CheckFailure = null)
{
    /// <summary>Whether the lifecycle has reached a terminal state.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsTerminal => State is HostUpgradeState.Started
        or HostUpgradeState.Failed
        or HostUpgradeState.RolledBack;
}

/// <summary>
/// The single named serialization instant for the host-upgrade file, used by atomic reads and writes.
/// One <see cref="JsonSerializerOptions"/> per the token contract.
/// </summary>
public static class HostUpgradeRecordJson
{
    /// <summary>Serializes an upgrade record to UTF-8 for an atomic write.</summary>
    public static byte[] Serialize(HostUpgradeRecord record)
    {
        // Uses the source-generated metadata, so the wire name "failureReported" for
        // OutcomeReported and the omission of IsTerminal apply here as on read.
        return JsonSerializer.SerializeToUtf8Bytes(record, HostUpgradeJsonContext.Default.HostUpgradeRecord);
    }

    /// <summary>Reads a record, rejecting malformed or null content with InvalidDataException.</summary>
    public static HostUpgradeRecord ReadRecord(ReadOnlySpan<byte> json)
    {
        // Empty input is not valid JSON and therefore ends as InvalidDataException through the
        // JsonException path.
        return Read(json, HostUpgradeJsonContext.Default.HostUpgradeRecord);
    }

    /// <summary>
    /// Shared by every typed read so both failure shapes surface as InvalidDataException; callers
    /// catch one exception type for a corrupt or empty file.
    /// </summary>
    private static T Read<T>(ReadOnlySpan<byte> json, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
    {
        try
        {
            // A literal JSON null deserializes to null rather than throwing, so it is turned into
            // the same InvalidDataException as malformed content.
            return JsonSerializer.Deserialize(json, type)
                ?? throw new InvalidDataException("The host upgrade file is null.");
        }
        catch (JsonException exception)
        {
            // The JsonException is kept as the inner exception so the position and path of the
            // parse failure stay available.
            throw new InvalidDataException("The host upgrade file is not valid JSON for its record.", exception);
        }
    }
}
