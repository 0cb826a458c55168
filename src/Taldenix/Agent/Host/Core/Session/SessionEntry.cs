using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// One row of a project's session tree: a live session with its published snapshot and, when
/// open, its runtime; or an archived record, which has no snapshot.
/// </summary>
public sealed record SessionEntry(Project Project, string Title, NativeSession? Session, StoredSession? Stored)
{
    public SessionSnapshot? Snapshot { get; init; }

    public Guid Key => Snapshot?.Id ?? Session?.Id ?? Stored?.Id ?? Guid.Empty;

    public bool IsOpen => Session is not null;
}
