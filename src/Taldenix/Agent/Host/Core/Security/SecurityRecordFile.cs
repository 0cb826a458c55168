using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Security;

/// <summary>
/// The persisted storage-encryption record: the policy state, a pending user request, the
/// fingerprint and versions of the key that owns the stores, the generation every completed
/// change advances, the conversion journal while one runs, and the last broker signed in to.
/// </summary>
public sealed record SecurityRecord(
    VaultStorageState State,
    VaultRequest? Request,
    string? Fingerprint,
    int KeyVersion,
    int DerivationVersion,
    long Generation,
    string? Journal,
    string? LastBrokerUrl)
{
    /// <summary>No encryption, nothing requested: the record of a fresh installation.</summary>
    public static SecurityRecord Off { get; } = new(VaultStorageState.Off, null, null, 0, 0, 0, null, null);

    /// <summary>Any state but Off has a key that must be presented before storage opens.</summary>
    [JsonIgnore]
    public bool RequiresKey => State != VaultStorageState.Off;
}

/// <summary>
/// Reads and writes <c>security.json</c> in the settings home, the folder that holds every
/// agent-owned store. A missing file is the <see cref="SecurityRecord.Off"/> record.
/// </summary>
public sealed class SecurityRecordFile(string home)
{
    public const string FileName = "security.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Home { get; } = home;

    private string RecordPath => Path.Combine(Home, FileName);

    public SecurityRecord Read()
    {
        try
        {
            return JsonSerializer.Deserialize<SecurityRecord>(File.ReadAllBytes(RecordPath), Json)
                ?? throw new InvalidDataException(FileName + " is empty.");
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return SecurityRecord.Off;
        }
    }

    public async Task WriteAsync(SecurityRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        Directory.CreateDirectory(Home);
        await AtomicFile.WriteAsync(RecordPath, JsonSerializer.SerializeToUtf8Bytes(record, Json),
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
