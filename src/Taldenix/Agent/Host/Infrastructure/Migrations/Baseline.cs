/*
 * Defines the initial relational schema for the store behind AgentDbContext as an Entity Framework
 * Core migration: Up creates fifteen tables with their keys, indexes and foreign keys, and Down
 * removes them again. The column types TEXT, INTEGER and BLOB follow SQLite storage classes, so
 * Guids are stored as text and booleans as integers. Up creates each table after the tables its
 * inline foreign keys point to; references that point forward or form a cycle are added with
 * AddForeignKey at the end, once both tables exist. Many tables expose composite alternate keys
 * such as (ProjectId, Id) or (OwnerKind, OwnerId, Id), so child rows reference them through
 * composite foreign keys that force related rows to share a project, session, execution context or
 * owner. Every foreign key uses Restrict, so rows must be deleted dependents first, and Down drops
 * tables in that same dependents-first order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260926175945_Baseline")]
    public partial class Baseline : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // projects is the root table: it references nothing and is created first so that
            // sessions can point at it. Position and Revision are 64-bit integers, and Archived is
            // stored as an INTEGER.
            migrationBuilder.CreateTable(
                name: "projects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AgentName = table.Column<string>(type: "TEXT", nullable: true),
                    Archived = table.Column<bool>(type: "INTEGER", nullable: false),
                    Color = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultModel = table.Column<string>(type: "TEXT", nullable: true),
                    Directories = table.Column<string>(type: "TEXT", nullable: false),
                    FilePermission = table.Column<int>(type: "INTEGER", nullable: false),
                    Icon = table.Column<string>(type: "TEXT", nullable: true),
                    Instructions = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Position = table.Column<long>(type: "INTEGER", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    WorkingDirectory = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only unique column here; the WorkingDirectory index created
                    // further down is not unique.
                    table.PrimaryKey("PK_projects", x => x.Id);
                });

            // Each session belongs to exactly one project through the non-null ProjectId. Created
            // and Updated are INTEGER columns, and sessions are later indexed by (ProjectId,
            // Archived, Updated).
            migrationBuilder.CreateTable(
                name: "sessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AllowRuntimeBackgroundWork = table.Column<bool>(type: "INTEGER", nullable: false),
                    Archived = table.Column<bool>(type: "INTEGER", nullable: false),
                    Created = table.Column<long>(type: "INTEGER", nullable: false),
                    Grants = table.Column<string>(type: "TEXT", nullable: false),
                    Mode = table.Column<int>(type: "INTEGER", nullable: false),
                    Model = table.Column<string>(type: "TEXT", nullable: true),
                    NextPromptSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Position = table.Column<long>(type: "INTEGER", nullable: false),
                    PrimaryDirectory = table.Column<string>(type: "TEXT", nullable: true),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    QueuePaused = table.Column<bool>(type: "INTEGER", nullable: false),
                    QueueRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Updated = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sessions", x => x.Id);
                    // Id alone is already unique, so this pair is unique too; it exists as a key
                    // that other tables can reference. background_workers points its (ProjectId,
                    // OriginatingSessionId) at this pair, so a worker's ProjectId must equal the
                    // ProjectId of its originating session. Example: a session S in project P1
                    // accepts a worker row with (P1, S) and rejects one with (P2, S).
                    table.UniqueConstraint("AK_sessions_ProjectId_Id", x => new { x.ProjectId, x.Id });
                    // With Restrict, a project cannot be deleted while any session still
                    // references it; its sessions must be removed first.
                    table.ForeignKey(
                        name: "FK_sessions_projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Records inputs per session. Sequence orders them within a session and is kept unique
            // per session by IX_input_deliveries_SessionId_Sequence. Attempts, OmittedAttachments,
            // Origin and Text are non-null, so every row must supply a value for each.
            migrationBuilder.CreateTable(
                name: "input_deliveries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActivitySequence = table.Column<long>(type: "INTEGER", nullable: true),
                    Attempts = table.Column<string>(type: "TEXT", nullable: false),
                    Diagnostic = table.Column<string>(type: "TEXT", nullable: true),
                    Discarded = table.Column<bool>(type: "INTEGER", nullable: false),
                    OmittedAttachments = table.Column<string>(type: "TEXT", nullable: false),
                    Origin = table.Column<string>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_input_deliveries", x => x.Id);
                    // The (SessionId, Id) key lets prompt_queue reference a delivery together with
                    // its session.
                    table.UniqueConstraint("AK_input_deliveries_SessionId_Id", x => new { x.SessionId, x.Id });
                    table.ForeignKey(
                        name: "FK_input_deliveries_sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Holds the binary payload of a delivery's attachments in Data, one row per
            // attachment.
            migrationBuilder.CreateTable(
                name: "input_attachments",
                columns: table => new
                {
                    InputId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Index = table.Column<int>(type: "INTEGER", nullable: false),
                    Data = table.Column<byte[]>(type: "BLOB", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key orders attachments within a delivery: two attachments of
                    // the same delivery need different Index values, while different deliveries
                    // may reuse an Index. Because InputId leads this key, it also serves lookups
                    // for the foreign key below, and no separate index is created for it.
                    table.PrimaryKey("PK_input_attachments", x => new { x.InputId, x.Index });
                    table.ForeignKey(
                        name: "FK_input_attachments_input_deliveries_InputId",
                        column: x => x.InputId,
                        principalTable: "input_deliveries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // prompt_queue has no Id of its own: PromptId is both its primary key and the Id of an
            // input_deliveries row, so a delivery can be queued at most once.
            migrationBuilder.CreateTable(
                name: "prompt_queue",
                columns: table => new
                {
                    PromptId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClaimId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_prompt_queue", x => x.PromptId);
                    // The composite reference forces the queued row's SessionId to match the
                    // delivery's session. Example: a delivery D stored under session S1 can be
                    // queued as (S1, D); a row with (S2, D) fails because input_deliveries holds
                    // no (S2, D) pair.
                    table.ForeignKey(
                        name: "FK_prompt_queue_input_deliveries_SessionId_PromptId",
                        columns: x => new { x.SessionId, x.PromptId },
                        principalTable: "input_deliveries",
                        principalColumns: new[] { "SessionId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // background_workers is created before conversation_owners, so its link to that table
            // cannot be declared here and is added by
            // FK_background_workers_conversation_owners_OwnerKind_Id after all tables exist.
            // Started and Ended are nullable INTEGER columns, while Created is required.
            migrationBuilder.CreateTable(
                name: "background_workers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompletionDigest = table.Column<string>(type: "TEXT", nullable: true),
                    Configuration = table.Column<string>(type: "TEXT", nullable: false),
                    Created = table.Column<long>(type: "INTEGER", nullable: false),
                    Ended = table.Column<long>(type: "INTEGER", nullable: true),
                    HeldForResume = table.Column<bool>(type: "INTEGER", nullable: false),
                    OriginatingSessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: true),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    OwnerPluginId = table.Column<string>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ResponseMessageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Started = table.Column<long>(type: "INTEGER", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_background_workers", x => x.Id);
                    // Every worker row must have OwnerKind 1. Together with the later foreign key
                    // on (OwnerKind, Id), this means the pair (1, worker Id) must already exist in
                    // conversation_owners when the worker row is written.
                    table.CheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1");
                    // ProjectId is not referenced on its own; it is checked only through this
                    // pair. Both columns are non-null, so the check always applies and a worker's
                    // project always matches that of its originating session.
                    table.ForeignKey(
                        name: "FK_background_workers_sessions_ProjectId_OriginatingSessionId",
                        columns: x => new { x.ProjectId, x.OriginatingSessionId },
                        principalTable: "sessions",
                        principalColumns: new[] { "ProjectId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // context_checkpoints comes before execution_contexts in Up, so its reference to
            // execution_contexts is added later by AddForeignKey. It must still be created before
            // context_replacements and conversation_turns, whose foreign keys point at it inline.
            migrationBuilder.CreateTable(
                name: "context_checkpoints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Context = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayTurnsToKeep = table.Column<int>(type: "INTEGER", nullable: false),
                    ExecutionContextId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastResponseSequence = table.Column<long>(type: "INTEGER", nullable: true),
                    LastToolSequence = table.Column<long>(type: "INTEGER", nullable: true),
                    StoreVersion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_context_checkpoints", x => x.Id);
                    // (ExecutionContextId, Id) is the target for context_replacements, so a
                    // replacement can only reference checkpoints of its own execution context.
                    table.UniqueConstraint("AK_context_checkpoints_ExecutionContextId_Id", x => new { x.ExecutionContextId, x.Id });
                });

            // Pairs a required original checkpoint with an optional accepted one, both within one
            // execution context. Its direct link to execution_contexts is also added at the end of
            // Up.
            migrationBuilder.CreateTable(
                name: "context_replacements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AcceptedCheckpointId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Configuration = table.Column<string>(type: "TEXT", nullable: false),
                    ExecutionContextId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OriginalCheckpointId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Proposal = table.Column<string>(type: "TEXT", nullable: false),
                    SelectionRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_context_replacements", x => x.Id);
                    // AcceptedCheckpointId is nullable. SQLite does not check a composite foreign
                    // key while any of its columns is NULL, so a replacement can be stored before
                    // a checkpoint is accepted. Once a value is written, (ExecutionContextId,
                    // AcceptedCheckpointId) must match a checkpoint of the same context.
                    table.ForeignKey(
                        name: "FK_context_replacements_context_checkpoints_ExecutionContextId_AcceptedCheckpointId",
                        columns: x => new { x.ExecutionContextId, x.AcceptedCheckpointId },
                        principalTable: "context_checkpoints",
                        principalColumns: new[] { "ExecutionContextId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    // OriginalCheckpointId is required, so this pair is always checked. The unique
                    // index IX_context_replacements_OriginalCheckpointId further down allows at
                    // most one replacement per original checkpoint.
                    table.ForeignKey(
                        name: "FK_context_replacements_context_checkpoints_ExecutionContextId_OriginalCheckpointId",
                        columns: x => new { x.ExecutionContextId, x.OriginalCheckpointId },
                        principalTable: "context_checkpoints",
                        principalColumns: new[] { "ExecutionContextId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // conversation_owners is keyed by (Kind, Id), so the same Guid can appear once for
            // each Kind. Owners and execution contexts reference each other: execution_contexts
            // points here inline, and the reverse link through CurrentContextId is added at the
            // end of Up.
            migrationBuilder.CreateTable(
                name: "conversation_owners",
                columns: table => new
                {
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContextSelectionRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    CurrentContextId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Because CurrentContextId is nullable, the cycle can be filled in order:
                    // insert the owner with CurrentContextId NULL, insert its execution context,
                    // then set CurrentContextId. Once a value is set, (Kind, Id, CurrentContextId)
                    // must name a context held by this same owner.
                    table.PrimaryKey("PK_conversation_owners", x => new { x.Kind, x.Id });
                });

            // Each execution context belongs to one conversation owner, identified by OwnerKind
            // and OwnerId. Sequence numbers an owner's contexts and is unique per owner through
            // IX_execution_contexts_OwnerKind_OwnerId_Sequence.
            migrationBuilder.CreateTable(
                name: "execution_contexts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Configuration = table.Column<string>(type: "TEXT", nullable: false),
                    NativeHandle = table.Column<string>(type: "TEXT", nullable: true),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    StoreVersion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_execution_contexts", x => x.Id);
                    // model_responses, tool_projections and conversation_owners all reference this
                    // three-column key, so each of them can only name a context of the owner given
                    // in its own OwnerKind and OwnerId columns.
                    table.UniqueConstraint("AK_execution_contexts_OwnerKind_OwnerId_Id", x => new { x.OwnerKind, x.OwnerId, x.Id });
                    // An execution context cannot be inserted before its owner row exists, and an
                    // owner cannot be deleted while it still has contexts.
                    table.ForeignKey(
                        name: "FK_execution_contexts_conversation_owners_OwnerKind_OwnerId",
                        columns: x => new { x.OwnerKind, x.OwnerId },
                        principalTable: "conversation_owners",
                        principalColumns: new[] { "Kind", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Tool results are stored per owner with a per-owner Sequence. The unique index on
            // (OwnerKind, OwnerId, RunId, InvocationId) lets a RunId and InvocationId pair appear
            // only once per owner.
            migrationBuilder.CreateTable(
                name: "tool_results",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActivitySequence = table.Column<long>(type: "INTEGER", nullable: true),
                    Disposition = table.Column<int>(type: "INTEGER", nullable: false),
                    InvocationId = table.Column<string>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    RetryFingerprint = table.Column<string>(type: "TEXT", nullable: false),
                    RunId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    UserRequest = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tool_results", x => x.Id);
                    // tool_projections and conversation_turns reference the (OwnerKind, OwnerId,
                    // Id) key, so both can point only at tool results of their own owner.
                    table.UniqueConstraint("AK_tool_results_OwnerKind_OwnerId_Id", x => new { x.OwnerKind, x.OwnerId, x.Id });
                    table.ForeignKey(
                        name: "FK_tool_results_conversation_owners_OwnerKind_OwnerId",
                        columns: x => new { x.OwnerKind, x.OwnerId },
                        principalTable: "conversation_owners",
                        principalColumns: new[] { "Kind", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // A model response belongs to an owner and to one of that owner's execution contexts;
            // Sequence is unique per owner.
            migrationBuilder.CreateTable(
                name: "model_responses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Execution = table.Column<string>(type: "TEXT", nullable: false),
                    ExecutionContextId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_model_responses", x => x.Id);
                    table.UniqueConstraint("AK_model_responses_OwnerKind_OwnerId_Id", x => new { x.OwnerKind, x.OwnerId, x.Id });
                    // Reusing OwnerKind and OwnerId in this key means the response's
                    // ExecutionContextId must name a context of the same owner. Example: if
                    // context C belongs to owner (K, A), a response for owner (K, B) that names
                    // ExecutionContextId C is rejected.
                    table.ForeignKey(
                        name: "FK_model_responses_execution_contexts_OwnerKind_OwnerId_ExecutionContextId",
                        columns: x => new { x.OwnerKind, x.OwnerId, x.ExecutionContextId },
                        principalTable: "execution_contexts",
                        principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // These checkpoints reference execution_contexts by Id alone, without owner columns,
            // and StoreVersion is unique per context through
            // IX_native_context_checkpoints_ExecutionContextId_StoreVersion. BoundaryId and
            // Context may be NULL, while NativeHandle and Configuration are required.
            migrationBuilder.CreateTable(
                name: "native_context_checkpoints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BoundaryId = table.Column<string>(type: "TEXT", nullable: true),
                    Configuration = table.Column<string>(type: "TEXT", nullable: false),
                    Context = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayTurnsToKeep = table.Column<int>(type: "INTEGER", nullable: false),
                    ExecutionContextId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastResponseSequence = table.Column<long>(type: "INTEGER", nullable: true),
                    LastToolSequence = table.Column<long>(type: "INTEGER", nullable: true),
                    NativeHandle = table.Column<string>(type: "TEXT", nullable: false),
                    StoreVersion = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_native_context_checkpoints", x => x.Id);
                    // This table is created after execution_contexts, so the reference can be
                    // declared inline, unlike the one from context_checkpoints.
                    table.ForeignKey(
                        name: "FK_native_context_checkpoints_execution_contexts_ExecutionContextId",
                        column: x => x.ExecutionContextId,
                        principalTable: "execution_contexts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A projection ties a tool result to an execution context, adding a Destination, a
            // RetryFingerprint and a Sequence of its own.
            migrationBuilder.CreateTable(
                name: "tool_projections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Destination = table.Column<string>(type: "TEXT", nullable: false),
                    ExecutionContextId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    Payload = table.Column<string>(type: "TEXT", nullable: false),
                    RetryFingerprint = table.Column<string>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    ToolResultId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tool_projections", x => x.Id);
                    // This key and the one below share OwnerKind and OwnerId, so the execution
                    // context and the tool result named by one projection must both belong to the
                    // projection's owner.
                    table.ForeignKey(
                        name: "FK_tool_projections_execution_contexts_OwnerKind_OwnerId_ExecutionContextId",
                        columns: x => new { x.OwnerKind, x.OwnerId, x.ExecutionContextId },
                        principalTable: "execution_contexts",
                        principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_tool_projections_tool_results_OwnerKind_OwnerId_ToolResultId",
                        columns: x => new { x.OwnerKind, x.OwnerId, x.ToolResultId },
                        principalTable: "tool_results",
                        principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // conversation_turns is created last because it references checkpoints, owners,
            // responses and tool results. Seq is a 32-bit integer here, unlike the 64-bit Sequence
            // columns elsewhere, and is unique per owner.
            migrationBuilder.CreateTable(
                name: "conversation_turns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActivitySequence = table.Column<long>(type: "INTEGER", nullable: true),
                    ForkCheckpointId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    ResponseId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    Seq = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    ToolResultId = table.Column<Guid>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_conversation_turns", x => x.Id);
                    // ForkCheckpointId is nullable and refers to a checkpoint by Id alone; while
                    // it is NULL, no check is made.
                    table.ForeignKey(
                        name: "FK_conversation_turns_context_checkpoints_ForkCheckpointId",
                        column: x => x.ForkCheckpointId,
                        principalTable: "context_checkpoints",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Every turn must name an existing owner; the two owner-scoped references
                    // below reuse these same columns.
                    table.ForeignKey(
                        name: "FK_conversation_turns_conversation_owners_OwnerKind_OwnerId",
                        columns: x => new { x.OwnerKind, x.OwnerId },
                        principalTable: "conversation_owners",
                        principalColumns: new[] { "Kind", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    // ResponseId is nullable, so this composite reference applies only to turns
                    // that name a response; when it is set, the response must belong to the same
                    // owner as the turn.
                    table.ForeignKey(
                        name: "FK_conversation_turns_model_responses_OwnerKind_OwnerId_ResponseId",
                        columns: x => new { x.OwnerKind, x.OwnerId, x.ResponseId },
                        principalTable: "model_responses",
                        principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                    // ToolResultId follows the same pattern. No check constraint links it to
                    // ResponseId, so a turn may name neither, one or both.
                    table.ForeignKey(
                        name: "FK_conversation_turns_tool_results_OwnerKind_OwnerId_ToolResultId",
                        columns: x => new { x.OwnerKind, x.OwnerId, x.ToolResultId },
                        principalTable: "tool_results",
                        principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes are created once all tables exist. Non-unique indexes that begin with a
            // foreign key's columns let the database find dependent rows without scanning the
            // table, which Restrict needs whenever a referenced row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_background_workers_OriginatingSessionId_State",
                table: "background_workers",
                columns: new[] { "OriginatingSessionId", "State" });

            // Covers the (OwnerKind, Id) reference to conversation_owners that is added at the end
            // of Up.
            migrationBuilder.CreateIndex(
                name: "IX_background_workers_OwnerKind_Id",
                table: "background_workers",
                columns: new[] { "OwnerKind", "Id" });

            migrationBuilder.CreateIndex(
                name: "IX_background_workers_OwnerPluginId_State",
                table: "background_workers",
                columns: new[] { "OwnerPluginId", "State" });

            migrationBuilder.CreateIndex(
                name: "IX_background_workers_ProjectId_OriginatingSessionId",
                table: "background_workers",
                columns: new[] { "ProjectId", "OriginatingSessionId" });

            // No two workers may share a ResponseMessageId.
            migrationBuilder.CreateIndex(
                name: "IX_background_workers_ResponseMessageId",
                table: "background_workers",
                column: "ResponseMessageId",
                unique: true);

            // Sequence is unique across all workers, not per session or project, so a new worker
            // needs a value that no other worker row holds.
            migrationBuilder.CreateIndex(
                name: "IX_background_workers_Sequence",
                table: "background_workers",
                column: "Sequence",
                unique: true);

            // Lets the database read the workers in one State ordered by Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_background_workers_State_Sequence",
                table: "background_workers",
                columns: new[] { "State", "Sequence" });

            // One checkpoint per StoreVersion within an execution context. Example: while context
            // C already has a checkpoint with StoreVersion 7, a second one for C with version 7
            // fails; version 7 under another context is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_context_checkpoints_ExecutionContextId_StoreVersion",
                table: "context_checkpoints",
                columns: new[] { "ExecutionContextId", "StoreVersion" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_context_replacements_ExecutionContextId_AcceptedCheckpointId",
                table: "context_replacements",
                columns: new[] { "ExecutionContextId", "AcceptedCheckpointId" });

            migrationBuilder.CreateIndex(
                name: "IX_context_replacements_ExecutionContextId_OriginalCheckpointId",
                table: "context_replacements",
                columns: new[] { "ExecutionContextId", "OriginalCheckpointId" });

            migrationBuilder.CreateIndex(
                name: "IX_context_replacements_ExecutionContextId_State",
                table: "context_replacements",
                columns: new[] { "ExecutionContextId", "State" });

            // A second replacement that reuses an OriginalCheckpointId fails, whatever its
            // execution context.
            migrationBuilder.CreateIndex(
                name: "IX_context_replacements_OriginalCheckpointId",
                table: "context_replacements",
                column: "OriginalCheckpointId",
                unique: true);

            // Covers the CurrentContextId reference added at the end of Up; its leading columns
            // are the primary key.
            migrationBuilder.CreateIndex(
                name: "IX_conversation_owners_Kind_Id_CurrentContextId",
                table: "conversation_owners",
                columns: new[] { "Kind", "Id", "CurrentContextId" });

            migrationBuilder.CreateIndex(
                name: "IX_conversation_turns_ForkCheckpointId",
                table: "conversation_turns",
                column: "ForkCheckpointId");

            migrationBuilder.CreateIndex(
                name: "IX_conversation_turns_OwnerKind_OwnerId_ResponseId",
                table: "conversation_turns",
                columns: new[] { "OwnerKind", "OwnerId", "ResponseId" });

            // Two turns of one owner cannot share a Seq.
            migrationBuilder.CreateIndex(
                name: "IX_conversation_turns_OwnerKind_OwnerId_Seq",
                table: "conversation_turns",
                columns: new[] { "OwnerKind", "OwnerId", "Seq" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_conversation_turns_OwnerKind_OwnerId_ToolResultId",
                table: "conversation_turns",
                columns: new[] { "OwnerKind", "OwnerId", "ToolResultId" });

            // Two execution contexts of one owner cannot share a Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_execution_contexts_OwnerKind_OwnerId_Sequence",
                table: "execution_contexts",
                columns: new[] { "OwnerKind", "OwnerId", "Sequence" },
                unique: true);

            // A delivery's Sequence may repeat only across different sessions.
            migrationBuilder.CreateIndex(
                name: "IX_input_deliveries_SessionId_Sequence",
                table: "input_deliveries",
                columns: new[] { "SessionId", "Sequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_model_responses_OwnerKind_OwnerId_ExecutionContextId",
                table: "model_responses",
                columns: new[] { "OwnerKind", "OwnerId", "ExecutionContextId" });

            migrationBuilder.CreateIndex(
                name: "IX_model_responses_OwnerKind_OwnerId_Sequence",
                table: "model_responses",
                columns: new[] { "OwnerKind", "OwnerId", "Sequence" },
                unique: true);

            // Not unique, so several checkpoints of one context may share a BoundaryId.
            migrationBuilder.CreateIndex(
                name: "IX_native_context_checkpoints_ExecutionContextId_BoundaryId_StoreVersion",
                table: "native_context_checkpoints",
                columns: new[] { "ExecutionContextId", "BoundaryId", "StoreVersion" });

            // Unique per context, like the StoreVersion index on context_checkpoints. The two
            // tables are checked separately, so the same StoreVersion may appear in both.
            migrationBuilder.CreateIndex(
                name: "IX_native_context_checkpoints_ExecutionContextId_StoreVersion",
                table: "native_context_checkpoints",
                columns: new[] { "ExecutionContextId", "StoreVersion" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_projects_Archived",
                table: "projects",
                column: "Archived");

            // Not unique, so more than one project may use the same WorkingDirectory.
            migrationBuilder.CreateIndex(
                name: "IX_projects_WorkingDirectory",
                table: "projects",
                column: "WorkingDirectory");

            // PromptId alone is already the primary key; this index covers the composite reference
            // to input_deliveries.
            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_SessionId_PromptId",
                table: "prompt_queue",
                columns: new[] { "SessionId", "PromptId" });

            // Within a session, each Sequence value is held by at most one queued row.
            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_SessionId_Sequence",
                table: "prompt_queue",
                columns: new[] { "SessionId", "Sequence" },
                unique: true);

            // Starts with ProjectId, so it also serves the reference from sessions to projects,
            // alongside the (ProjectId, Id) alternate key.
            migrationBuilder.CreateIndex(
                name: "IX_sessions_ProjectId_Archived_Updated",
                table: "sessions",
                columns: new[] { "ProjectId", "Archived", "Updated" });

            migrationBuilder.CreateIndex(
                name: "IX_tool_projections_OwnerKind_OwnerId_ExecutionContextId",
                table: "tool_projections",
                columns: new[] { "OwnerKind", "OwnerId", "ExecutionContextId" });

            migrationBuilder.CreateIndex(
                name: "IX_tool_projections_OwnerKind_OwnerId_ToolResultId",
                table: "tool_projections",
                columns: new[] { "OwnerKind", "OwnerId", "ToolResultId" });

            // A tool result can be projected once per (Destination, RetryFingerprint) pair, so
            // writing the same projection again fails instead of adding a duplicate.
            migrationBuilder.CreateIndex(
                name: "IX_tool_projections_ToolResultId_Destination_RetryFingerprint",
                table: "tool_projections",
                columns: new[] { "ToolResultId", "Destination", "RetryFingerprint" },
                unique: true);

            // Here Sequence numbers the projections of one tool result, whereas in other tables
            // Sequence is scoped to an owner or a session.
            migrationBuilder.CreateIndex(
                name: "IX_tool_projections_ToolResultId_Sequence",
                table: "tool_projections",
                columns: new[] { "ToolResultId", "Sequence" },
                unique: true);


            // Within one owner, a (RunId, InvocationId) pair names at most one tool result.
            migrationBuilder.CreateIndex(
                name: "IX_tool_results_OwnerKind_OwnerId_RunId_InvocationId",
                table: "tool_results",
                columns: new[] { "OwnerKind", "OwnerId", "RunId", "InvocationId" },
                unique: true);

            // Two tool results of one owner cannot share a Sequence.
            migrationBuilder.CreateIndex(
                name: "IX_tool_results_OwnerKind_OwnerId_Sequence",
                table: "tool_results",
                columns: new[] { "OwnerKind", "OwnerId", "Sequence" },
                unique: true);

            // This was left out of the creation of background_workers because conversation_owners
            // did not exist yet. With OwnerKind fixed to 1 by the check constraint, each worker
            // must match the owner row (1, worker Id).
            migrationBuilder.AddForeignKey(
                name: "FK_background_workers_conversation_owners_OwnerKind_Id",
                table: "background_workers",
                columns: new[] { "OwnerKind", "Id" },
                principalTable: "conversation_owners",
                principalColumns: new[] { "Kind", "Id" },
                onDelete: ReferentialAction.Restrict);

            // context_checkpoints was created before execution_contexts, so its link is added
            // here; the (ExecutionContextId, Id) alternate key already begins with this column.
            migrationBuilder.AddForeignKey(
                name: "FK_context_checkpoints_execution_contexts_ExecutionContextId",
                table: "context_checkpoints",
                column: "ExecutionContextId",
                principalTable: "execution_contexts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // context_replacements also precedes execution_contexts in Up, so its direct link to
            // the context is added only now.
            migrationBuilder.AddForeignKey(
                name: "FK_context_replacements_execution_contexts_ExecutionContextId",
                table: "context_replacements",
                column: "ExecutionContextId",
                principalTable: "execution_contexts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This closes the cycle between owners and execution contexts. The target is the
            // three-column alternate key, so an owner's current context must be one of its own:
            // for owner (K, A), CurrentContextId C passes only if execution_contexts holds (K, A,
            // C).
            migrationBuilder.AddForeignKey(
                name: "FK_conversation_owners_execution_contexts_Kind_Id_CurrentContextId",
                table: "conversation_owners",
                columns: new[] { "Kind", "Id", "CurrentContextId" },
                principalTable: "execution_contexts",
                principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The FTS triggers go first. They write to conversation_turns_fts on changes to
            // conversation_turns, so dropping the index table while they remain would leave
            // triggers aimed at a missing table. IF EXISTS lets Down run when they were never
            // created.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS conversation_turns_fts_update;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS conversation_turns_fts_delete;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS conversation_turns_fts_insert;");
            migrationBuilder.Sql("DROP TABLE IF EXISTS conversation_turns_fts;");
            // This foreign key is removed before any table is dropped because execution_contexts
            // and conversation_owners reference each other, so neither could be dropped first
            // while it stood.
            migrationBuilder.DropForeignKey(
                name: "FK_execution_contexts_conversation_owners_OwnerKind_OwnerId",
                table: "execution_contexts");

            // Dependent tables are dropped before the tables they reference, ending with sessions,
            // projects, owners and contexts. Keep this order when adding tables.
            migrationBuilder.DropTable(name: "background_workers");
            // context_replacements and conversation_turns both reference context_checkpoints, so
            // both go before it.
            migrationBuilder.DropTable(name: "context_replacements");
            migrationBuilder.DropTable(name: "conversation_turns");
            // input_attachments and prompt_queue reference input_deliveries and must be gone
            // before it is dropped.
            migrationBuilder.DropTable(name: "input_attachments");
            migrationBuilder.DropTable(name: "native_context_checkpoints");
            migrationBuilder.DropTable(name: "prompt_queue");
            // tool_projections references both tool_results and execution_contexts, so it goes
            // before both.
            migrationBuilder.DropTable(name: "tool_projections");
            migrationBuilder.DropTable(name: "context_checkpoints");
            // model_responses follows conversation_turns, which referenced it, and precedes
            // execution_contexts, which it references.
            migrationBuilder.DropTable(name: "model_responses");
            migrationBuilder.DropTable(name: "input_deliveries");
            migrationBuilder.DropTable(name: "tool_results");
            // sessions follows background_workers and input_deliveries, which reference it; after
            // that projects has no dependents left.
            migrationBuilder.DropTable(name: "sessions");
            migrationBuilder.DropTable(name: "projects");
            // conversation_owners goes before execution_contexts because it references them; with
            // the reverse link already removed, execution_contexts can be dropped last.
            migrationBuilder.DropTable(name: "conversation_owners");
            migrationBuilder.DropTable(name: "execution_contexts");
        }
    }
}
