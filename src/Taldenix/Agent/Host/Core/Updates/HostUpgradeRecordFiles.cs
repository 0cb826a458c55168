/*
 * Keeps host-upgrade records as JSON files in one folder: a current record and archived ones named
 * by id. Records are read with HostUpgradeRecordJson and written through AtomicFile after the
 * folder is created.
 */
namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>
/// The host-upgrade records as files in the upgrades folder: the current record in
/// <c>upgrade.json</c>, each archived one in <c>upgrade-{id}.json</c>. A missing file is no record;
/// an unreadable one is an <see cref="InvalidDataException"/>.
/// </summary>
public sealed class HostUpgradeRecordFiles(string directory) : IHostUpgradeRecordStore
{
    private string Current => Path.Combine(directory, "upgrade.json");

    /// <inheritdoc />
    public Task<HostUpgradeRecord?> ReadCurrentAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(Current, cancellationToken);

    /// <inheritdoc />
    public Task WriteCurrentAsync(HostUpgradeRecord record, CancellationToken cancellationToken = default) =>
        WriteAsync(Current, record, cancellationToken);

    /// <inheritdoc />
    public async Task DeleteCurrentAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Deletes only while the current record still has this id, so a record written since under
        // another id stays; with no current file nothing happens.
        if (await ReadCurrentAsync(cancellationToken).ConfigureAwait(false) is { } current && current.Id == id)
            File.Delete(Current);
    }

    /// <inheritdoc />
    public Task ArchiveAsync(HostUpgradeRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        return WriteAsync(Archived(record.Id), record, cancellationToken);
    }

    /// <inheritdoc />
    public Task<HostUpgradeRecord?> ReadArchivedAsync(Guid id, CancellationToken cancellationToken = default) =>
        ReadAsync(Archived(id), cancellationToken);

    /// <summary>
    /// The D format writes the id in its hyphenated form.
    /// </summary>
    private string Archived(Guid id) => Path.Combine(directory, $"upgrade-{id:D}.json");

    private static async Task<HostUpgradeRecord?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return HostUpgradeRecordJson.ReadRecord(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private async Task WriteAsync(string path, HostUpgradeRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Created on every write, so the first record can be written before the folder exists.
        Directory.CreateDirectory(directory);
        await AtomicFile.WriteAsync(path, HostUpgradeRecordJson.Serialize(record), cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }
}
