/*
 * Pairs a worker with its maintenance run; Settled starts completed until the run's task is
 * assigned.
 */
namespace Taldenix.Agent.Host.Core.Session;


internal sealed class OwnedWorkerMaintenance(
    StoredSession worker,
    WorkerWorkspaceMaintenanceRun operation)
{
    internal StoredSession Worker { get; } = worker;
    internal WorkerWorkspaceMaintenanceRun Operation { get; } = operation;
    internal Task Settled { get; set; } = Task.CompletedTask;
}
