using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>Durable agent Context with its entries and selected resources.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentContext
{
    /// <summary>
    /// Defaults to 3, but JsonRequired means a deserialized payload must always supply the value
    /// itself.
    /// </summary>
    readonly int _formatVersion = 3;
    readonly long _revision;
    readonly IReadOnlyList<LlmAgentContextEntry> _entries = Array.Empty<LlmAgentContextEntry>();
    IReadOnlyList<InferenceResourceReference> _selectedResources = Array.Empty<InferenceResourceReference>();
    InferenceResourceSelectionVersion _resourceSelectionVersion;
    /// <summary>Gets the format version.</summary>
    [JsonRequired] public int FormatVersion { get => _formatVersion; init => _formatVersion = value; }
    /// <summary>Gets the persisted context revision.</summary>
    public long Revision { get => _revision; init => _revision = value; }
    /// <summary>Gets the entries.</summary>
    public IReadOnlyList<LlmAgentContextEntry> Entries { get => _entries; init => _entries = value; }
    /// <summary>Gets the selected resource references.</summary>
    [JsonRequired]
    public IReadOnlyList<InferenceResourceReference> SelectedResources
    {
        get => _selectedResources;
        // CopySelection throws on a null list, so a null value cannot replace the empty default.
        init => _selectedResources = CopySelection(value);
    }
    /// <summary>Gets the version of the resource selection.</summary>
    public InferenceResourceSelectionVersion ResourceSelectionVersion
    {
        get => _resourceSelectionVersion;
        init
        {
            // Null is allowed and means no selection version is recorded.
            if (value is null)
            {
                _resourceSelectionVersion = null;
                return;
            }
            ArgumentException.ThrowIfNullOrEmpty(value.WorkspaceId);
            ArgumentException.ThrowIfNullOrEmpty(value.SessionId);
            // Revision zero is accepted; only negative values throw.
            ArgumentOutOfRangeException.ThrowIfNegative(value.Revision);
            // Stores a rebuilt instance carrying only the three checked fields instead of the
            // caller's object.
            _resourceSelectionVersion = new InferenceResourceSelectionVersion(value.WorkspaceId, value.SessionId, value.Revision);
        }
    }

    /// <summary>
    /// The init accessors cannot check the selection against the version, because either may be set
    /// first; this cross-check runs afterwards. A null version skips it, and so does an empty
    /// selection.
    /// </summary>
    internal void ValidateResourceSelection()
    {
        var version = ResourceSelectionVersion;
        if (version is not null && SelectedResources.Any(reference =>
            !string.Equals(reference.WorkspaceId, version.WorkspaceId, StringComparison.Ordinal)))
            throw new ArgumentException("Context resource selection belongs to a different workspace.");
    }

    /// <summary>
    /// Validates and copies a selection so the stored list cannot change through the caller's list.
    /// Every reference must be non-null with a non-empty WorkspaceId and Id, all must share the
    /// first reference's workspace (ordinal comparison), and none may repeat. An empty input yields
    /// an empty read-only list.
    /// </summary>
    static ReadOnlyCollection<InferenceResourceReference> CopySelection(IReadOnlyList<InferenceResourceReference> references)
    {
        ArgumentNullException.ThrowIfNull(references);
        var identities = new HashSet<InferenceResourceReference>();
        var copy = new InferenceResourceReference[references.Count];
        string workspaceId = null;
        for (int index = 0; index < references.Count; index++)
        {
            var reference = references[index];
            ArgumentNullException.ThrowIfNull(reference);
            ArgumentException.ThrowIfNullOrEmpty(reference.WorkspaceId);
            ArgumentException.ThrowIfNullOrEmpty(reference.Id);
            workspaceId ??= reference.WorkspaceId;
            // Duplicates are detected through the record's value equality, so two references with
            // the same WorkspaceId and Id count as the same identity even when they are separate
            // instances.
            if (!string.Equals(workspaceId, reference.WorkspaceId, StringComparison.Ordinal) || !identities.Add(reference))
                throw new ArgumentException("Context selection must contain unique references from one workspace.", nameof(references));
            // Each element is rebuilt from its two fields, so the stored copy holds new instances
            // rather than the caller's objects.
            copy[index] = new InferenceResourceReference(reference.WorkspaceId, reference.Id);
        }
        return Array.AsReadOnly(copy);
    }
}

/// <summary>Controls the attachment bytes captured while mapping caller-owned Agent input to a Context.</summary>
public sealed record LlmAgentContextCaptureOptions
{
    /// <summary>Gets whether attachment bytes are copied.</summary>
    public bool IncludeAttachmentData { get; init; }
}

/// <summary>Identifies an attachment omitted from durable Context content.</summary>
public sealed record LlmOmittedAttachment(LlmBinaryKind Kind, string FileName, int Index, string? ToolCallId = null);

/// <summary>Reports the target provider model's measured Context accounting.</summary>
public sealed record LlmAgentContextStatus
{
    public required string ModelId { get; init; }
    public long ContextRevision { get; init; }
    public long? MaxContextTokens { get; init; }
    public long? UsedContextTokens { get; init; }
    public long? ReservedOutputTokens { get; init; }
    public long? AvailableInputTokens { get; init; }
    public bool? NeedsCompaction { get; init; }
    public LlmContextMeasurementSource Source { get; init; } = LlmContextMeasurementSource.Unknown;
}

/// <summary>Controls durable Context budgeting and compaction.</summary>
public sealed record LlmAgentContextPolicy
{
    /// <summary>Gets the tokens reserved for provider output.</summary>
    public long? ReservedOutputTokens { get; init; }
    /// <summary>Gets the maximum context tokens.</summary>
    public long? MaxContextTokens { get; init; }
    /// <summary>Gets the compaction target ratio.</summary>
    public double CompactionTargetRatio { get; init; } = .35;
    /// <summary>Gets a value indicating whether supplied context is preserved.</summary>
    public bool PreserveSuppliedContext { get; init; }
}

/// <summary>Controls agent execution.</summary>
public sealed record LlmAgentExecutionOptions
{
    /// <summary>Gets the maximum model iterations.</summary>
    public int MaxModelIterations { get; init; } = 32;
    /// <summary>Gets the tool execution mode.</summary>
    public LlmAgentToolExecutionMode ToolExecutionMode { get; init; }
    /// <summary>Gets the maximum concurrent tools.</summary>
    public int MaxConcurrentTools { get; init; } = 4;
    /// <summary>Gets the context policy.</summary>
    public LlmAgentContextPolicy ContextPolicy { get; init; } = new();
}
