using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts;

/// <summary>
/// A registered source: a local filesystem folder the service watches and
/// indexes. This is the persisted record, so it carries no observation
/// state and can be written straight to disk.
/// </summary>
/// <param name="SourceId">Stable identifier for the source.</param>
/// <param name="Name">Human-readable name.</param>
/// <param name="Kind">What backend serves this source.</param>
/// <param name="RootPath">Absolute path of the folder to watch.</param>
/// <param name="Application">Optional application/collection the source belongs to.</param>
/// <param name="Exclusions">What to remove from the index after the fact.</param>
/// <param name="Draft">
/// True while the record is still being assembled by the client. A draft is
/// remembered but is not watched or indexed until it is registered.
/// </param>
public sealed record SourceRegistration(
    Guid SourceId,
    string Name,
    RegisteredSourceKind Kind,
    string? RootPath,
    string? Application,
    SourceExclusions Exclusions,
    bool Draft
);

/// <summary>
/// The service's current picture of one source: its identity, how healthy it
/// is, and how much of it has been indexed so far.
/// </summary>
/// <param name="Registration">The persisted record.</param>
/// <param name="Revision">
/// Increments whenever the snapshot changes, so a client can tell a fresh
/// answer from a stale one it already rendered.
/// </param>
/// <param name="Availability">
/// A client asking for a list of sources gets this alongside the source,
/// because a source that exists but cannot be read is exactly the sort of
/// thing that should not silently disappear from the list.
/// </param>
/// <param name="UnavailableReason">
/// Why the folder cannot be read, when <see cref="Availability"/> is
/// <see cref="SourceAvailability.Unavailable"/>.
/// </param>
/// <param name="Coverage">
/// How much of the source's content the backend has actually read, broken
/// down by dimension (file metadata, file content hash). Empty for a backend
/// that reports progress some other way.
/// </param>
/// <param name="Views">
/// One entry per searchable view of the content - a body, one figure
/// description, one caption, one rendered page - each with its own coverage.
/// Empty for a backend that reports coverage only as flat item counts, so a
/// client falls through to <see cref="Progress"/> rather than the views.
/// </param>
public sealed record SourceSnapshot(
    SourceRegistration Registration,
    long Revision,
    SourceAvailability Availability,
    string? UnavailableReason,
    IReadOnlyList<SourceCoverage> Coverage,
    IReadOnlyList<SourceView> Views)
{
    /// <summary>
    /// Deprecated flat count, retained so a client that predates <see cref="Views"/>
    /// keeps working. A search client should consume <see cref="Views"/>.
    /// </summary>
    public SourceProgress? Progress { get; init; }

    /// <summary>
    /// Items that could not be indexed despite being seen. Not part of
    /// <see cref="Progress"/>, because they are known and still finished.
    /// </summary>
    public int FailedItems { get; init; }
}

/// <summary>
/// A simple count, used both for a source's overall indexing progress and
/// for a per-dimension coverage bar.
/// </summary>
/// <param name="Indexed">Items fully handled so far this cycle.</param>
/// <param name="Total">
/// Total items in this cycle, counted before indexing begins - known
/// immediately, so the [Indexed/Total] progress bar has a denominator from
/// the first item rather than one that grows as the cycle proceeds. A
/// folder the watcher has added to since this cycle began is not included
/// until the service detects it; <see cref="SourceProgress"/>.Total is the
/// active cycle's own number, see <c>SourceCoverage.Total</c>
/// for the lifetime picture across cycles.
/// </param>
public sealed record SourceProgress(int Indexed, int Total);

/// <summary>
/// A single change to an existing source: new settings, paused or resumed.
///
/// The registration object on its own leaves who-changed-what to the
/// client, so two clients editing the same source silently overwrite each
/// other. <see cref="ExpectedRevision"/> lets the service refuse a change
/// that would do exactly that, and <see cref="MutationId"/> lets a client
/// retry after a lost connection without applying a change twice.
/// </summary>
/// <param name="ExpectedRevision">
/// The revision the client last saw. Null means "last write wins" -
/// appropriate for a small set of mostly cooperating local clients, but
/// available as a strict mode for any client that needs it.
/// </param>
/// <param name="RemoveExclusions">
/// Names excluded by earlier revisions but deliberately not carried
/// forward. This is how a client deliberately removes a name whose
/// removal the add operation otherwise covers.
/// </param>
public sealed record SourceChange(
    Guid MutationId,
    SourceRegistration Registration,
    long? ExpectedRevision,
    SourceExclusions RemoveExclusions
);

/// <summary>
/// Identifies a source a client believes it is looking at, and the
/// revision it believes it is looking at. The service answers with the
/// current state of that source regardless of which revision is asked for -
/// it only keeps a current copy, never history - so Revision is carried
/// back, not used to select an answer; a client compares the returned
/// SourceSnapshot.Revision against what it asked for to tell whether its
/// answer was about the same state.
/// </summary>
public sealed record SourceRevision(Guid SourceId, long Revision);

/// <summary>
/// Request to remove a source and discard its indexed content. Removing a
/// source never touches the underlying files - it removes the indexes that
/// cover them, not the files.
/// </summary>
public sealed record SourceRemoval(Guid SourceId, long ExpectedRevision);

/// <summary>
/// A source as a client asking "what sources exist?" receives it: the full
/// snapshot.
/// </summary>
public sealed record SourceList(IReadOnlyList<SourceSnapshot> Sources);
