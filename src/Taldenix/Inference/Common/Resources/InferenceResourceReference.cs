/*
 * Defines the value records that name and describe inference resources. A reference is a workspace
 * id plus a resource id, and a descriptor adds session, file name, content type and size. A create
 * request carries the metadata for a new resource, and a selection version pins a session's
 * selection to a revision number. Every constructor checks its ids and counts through
 * ResourceContract, so a record built by a constructor holds checked values.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.Resources;

public sealed record InferenceResourceReference
{
    /// <summary>
    /// Each id goes through ResourceContract.RequiredId, and the property stores that helper's
    /// return value rather than the raw argument.
    /// </summary>
    public InferenceResourceReference(string WorkspaceId, string Id)
    {
        this.WorkspaceId = ResourceContract.RequiredId(
            WorkspaceId,
            nameof(WorkspaceId));
        this.Id = ResourceContract.RequiredId(Id, nameof(Id));
    }

    /// <summary>
    /// JsonRequired makes System.Text.Json reject a payload that lacks this property.
    /// </summary>
    [JsonRequired]
    public string WorkspaceId { get; init; }

    [JsonRequired]
    public string Id { get; init; }

    /// <summary>
    /// Written out by hand because a record with its own constructor gets no positional
    /// Deconstruct. This keeps `var (workspaceId, id) = reference` working.
    /// </summary>
    public void Deconstruct(out string WorkspaceId, out string Id)
    {
        WorkspaceId = this.WorkspaceId;
        Id = this.Id;
    }
}

public sealed record InferenceResourceDescriptor
{
    public InferenceResourceDescriptor(
        InferenceResourceReference Reference,
        string? SessionId,
        string? FileName,
        string? ContentType,
        long? Bytes)
    {
        // A null reference throws at once. The optional session id and byte count are checked by
        // ResourceContract helpers, while the file name and content type are stored unchecked.
        this.Reference = Reference ?? throw new ArgumentNullException(
            nameof(Reference));
        this.SessionId = ResourceContract.OptionalId(
            SessionId,
            nameof(SessionId));
        this.FileName = FileName;
        this.ContentType = ContentType;
        this.Bytes = ResourceContract.Nonnegative(Bytes, nameof(Bytes));
    }

    [JsonRequired]
    public InferenceResourceReference Reference { get; init; }

    public string? SessionId { get; init; }

    public string? FileName { get; init; }

    public string? ContentType { get; init; }

    public long? Bytes { get; init; }

    /// <summary>
    /// Overridden so that logging or formatting a descriptor prints a fixed placeholder instead of
    /// the file name, content type or session.
    /// </summary>
    public override string ToString() => "InferenceResourceDescriptor { <resource metadata> }";

    public void Deconstruct(
        out InferenceResourceReference Reference,
        out string? SessionId,
        out string? FileName,
        out string? ContentType,
        out long? Bytes)
    {
        Reference = this.Reference;
        SessionId = this.SessionId;
        FileName = this.FileName;
        ContentType = this.ContentType;
        Bytes = this.Bytes;
    }
}

/// <summary>
/// Carries the metadata for creating a resource; its ToString is masked the same way as the
/// descriptor's.
/// </summary>
public sealed record InferenceResourceCreate
{
    public InferenceResourceCreate(
        string SessionId,
        string? FileName = null,
        string? ContentType = null,
        long? ExpectedBytes = null)
    {
        this.SessionId = ResourceContract.OptionalId(
            SessionId,
            nameof(SessionId));
        this.FileName = FileName;
        this.ContentType = ContentType;
        // ExpectedBytes gets the same Nonnegative check that Bytes gets in
        // InferenceResourceDescriptor.
        this.ExpectedBytes = ResourceContract.Nonnegative(
            ExpectedBytes,
            nameof(ExpectedBytes));
    }

    public string SessionId { get; init; }

    public string? FileName { get; init; }

    public string? ContentType { get; init; }

    public long? ExpectedBytes { get; init; }

    public override string ToString() => "InferenceResourceCreate { <resource metadata> }";

    public void Deconstruct(
        out string SessionId,
        out string? FileName,
        out string? ContentType,
        out long? ExpectedBytes)
    {
        SessionId = this.SessionId;
        FileName = this.FileName;
        ContentType = this.ContentType;
        ExpectedBytes = this.ExpectedBytes;
    }
}

/// <summary>
/// Pins a workspace session's resource selection to a revision. Both ids are required and the
/// revision must pass the Nonnegative check.
/// </summary>
public sealed record InferenceResourceSelectionVersion
{
    public InferenceResourceSelectionVersion(
        string WorkspaceId,
        string SessionId,
        long Revision)
    {
        this.WorkspaceId = ResourceContract.RequiredId(
            WorkspaceId,
            nameof(WorkspaceId));
        this.SessionId = ResourceContract.RequiredId(
            SessionId,
            nameof(SessionId));
        this.Revision = ResourceContract.Nonnegative(
            Revision,
            nameof(Revision));
    }

    [JsonRequired]
    public string WorkspaceId { get; init; }

    [JsonRequired]
    public string SessionId { get; init; }

    [JsonRequired]
    public long Revision { get; init; }

    public void Deconstruct(
        out string WorkspaceId,
        out string SessionId,
        out long Revision)
    {
        WorkspaceId = this.WorkspaceId;
        SessionId = this.SessionId;
        Revision = this.Revision;
    }
}
