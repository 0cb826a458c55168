using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

// One row of the rendered worker list: the snapshot plus the states only the
// view has. Equality compares the snapshot, the `ActiveTimeAccruing` flag and
// `QuestionHeld`, so a flip of either flag re-renders the row.
public sealed record WorkerListViewRow(BackgroundWorkerSnapshot Worker, bool ActiveTimeAccruing)
{
    // True while a turn of this worker waits on an answer.
    public bool QuestionHeld { get; init; }
}
