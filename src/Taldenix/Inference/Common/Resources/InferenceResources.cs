/*
 * Defines the records that carry a session's resource selection, commit receipts and operation
 * failures, plus JSON converters for them. Constructors and init accessors send values through
 * ResourceContract, which validates them, copies lists into read-only arrays, and rebuilds
 * generated-resource receipts after checking them against their committed selection. The enum
 * converters read and write only defined values, and only as integers. The runtime converters
 * accept and produce only JSON null for live access and handle types, so those cannot be carried
 * as data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Inference.Common.Resources;

/// <summary>The immutable selected-resource snapshot exposed to service logic.</summary>
public sealed record InferenceResourceSelection
{
    /// <summary>
    /// Backing store for SelectedResources; it only ever holds the read-only copy returned by
    /// CopySelection, never the caller's list.
    /// </summary>
    private IReadOnlyList<InferenceResourceReference> _selectedResources;

    public InferenceResourceSelection(
        string WorkspaceId,
        string SessionId,
        long Revision,
        IReadOnlyList<InferenceResourceReference> SelectedResources)
    {
        // RequiredId rejects null and empty strings, but a whitespace-only id passes.
        this.WorkspaceId = ResourceContract.RequiredId(WorkspaceId, nameof(WorkspaceId));
        this.SessionId = ResourceContract.RequiredId(SessionId, nameof(SessionId));
        // Revision must be at least 0: -1 throws ArgumentOutOfRangeException and 0 is accepted.
        this.Revision = ResourceContract.Nonnegative(Revision, nameof(Revision));
        // WorkspaceId has already been checked above, so the selection is validated against a
        // non-empty workspace id.
        _selectedResources = ResourceContract.CopySelection(WorkspaceId, SelectedResources);
    }

    [JsonRequired] public string WorkspaceId { get; init; }
    [JsonRequired] public string SessionId { get; init; }
    [JsonRequired] public long Revision { get; init; }
    [JsonRequired]
    public IReadOnlyList<InferenceResourceReference> SelectedResources
    {
        get => _selectedResources;
        // Validates against WorkspaceId as it stands when this accessor runs, so a with-expression
        // that changes both properties must assign WorkspaceId first.
        init => _selectedResources = ResourceContract.CopySelection(WorkspaceId, value);
    }

    public void Deconstruct(
        out string WorkspaceId,
        out string SessionId,
        out long Revision,
        out IReadOnlyList<InferenceResourceReference> SelectedResources)
    {
        WorkspaceId = this.WorkspaceId;
        SessionId = this.SessionId;
        Revision = this.Revision;
        SelectedResources = this.SelectedResources;
    }
}

/// <summary>Options for an operation that must commit and atomically select a generated resource.</summary>
public sealed record InferenceResourceCommitOptions
{
    /// <summary>
    /// Defaults to false when no initializer sets it.
    /// </summary>
    public bool SelectForSession { get; init; }
}

/// <summary>A generated resource and the committed selection in which it is exposed to the model.</summary>
public sealed record InferenceResourceCommitResult
{
    public InferenceResourceCommitResult(
        InferenceResourceDescriptor Resource,
        InferenceResourceSelection? Selection)
    {
        // Resource is mandatory here while Selection may be null, although CopyGeneratedResources
        // rejects receipts without a selection.
        ArgumentNullException.ThrowIfNull(Resource);
        this.Resource = Resource;
        this.Selection = Selection;
    }

    [JsonRequired]
    public InferenceResourceDescriptor Resource { get; init; }

    /// <summary>The committed transaction state; this is intentionally nullable only for impossible states.</summary>
    public InferenceResourceSelection? Selection { get; init; }

    public void Deconstruct(out InferenceResourceDescriptor Resource, out InferenceResourceSelection? Selection)
    {
        Resource = this.Resource;
        Selection = this.Selection;
    }
}

/// <summary>Transport data for a resource method failure: the contract code remains the catchable exception.</summary>
public sealed record InferenceResourceOperationFailure
{
    public InferenceResourceOperationFailure(
        InferenceResourceOperationPhase Phase,
        InferenceResourceReference? Reference = null,
        InferenceResourceCommitOutcome CommitOutcome = InferenceResourceCommitOutcome.NotAttempted,
        long? BytesTransferred = null)
    {
        this.Phase = Phase;
        this.Reference = Reference;
        this.CommitOutcome = CommitOutcome;
        // A null byte count stays null, and a negative one throws.
        this.BytesTransferred = ResourceContract.Nonnegative(BytesTransferred, nameof(BytesTransferred));
        // The constructor takes no generated resources, so this starts as an empty read-only list;
        // callers add entries through the init accessor, which validates them.
        this.GeneratedResources = Array.Empty<InferenceResourceCommitResult>();
    }

    [JsonRequired] public InferenceResourceOperationPhase Phase { get; init; }
    public InferenceResourceReference? Reference { get; init; }
    [JsonRequired] public InferenceResourceCommitOutcome CommitOutcome { get; init; }
    public long? BytesTransferred { get; init; }
    /// <summary>
    /// Not set by the constructor, so it holds the enum's zero value unless an initializer assigns
    /// it.
    /// </summary>
    public InferenceResourceCommitOutcome SelectionOutcome { get; init; }
    public InferenceResourceSelectionVersion? SelectionVersion { get; init; }
    public IReadOnlyList<InferenceResourceCommitResult> GeneratedResources
    {
        get => field;
        // Each receipt is checked and rebuilt by CopyGeneratedResources rather than stored as the
        // caller passed it.
        init => field = ResourceContract.CopyGeneratedResources(value);
    }

    /// <summary>
    /// Returns only the four constructor values; SelectionOutcome, SelectionVersion and
    /// GeneratedResources are not deconstructed.
    /// </summary>
    public void Deconstruct(
        out InferenceResourceOperationPhase Phase,
        out InferenceResourceReference? Reference,
        out InferenceResourceCommitOutcome CommitOutcome,
        out long? BytesTransferred)
    {
        Phase = this.Phase;
        Reference = this.Reference;
        CommitOutcome = this.CommitOutcome;
        BytesTransferred = this.BytesTransferred;
    }
}

/// <summary>
/// Each helper returns its validated input, so a check and its assignment fit in one expression.
/// </summary>
internal static class ResourceContract
{
    public static string RequiredId(string value, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(value, name);
        return value;
    }

    public static string? OptionalId(string? value, string name)
        => value is null ? null : RequiredId(value, name);

    public static long Nonnegative(long value, string name)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value, name);
        return value;
    }

    /// <summary>
    /// A null value passes through unchanged, and a present value gets the same non-negative check
    /// as the long overload.
    /// </summary>
    public static long? Nonnegative(long? value, string name)
        => value is null ? null : Nonnegative(value.Value, name);

    public static IReadOnlyList<InferenceResourceReference> CopySelection(
        string workspaceId,
        IReadOnlyList<InferenceResourceReference> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);

        // A selection may name a resource only once and must not cross workspace boundaries.
        var references = new HashSet<InferenceResourceReference>();
        // Copies into a new array in the caller's order, so changing the source list later does
        // not change the selection; an empty list yields an empty read-only list.
        var copy = new InferenceResourceReference[resources.Count];
        for (var index = 0; index < resources.Count; index++)
        {
            var reference = resources[index];
            ArgumentNullException.ThrowIfNull(reference);
            // Workspace ids are compared ordinally, so "w1" and "W1" count as different
            // workspaces. Duplicates are found when HashSet.Add returns false: for [r, r], the
            // second r fails and the whole call throws.
            if (!string.Equals(reference.WorkspaceId, workspaceId, StringComparison.Ordinal)
                || !references.Add(reference))
            {
                throw new ArgumentException(
                    "Selection references must be unique and belong to the same workspace.",
                    nameof(resources));
            }
            copy[index] = reference;
        }
        return Array.AsReadOnly(copy);
    }

    public static IReadOnlyList<InferenceResourceCommitResult> CopyGeneratedResources(
        IReadOnlyList<InferenceResourceCommitResult> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        var copy = new InferenceResourceCommitResult[resources.Count];
        for (var index = 0; index < resources.Count; index++)
        {
            var receipt = resources[index];
            ArgumentNullException.ThrowIfNull(receipt);
            var resource = receipt.Resource;
            ArgumentNullException.ThrowIfNull(resource);
            ArgumentNullException.ThrowIfNull(resource.Reference);
            // A missing selection raises ArgumentException rather than ArgumentNullException,
            // because it marks the receipt as invalid, not as an absent argument.
            var selection = receipt.Selection
                ?? throw new ArgumentException(
                    "Generated resources require an actual commit-and-selection receipt.",
                    nameof(resources));
            var reference = new InferenceResourceReference(resource.Reference.WorkspaceId, resource.Reference.Id);
            // Running the selection through its constructor again checks its ids, its revision and
            // the uniqueness and workspace rules of its references.
            var committedSelection = new InferenceResourceSelection(
                selection.WorkspaceId,
                selection.SessionId,
                selection.Revision,
                selection.SelectedResources);
            // Because && binds tighter than ||, the session check runs only when the resource has
            // a SessionId: with a null SessionId, only the workspace match and membership in the
            // selection are checked.
            if (reference.WorkspaceId != committedSelection.WorkspaceId
                || resource.SessionId is not null && resource.SessionId != committedSelection.SessionId
                || !committedSelection.SelectedResources.Contains(reference))
            {
                throw new ArgumentException(
                    "The generated resource does not belong to its committed selection.",
                    nameof(resources));
            }
            // Stores new descriptor and selection instances built from the checked values rather
            // than the caller's objects.
            copy[index] = new InferenceResourceCommitResult(
                new InferenceResourceDescriptor(reference, resource.SessionId, resource.FileName, resource.ContentType, resource.Bytes),
                committedSelection);
        }
        return Array.AsReadOnly(copy);
    }
}

/// <summary>
/// Maps enums to bare JSON integers and refuses any value that is not a defined member, in both
/// directions.
/// </summary>
internal abstract class ResourceDataEnumJsonConverter<T> : JsonConverter<T>
    where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only numeric tokens that fit in Int32 are accepted, so a string name such as "Committed"
        // or a number like 1.5 throws JsonException.
        if (reader.TokenType != JsonTokenType.Number || !reader.TryGetInt32(out var value))
            throw new JsonException("Resource enum data must be a defined integer.");
        var parsed = (T)Enum.ToObject(typeof(T), value);
        // An integer with no matching member, such as 99, still converts through Enum.ToObject, so
        // it is rejected here.
        if (!Enum.IsDefined(parsed))
            throw new JsonException("The resource enum value is undefined.");
        return parsed;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (!Enum.IsDefined(value))
            throw new JsonException("The resource enum value is undefined.");
        writer.WriteNumberValue(Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>
/// Each class closes the generic converter over one resource enum.
/// </summary>
internal sealed class MediaSourceKindJsonConverter : ResourceDataEnumJsonConverter<InferenceMediaSourceKind>;
internal sealed class ResourceOperationPhaseJsonConverter : ResourceDataEnumJsonConverter<InferenceResourceOperationPhase>;
internal sealed class ResourceCommitOutcomeJsonConverter : ResourceDataEnumJsonConverter<InferenceResourceCommitOutcome>;

internal abstract class RuntimeResourceJsonConverter<T> : JsonConverter<T>
    where T : class
{
    /// <summary>
    /// Makes the serializer pass null values to Read and Write as well, so this converter writes
    /// JSON null itself.
    /// </summary>
    public override bool HandleNull => true;

    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Null is valid in transport metadata.
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        // Any token other than null, whether an object, string or number, throws
        // NotSupportedException, so deserialization never creates a live handle.
        throw new NotSupportedException("Live resource access and handles are not portable JSON data.");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        throw new NotSupportedException("Live resource access and handles are not portable JSON data.");
    }
}

/// <summary>
/// Applies the null-only JSON rule to the access interface and to the read and write handle
/// interfaces.
/// </summary>
internal sealed class ResourceAccessJsonConverter : RuntimeResourceJsonConverter<IInferenceResourceAccess>;
internal sealed class ResourceReadHandleJsonConverter : RuntimeResourceJsonConverter<IInferenceResourceReadHandle>;
internal sealed class ResourceWriteHandleJsonConverter : RuntimeResourceJsonConverter<IInferenceResourceWriteHandle>;
