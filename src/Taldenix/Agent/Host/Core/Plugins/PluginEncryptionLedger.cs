/*
 * Reads and writes a JSON map from plugin id to encryption entry, kept in the given home folder.
 * Read returns an ordinal, case-sensitive immutable dictionary. It treats a missing file or folder
 * as empty and lets any other read or parse failure propagate. WriteAsync creates the folder if
 * needed and replaces the file through AtomicFile.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Security;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The file beside the settings that records, per plugin id, what each encryption subscriber last
/// reported about its data. A missing file is an empty ledger.
/// </summary>
public sealed class PluginEncryptionLedger(string home)
{
    public const string FileName = "plugin-encryption.json";

    /// <summary>
    /// Enums are written as their names and the output is indented, so the file can be read by
    /// hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Home { get; } = home;

    private string LedgerPath => Path.Combine(Home, FileName);

    public ImmutableDictionary<string, PluginEncryptionEntry> Read()
    {
        try
        {
            // A file holding JSON null throws InvalidDataException. Unlike a missing file, this is
            // not caught.
            var entries = JsonSerializer.Deserialize<Dictionary<string, PluginEncryptionEntry>>(File.ReadAllBytes(LedgerPath), Json)
                ?? throw new InvalidDataException(FileName + " is empty.");
            return entries.ToImmutableDictionary(StringComparer.Ordinal);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return ImmutableDictionary.Create<string, PluginEncryptionEntry>(StringComparer.Ordinal);
        }
    }

    public async Task WriteAsync(ImmutableDictionary<string, PluginEncryptionEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // The folder is created first because the write needs it to exist.
        Directory.CreateDirectory(Home);
        await AtomicFile.WriteAsync(LedgerPath, JsonSerializer.SerializeToUtf8Bytes(entries, Json),
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
