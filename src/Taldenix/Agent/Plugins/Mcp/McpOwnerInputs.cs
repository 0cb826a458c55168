/*
 * Reports whether the tracked inputs of a session or background worker have changed since last
 * seen: selected snapshot fields are serialized to JSON and compared with the string last stored
 * for that id. Removing a session forgets its id and counts as a change.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;
internal sealed class McpOwnerInputs
{
    private readonly ConcurrentDictionary<Guid, string> sessions = new(), workers = new();
    public bool Changed(SessionChanged change)
    {
        SessionSnapshot s = change.Session;
        if (change.Kind == RosterChangeKind.Removed) { sessions.TryRemove(s.Id, out _); return true; }
        string inputs = JsonSerializer.Serialize(new { s.ProjectId, s.WorkingDirectory, s.Archived, s.RequestedPolicy, Route = s.Model?.Route });
        return Record(sessions, s.Id, inputs);
    }
    public bool Changed(BackgroundWorkerEvent change)
    {
        BackgroundWorkerSnapshot s = change.Snapshot;
        string inputs = JsonSerializer.Serialize(new { s.ProjectId, s.Status, Outcome = s.Outcome?.State, HasRuntime = s.Runtime is not null,
            s.Workspace.Acquisition, s.Workspace.CanonicalPath, s.Policy, Route = s.Model.Route });
        return Record(workers, s.Id, inputs);
    }
    private static bool Record(ConcurrentDictionary<Guid, string> seen, Guid id, string inputs)
    {
        string? previous = null;
        // previous stays null for a new id, so a first sighting returns true; under contention the
        // update delegate can run again, overwriting previous.
        seen.AddOrUpdate(id, inputs, (_, last) => { previous = last; return inputs; });
        return previous != inputs;
    }
}
