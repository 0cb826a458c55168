/*
 * Pairs a worker with its acquisition; CloseAcquisition sets Closing.
 */
namespace Taldenix.Agent.Host.Core.Session;

internal sealed record OwnedWorkspaceAcquisition(
    StoredSession Worker,
    WorkerWorkspaceAcquisitionRun Operation)
{
    internal bool Closing { get; set; }
}
