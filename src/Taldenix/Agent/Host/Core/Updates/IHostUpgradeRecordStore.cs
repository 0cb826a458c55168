using System;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Updates
{
/// <summary>
/// The authenticated update service and terminal apply companion use the durable upgrade store for listing
/// and archived-record transfer. Current-envelope lifecycle operations remain inside the update service.
/// </summary>
public interface IHostUpgradeRecordStore
{
    /// <summary>
    /// Returns null when no current upgrade record exists.
    /// </summary>
    Task<HostUpgradeRecord?> ReadCurrentAsync(CancellationToken cancellationToken = default);
    Task WriteCurrentAsync(HostUpgradeRecord record, CancellationToken cancellationToken = default);
    /// <summary>
    /// The id selects which current record to remove.
    /// </summary>
    Task DeleteCurrentAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Archived records are what listing and the terminal apply companion read back by id.
    /// </summary>
    Task ArchiveAsync(HostUpgradeRecord record, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no archived record has the given id.
    /// </summary>
    Task<HostUpgradeRecord?> ReadArchivedAsync(Guid id, CancellationToken cancellationToken = default);
}
}
