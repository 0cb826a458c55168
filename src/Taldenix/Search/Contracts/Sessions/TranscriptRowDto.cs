/*
 * Abstract base for transcript row records that System.Text.Json reads and writes polymorphically.
 * A JSON property named "table" holds a discriminator string that picks the concrete record. For
 * example, {"table":"sessions", ...} deserializes to SessionRowDto and "chat_messages" to
 * ChatMessageRowDto. The record declares no members, so the rows share no data and each row's
 * fields live only on its derived record. The discriminator is written on serialization only when
 * a row is handled through this base type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Search.Contracts.Sessions;

// Each derived record needs its own attribute line with a distinct string. A row type without one
// cannot be serialized through this base by default, and JSON whose "table" value is not listed
// fails to deserialize. The strings are table names and do not follow the class names;
// AttachmentGrantRowDto maps to "session_attachment_grants". With default options, "table" must
// come first in the JSON object for the derived type to be chosen.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "table")]
[JsonDerivedType(typeof(ProjectRowDto), "projects")]
[JsonDerivedType(typeof(SessionRowDto), "sessions")]
[JsonDerivedType(typeof(SessionResumeRowDto), "session_resume")]
[JsonDerivedType(typeof(WorkerTurnRowDto), "background_worker_turns")]
[JsonDerivedType(typeof(WorkerTurnPreviewLinkRowDto), "worker_turn_preview_links")]
[JsonDerivedType(typeof(UsageOperationRowDto), "usage_operations")]
[JsonDerivedType(typeof(UsageReceiptRowDto), "usage_receipts")]
[JsonDerivedType(typeof(ExecutionContextRowDto), "execution_contexts")]
[JsonDerivedType(typeof(ContextCheckpointRowDto), "context_checkpoints")]
[JsonDerivedType(typeof(NativeContextCheckpointRowDto), "native_context_checkpoints")]
[JsonDerivedType(typeof(ContextReplacementRowDto), "context_replacements")]
[JsonDerivedType(typeof(ModelResponseRowDto), "model_responses")]
[JsonDerivedType(typeof(ChatMessageRowDto), "chat_messages")]
[JsonDerivedType(typeof(ContextDeltaRowDto), "context_deltas")]
[JsonDerivedType(typeof(ContextDeltaEntryRowDto), "context_delta_entries")]
[JsonDerivedType(typeof(HistoryNodeRowDto), "history_nodes")]
[JsonDerivedType(typeof(ForkBoundaryRowDto), "fork_boundaries")]
[JsonDerivedType(typeof(ToolResultRowDto), "tool_results")]
[JsonDerivedType(typeof(ToolResultPayloadRowDto), "tool_result_payloads")]
[JsonDerivedType(typeof(ToolProjectionRowDto), "tool_projections")]
[JsonDerivedType(typeof(ContextMediaRowDto), "context_media")]
[JsonDerivedType(typeof(ContextPromptOriginalRowDto), "context_prompt_originals")]
[JsonDerivedType(typeof(PreviewRecordRowDto), "preview_records")]
[JsonDerivedType(typeof(PendingPreviewLinkRowDto), "pending_preview_links")]
[JsonDerivedType(typeof(HistoryPreviewLinkRowDto), "history_preview_links")]
[JsonDerivedType(typeof(InputDeliveryRowDto), "input_deliveries")]
[JsonDerivedType(typeof(InputAttachmentRowDto), "input_attachments")]
[JsonDerivedType(typeof(PromptQueueRowDto), "prompt_queue")]
[JsonDerivedType(typeof(ConversationMessageRowDto), "conversation_messages")]
[JsonDerivedType(typeof(HumanQuestionRowDto), "human_questions")]
[JsonDerivedType(typeof(UsageSummaryRowDto), "usage_summaries")]
[JsonDerivedType(typeof(AttachmentGrantRowDto), "session_attachment_grants")]
public abstract record TranscriptRowDto;
