namespace Taldenix.Search.Contracts;

/// <summary>
/// The conditions that hold a storage reply to its category and detail.
/// The answering steps name what to do beyond the category; here they
/// tell the application which request refused to apply, whether a later
/// mutation may proceed, and whether one request may be retried.
/// </summary>
public enum StorageErrorKind
{
    /// <summary>
    /// The request or a value within it violates a contracted bound. No
    /// request like it applies.
    /// </summary>
    InvalidChange,

    /// <summary>
    /// The request revises a value another request has since revised.
    /// Later writes like it apply while the client holds the value last
    /// read.
    /// </summary>
    RevisionConflict,

    /// <summary>
    /// A source in the destination still holds items, or a change is
    /// superseded by one awaiting commit.
    /// </summary>
    ReferencedRecord,

    /// <summary>
    /// The daemon could not supply stored content the guarantees say it
    /// holds.
    /// </summary>
    BlobUnavailable,

    /// <summary>
    /// The mutation identifier is unknown in this body, differs from the
    /// one in flight, or belongs to a body whose mutating methods are no
    /// longer accepted.
    /// </summary>
    MutationMismatch,

    /// <summary>
    /// Replay can no longer answer: several replacement bodies have
    /// completed on the daemon, or no listening body with the same
    /// release answers the identifier.
    /// </summary>
    MutationClosed,

    /// <summary>
    /// The daemon could not currently read or commit its records. A
    /// mutation may already have completed even though this reports a
    /// failure; retry the same body.
    /// </summary>
    StorageUnavailable,

    // Other names the memory tools and panels use for the same kinds.
    Conflict = RevisionConflict,
    Invalid = InvalidChange,
    Validation = InvalidChange,
    InvalidContract = InvalidChange,
    StaleState = RevisionConflict,
    NotFound = RevisionConflict,
    RetainedOwner = ReferencedRecord,
    MissingPayload = BlobUnavailable,
    KeyConflict = MutationMismatch,
    Unconfirmed = MutationMismatch,
    ConfirmedPreviousAttempt = MutationClosed,
    Unavailable = StorageUnavailable,
    MarkerIdentityUnavailable = StorageUnavailable,
    Failed = StorageUnavailable,
}
