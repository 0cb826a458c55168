/*
 * Holds a fixed table that describes, for each persisted row type, its key columns, its unique
 * column sets and the columns that must match a key on another row type. Each RowKeyRule gives the
 * row type, its key columns, any unique indexes (each a list of column names) and its
 * RowReferences. A reference pairs its dependent columns with the principal's columns by position.
 * For example, UsageReceiptRow's ["OwnerId", "OperationId"] must match UsageOperationRow's
 * ["OwnerId", "Id"]. Rules is built once, when the static property initializes, by Build through
 * the Rule and Ref helpers.
 */
namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Describes a Format row's key and references.</summary>
public sealed record RowKeyRule(
    Type Row,
    IReadOnlyList<string> Key,
    IReadOnlyList<IReadOnlyList<string>> UniqueIndexes,
    IReadOnlyList<RowReference> References);

/// <summary>Pairs corresponding columns of a composite principal key.</summary>
public sealed record RowReference(
    IReadOnlyList<string> Columns,
    Type Principal,
    IReadOnlyList<string> PrincipalColumns);

/// <summary>Declares the row keys and checker references of a Format generation.</summary>
public static class SessionRowKeys
{
    /// <summary>Every Format row's declared key and references.</summary>
    public static IReadOnlyList<RowKeyRule> Rules { get; } = Build();

    /// <summary>
    /// Builds one rule per row type; the table is not in dependency order, since SessionRow
    /// references ExecutionContextRow, which comes later. Some references point back at their own
    /// type, such as OriginatingSessionId, ParentDeltaId, ParentId and Anchor. Composite references
    /// also scope ownership. SessionRow's ["Id", "CurrentContextId"] against ["OwnerId", "Id"]
    /// means the current context must be owned by that same session. ContextReplacementRow's two
    /// checkpoint references both carry ExecutionContextId, so its original and accepted
    /// checkpoints must belong to its own context.
    /// </summary>
    private static RowKeyRule[] Build()
    {
        // This one array instance is stored in every rule and reference that keys on "Id", so it
        // must never be modified in place.
        var id = new[] { "Id" };
        // Each unique argument is a list of indexes. [["WorkerSequence"]] is one single-column
        // index. [["RunId", "InvocationId"], ["PayloadId"]] is two separate indexes, a composite
        // one and a single-column one. An empty [] there means no unique indexes. A trailing [] in
        // the references position binds as the whole params array, so it means no references.
        return
        [
            Rule<ProjectRow>(id),
            Rule<SessionRow>(
                id,
                [["WorkerSequence"]],
                Ref<ProjectRow>(["ProjectId"], id),
                Ref<SessionRow>(["OriginatingSessionId"], id),
                Ref<ExecutionContextRow>(["Id", "CurrentContextId"], ["OwnerId", "Id"]),
                Ref<HistoryNodeRow>(["HeadNodeId"], id)),
            Rule<SessionResumeRow>(id, [], Ref<SessionRow>(["Id"], id)),
            Rule<WorkerTurnRow>(
                ["ResponseId"],
                [["WorkerId", "Number"]],
                Ref<SessionRow>(["WorkerId"], id)),
            Rule<WorkerTurnPreviewLinkRow>(
                ["ResponseId", "Position"],
                [],
                Ref<WorkerTurnRow>(["ResponseId"], ["ResponseId"]),
                Ref<PreviewRecordRow>(["PreviewId"], id)),

            Rule<UsageOperationRow>(["OwnerId", "Id"], [], Ref<SessionRow>(["OwnerId"], id)),
            Rule<UsageReceiptRow>(
                ["OwnerId", "OperationId", "RequestId"],
                [],
                Ref<UsageOperationRow>(["OwnerId", "OperationId"], ["OwnerId", "Id"])),
            Rule<ExecutionContextRow>(
                id,
                [["OwnerId", "Sequence"]],
                Ref<SessionRow>(["OwnerId"], id)),
            Rule<ContextCheckpointRow>(
                id,
                [["ExecutionContextId", "StoreVersion"]],
                Ref<ExecutionContextRow>(["ExecutionContextId"], id),
                Ref<ContextDeltaRow>(["ContextDeltaId"], id),
                Ref<HistoryNodeRow>(["HeadNodeId"], id)),
            Rule<NativeContextCheckpointRow>(
                id,
                [["ExecutionContextId", "StoreVersion"]],
                Ref<ExecutionContextRow>(["ExecutionContextId"], id),
                Ref<ContextDeltaRow>(["ContextDeltaId"], id),
                Ref<HistoryNodeRow>(["HeadNodeId"], id)),
            Rule<ContextReplacementRow>(
                id,
                [["OriginalCheckpointId"]],
                Ref<ExecutionContextRow>(["ExecutionContextId"], id),
                Ref<ContextCheckpointRow>(
                    ["ExecutionContextId", "OriginalCheckpointId"],
                    ["ExecutionContextId", "Id"]),
                Ref<ContextCheckpointRow>(
                    ["ExecutionContextId", "AcceptedCheckpointId"],
                    ["ExecutionContextId", "Id"])),
            Rule<ModelResponseRow>(id, [["MessageId"]], Ref<ChatMessageRow>(["MessageId"], id)),
            Rule<ChatMessageRow>(id, [], []),
            Rule<ContextDeltaRow>(
                id, [], Ref<ContextDeltaRow>(["ParentDeltaId"], id)),
            Rule<ContextDeltaEntryRow>(
                ["DeltaId", "Index"], [], Ref<ContextDeltaRow>(["DeltaId"], id)),
            Rule<HistoryNodeRow>(
                id,
                [["BoundaryId"], ["MessageId"], ["ResponseId"], ["ToolResultId"]],
                Ref<HistoryNodeRow>(["ParentId"], id),
                Ref<HistoryNodeRow>(["Anchor"], id),
                Ref<ForkBoundaryRow>(["BoundaryId"], id),
                Ref<ChatMessageRow>(["MessageId"], id),
                Ref<ModelResponseRow>(["ResponseId"], id),
                Ref<ToolResultRow>(["ToolResultId"], id)),
            Rule<ForkBoundaryRow>(
                id,
                [],
                Ref<ContextDeltaRow>(["ContextDeltaId"], id),
                Ref<HistoryNodeRow>(["HeadNodeId"], id)),

            Rule<ToolResultRow>(
                id,
                [["RunId", "InvocationId"], ["PayloadId"]],
                Ref<ToolResultPayloadRow>(["PayloadId"], id)),
            Rule<ToolResultPayloadRow>(id, [], []),
            Rule<ToolProjectionRow>(
                id,
                [["ToolResultId", "Destination", "RetryFingerprint"], ["ToolResultId", "Sequence"]],
                Ref<ToolResultRow>(["ToolResultId"], id),
                Ref<ExecutionContextRow>(["OwnerId", "ExecutionContextId"], ["OwnerId", "Id"])),
            Rule<ContextMediaRow>(["SourceId", "Index"], [], []),
            Rule<ContextPromptOriginalRow>(["UnitId"], [], []),

            Rule<PreviewRecordRow>(id, [], []),
            Rule<PendingPreviewLinkRow>(
                ["InputId", "Position"],
                [],
                Ref<InputDeliveryRow>(["InputId"], id),
                Ref<PreviewRecordRow>(["PreviewId"], id)),
            Rule<HistoryPreviewLinkRow>(
                ["NodeId", "Position"],
                [],
                Ref<HistoryNodeRow>(["NodeId"], id),
                Ref<PreviewRecordRow>(["PreviewId"], id)),

            Rule<InputDeliveryRow>(
                id, [["OwnerId", "Sequence"]], Ref<SessionRow>(["OwnerId"], id)),
            Rule<InputAttachmentRow>(
                ["InputId", "Index"],
                [],
                Ref<InputDeliveryRow>(["InputId"], id)),
            Rule<PromptQueueRow>(
                ["PromptId"],
                [["OwnerId", "Sequence"]],
                Ref<InputDeliveryRow>(["OwnerId", "PromptId"], ["OwnerId", "Id"])),

            Rule<ConversationMessageRow>(id, [["SenderId", "RunId", "InvocationId"]], []),
            Rule<HumanQuestionRow>(id, [["SessionId", "RunId", "InvocationId"]], [])
        ];
    }

    /// <summary>
    /// Builds a rule for row type T. A null unique becomes an empty list, and omitted references
    /// become an empty params array. So Rule&lt;ProjectRow&gt;(id) yields key ["Id"], no unique
    /// indexes and no references. The arrays are stored as given, not copied.
    /// </summary>
    private static RowKeyRule Rule<T>(
        string[] key,
        string[][]? unique = null,
        params RowReference[] references) =>
        new(
            typeof(T),
            key,
            unique ?? [],
            references);

    /// <summary>
    /// Builds a reference in which T is the principal row type and columns belong to the dependent
    /// row. Matching is positional, so both arrays must list their columns in the same order and
    /// count. For example, ["OwnerId", "PromptId"] against ["OwnerId", "Id"] pairs PromptId with
    /// the principal's Id.
    /// </summary>
    private static RowReference Ref<T>(string[] columns, string[] principalColumns) =>
        new(columns, typeof(T), principalColumns);
}
