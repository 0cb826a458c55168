using Taldenix.Agent.Host.Core.Updates;
using Taldenix.Agent.Sdk;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class HostUpgradeRecordFilesTests
{
    /// <summary>
    /// The store the host upgrade keeps its life cycle in: an abandoned upgrade removes only its own current record,
    /// an archived record reads back by its id, and an unreadable file is reported for the coordinator to ignore.
    /// </summary>
    [Fact]
    public async Task DeletingRemovesOnlyTheNamedUpgradesRecordAndArchivesReadBackById()
    {
        var directory = Directory.CreateTempSubdirectory("host-upgrades-").FullName;
        var store = new HostUpgradeRecordFiles(directory);
        var record = new HostUpgradeRecord(Guid.NewGuid(), new HostUpgradeRequester(new ConversationOwner(Guid.NewGuid()), Guid.NewGuid(), "call"),
            "2.1", "900", "850", 42, null, HostUpgradeState.Staged, false, false, null, null);
        Assert.Null(await store.ReadCurrentAsync());

        await store.WriteCurrentAsync(record);
        await store.DeleteCurrentAsync(Guid.NewGuid());
        Assert.Equal(record, await store.ReadCurrentAsync());
        await store.ArchiveAsync(record with { State = HostUpgradeState.Failed });
        await store.DeleteCurrentAsync(record.Id);
        Assert.Null(await store.ReadCurrentAsync());
        Assert.Equal(HostUpgradeState.Failed, (await store.ReadArchivedAsync(record.Id))!.State);

        await File.WriteAllTextAsync(Path.Combine(directory, "upgrade.json"), "{");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadCurrentAsync());
    }
}
