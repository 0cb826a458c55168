namespace Taldenix.Agent.Host.Core.Session;

// The owner's `Stop` click on a row of the worker list. `WorkerId` names the
// worker the owner asked to stop; `ParentId` names its parent (it is
// `Guid.Empty` for an owner session). `ExpectedRevision` is the revision of the
// row the owner saw in the rendered snapshot.
public sealed record WorkerViewStop(
    Guid WorkerId,
    Guid ParentId,
    long ExpectedRevision);
