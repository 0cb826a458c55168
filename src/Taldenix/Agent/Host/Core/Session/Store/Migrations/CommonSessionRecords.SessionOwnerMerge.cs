/*
 * Folds conversation owners, projects and background workers into one sessions table, then rekeys
 * the owner-scoped tables on OwnerId alone. Up first adds the session state columns, copies owner
 * state into existing sessions, and inserts projects and workers as new session rows, each joined
 * to its matching conversation_owners row. Only then does it turn off SQLite foreign keys, drop
 * keys that reference owner tables or OwnerKind composites, and drop the old tables, keys, indexes
 * and OwnerKind columns. It ends by recreating keys, indexes and foreign keys that point at
 * sessions, so the stages must run in this order.
 */
namespace Taldenix.Agent.Host.Core.Session.Store.Migrations;

public partial class CommonSessionRecords : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <summary>
    /// The SQL copies read tables and columns that later calls drop, so moving any drop above them
    /// would lose that data.
    /// </summary>
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Each added column is NOT NULL with a default or nullable, so rows already in sessions
        // stay valid before the UPDATE below fills them.
        migrationBuilder.AddColumn<long>(
            name: "ActivitySequence",
            table: "sessions",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        // Existing sessions keep 0 here unless a Kind 0 owner row with the same Id supplies a
        // value in the UPDATE below.
        migrationBuilder.AddColumn<long>(
            name: "ContextSelectionRevision",
            table: "sessions",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        // Stays NULL for a session until an owner row provides one; the inserted project and
        // worker sessions copy it straight from the joined owner row, so it is NULL where no owner
        // matched.
        migrationBuilder.AddColumn<System.Guid>(
            name: "CurrentContextId",
            table: "sessions",
            type: "TEXT",
            nullable: true);

        // The inserts coalesce this flag to 0, the same value as this default, when no owner row
        // joins.
        migrationBuilder.AddColumn<bool>(
            name: "HasUnmeasuredUsageHistory",
            table: "sessions",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Later indexed and tied to history_nodes with a Restrict foreign key, so every non-NULL
        // value must name an existing node.
        migrationBuilder.AddColumn<System.Guid>(
            name: "HeadNodeId",
            table: "sessions",
            type: "TEXT",
            nullable: true);

        // The default 0 makes every pre-existing session Kind 0, matching the owner rows the
        // UPDATE reads; project rows are inserted as Kind 2 and worker rows as Kind 1.
        migrationBuilder.AddColumn<int>(
            name: "Kind",
            table: "sessions",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // Both the UPDATE and the inserts copy this from the owner row, falling back to 0 when
        // none joins.
        migrationBuilder.AddColumn<long>(
            name: "LifecycleRevision",
            table: "sessions",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        // Filled only by the worker insert, from each worker's own OriginatingSessionId; other
        // sessions leave it NULL.
        migrationBuilder.AddColumn<System.Guid>(
            name: "OriginatingSessionId",
            table: "sessions",
            type: "TEXT",
            nullable: true);

        // Only worker sessions receive a value, copied from the background_workers row.
        migrationBuilder.AddColumn<string>(
            name: "OwnerPluginId",
            table: "sessions",
            type: "TEXT",
            nullable: true);

        // The default of 1 also serves sessions that have no owner row to copy from, and the
        // inserts below use the same value in COALESCE.
        migrationBuilder.AddColumn<int>(
            name: "Status",
            table: "sessions",
            type: "INTEGER",
            nullable: false,
            defaultValue: 1);

        // Like HasUnmeasuredUsageHistory, this flag defaults to false and the inserts coalesce it
        // to 0.
        migrationBuilder.AddColumn<bool>(
            name: "UsageHistoryInitialized",
            table: "sessions",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Holds the JSON object the worker insert builds from the old Configuration column;
        // project and pre-existing sessions leave it NULL.
        migrationBuilder.AddColumn<string>(
            name: "WorkerConfiguration",
            table: "sessions",
            type: "TEXT",
            nullable: true);

        // WorkerSequence stays nullable because only sessions made from workers carry one; the
        // unique index created later filters out NULL, so non-worker sessions never collide.
        migrationBuilder.AddColumn<long>(
            name: "WorkerSequence",
            table: "sessions",
            type: "INTEGER",
            nullable: true);

        // Sessions that already exist take their state from owner rows of Kind 0. This has to
        // happen before conversation_owners is dropped below; sessions with no matching owner keep
        // the column defaults.
        migrationBuilder.Sql("""
            UPDATE "sessions"
            SET "ActivitySequence" = "o"."ActivitySequence", "ContextSelectionRevision" = "o"."ContextSelectionRevision",
                "CurrentContextId" = "o"."CurrentContextId", "HasUnmeasuredUsageHistory" = "o"."HasUnmeasuredUsageHistory",
                "HeadNodeId" = "o"."HeadNodeId", "LifecycleRevision" = "o"."LifecycleRevision", "Status" = "o"."Status",
                "UsageHistoryInitialized" = "o"."UsageHistoryInitialized"
            FROM "conversation_owners" AS "o"
            WHERE "o"."Kind" = 0 AND "o"."Id" = "sessions"."Id";
            """);

        // Each project becomes a session of Kind 2 whose Id and ProjectId both equal the project's
        // Id, so the project's queue counters move here before the projects columns are dropped
        // further down.
        migrationBuilder.Sql("""
            INSERT INTO "sessions" ("Id", "ProjectId", "Kind", "Title", "Focus", "Grants", "Mode", "Created", "Updated",
                "Archived", "AllowRuntimeBackgroundWork", "WorkspaceBlocked", "Position", "Revision", "QueueRevision",
                "NextPromptSequence", "ActivitySequence", "ContextSelectionRevision", "CurrentContextId",
                "HasUnmeasuredUsageHistory", "HeadNodeId", "LifecycleRevision", "Status", "UsageHistoryInitialized")
            SELECT "p"."Id", "p"."Id", 2, COALESCE(NULLIF(TRIM("p"."Name"), ''), "p"."WorkingDirectory"), '', '[]', 1,
                CAST((julianday('now') - 1721425.5) * 864000000000 AS INTEGER),
                CAST((julianday('now') - 1721425.5) * 864000000000 AS INTEGER),
                0, 0, 0, 0, 0, "p"."QueueRevision", "p"."NextPromptSequence",
                COALESCE("o"."ActivitySequence", 0), COALESCE("o"."ContextSelectionRevision", 0), "o"."CurrentContextId",
                COALESCE("o"."HasUnmeasuredUsageHistory", 0), "o"."HeadNodeId", COALESCE("o"."LifecycleRevision", 0),
                COALESCE("o"."Status", 1), COALESCE("o"."UsageHistoryInitialized", 0)
            FROM "projects" AS "p"
            LEFT JOIN "conversation_owners" AS "o" ON "o"."Kind" = 2 AND "o"."Id" = "p"."Id";
            """);

        // Each background worker becomes a session of Kind 1, with title, mode, model and archive
        // flag read from its JSON configuration. If neither Name nor Task is present, the title is
        // NULL.
        migrationBuilder.Sql("""
            INSERT INTO "sessions" ("Id", "ProjectId", "Kind", "Title", "Focus", "Grants", "Mode", "Model", "Created",
                "Updated", "Archived", "AllowRuntimeBackgroundWork", "WorkspaceBlocked", "Position", "Revision",
                "QueueRevision", "NextPromptSequence", "OriginatingSessionId", "OwnerPluginId", "WorkerSequence",
                "WorkerConfiguration", "ActivitySequence", "ContextSelectionRevision", "CurrentContextId",
                "HasUnmeasuredUsageHistory", "HeadNodeId", "LifecycleRevision", "Status", "UsageHistoryInitialized")
            SELECT "w"."Id", "w"."ProjectId", 1,
                COALESCE(json_extract("w"."Configuration", '$.Creation.Name'), json_extract("w"."Configuration", '$.Creation.Task')),
                '', '[]', json_extract("w"."Configuration", '$.Creation.Policy.Mode'),
                json_extract("w"."Configuration", '$.Creation.Model'), "w"."Created", "w"."Created",
                COALESCE(json_extract("w"."Configuration", '$.Archived'), 0), 0, 0, 0, "w"."Revision", "w"."QueueRevision",
                "w"."NextPromptSequence", "w"."OriginatingSessionId", "w"."OwnerPluginId", "w"."Sequence",
                json_object(
                    'Instructions', json_extract("w"."Configuration", '$.Creation.Instructions'),
                    'InitialFiles', json(json_extract("w"."Configuration", '$.Creation.Files')),
                    'InitialPolicy', json(json_extract("w"."Configuration", '$.Creation.Policy')),
                    'Files', json(json_extract("w"."Configuration", '$.Files')),
                    'Policy', json(json_extract("w"."Configuration", '$.Policy')),
                    'Workspace', json(json_extract("w"."Configuration", '$.Workspace')),
                    'OutcomeDelivery', CASE json_extract("w"."Configuration", '$.Creation.OutcomeDelivery')
                        WHEN 'plugin' THEN 1 ELSE 0 END),
                COALESCE("o"."ActivitySequence", 0), COALESCE("o"."ContextSelectionRevision", 0), "o"."CurrentContextId",
                COALESCE("o"."HasUnmeasuredUsageHistory", 0), "o"."HeadNodeId", COALESCE("o"."LifecycleRevision", 0),
                COALESCE("o"."Status", 1), COALESCE("o"."UsageHistoryInitialized", 0)
            FROM "background_workers" AS "w"
            LEFT JOIN "conversation_owners" AS "o" ON "o"."Kind" = 1 AND "o"."Id" = "w"."Id";
            """);

        // The second argument runs this outside the migration transaction, because SQLite ignores
        // changes to foreign_keys inside an open transaction; enforcement stays off while the
        // drops and key rebuilds below run.
        migrationBuilder.Sql("PRAGMA foreign_keys = 0;", true);

        // Every key that points at an owner table or an OwnerKind composite must be dropped before
        // its table or column goes, and before the keys it depends on change.
        migrationBuilder.DropForeignKey(
            name: "FK_background_worker_turns_background_workers_WorkerId",
            table: "background_worker_turns");

        // Execution contexts referenced conversation_owners by OwnerKind and OwnerId, so this key
        // must go before that table is dropped.
        migrationBuilder.DropForeignKey(
            name: "FK_execution_contexts_conversation_owners_OwnerKind_OwnerId",
            table: "execution_contexts");

        // Input deliveries referenced owners by the same composite and are later tied to sessions
        // by OwnerId instead.
        migrationBuilder.DropForeignKey(
            name: "FK_input_deliveries_conversation_owners_OwnerKind_OwnerId",
            table: "input_deliveries");

        // This key targets the input_deliveries alternate key on OwnerKind, OwnerId and Id, which
        // is dropped further down, so it has to go first.
        migrationBuilder.DropForeignKey(
            name: "FK_prompt_queue_input_deliveries_OwnerKind_OwnerId_PromptId",
            table: "prompt_queue");

        // session_resume pointed at owners through Kind and Id; both the Kind column and this key
        // are removed below.
        migrationBuilder.DropForeignKey(
            name: "FK_session_resume_conversation_owners_Kind_Id",
            table: "session_resume");

        // Points at the execution_contexts alternate key that includes OwnerKind, which is dropped
        // below.
        migrationBuilder.DropForeignKey(
            name: "FK_tool_projections_execution_contexts_OwnerKind_OwnerId_ExecutionContextId",
            table: "tool_projections");

        // Usage operations referenced conversation_owners directly and are reattached to sessions
        // at the end.
        migrationBuilder.DropForeignKey(
            name: "FK_usage_operations_conversation_owners_OwnerKind_OwnerId",
            table: "usage_operations");

        // Targets the usage_operations primary key, which includes OwnerKind and is dropped below,
        // so this key must go before it.
        migrationBuilder.DropForeignKey(
            name: "FK_usage_receipts_usage_operations_OwnerKind_OwnerId_OperationId",
            table: "usage_receipts");

        // The worker and owner tables can be dropped only after their rows have been copied into
        // sessions above.
        migrationBuilder.DropTable(
            name: "background_workers");

        // Its rows have already been merged into sessions by the UPDATE and both inserts, and
        // every key pointing at it was dropped above.
        migrationBuilder.DropTable(
            name: "conversation_owners");

        // These primary keys and the alternate keys below include OwnerKind, so they are removed
        // before that column is dropped, then rebuilt on OwnerId alone.
        migrationBuilder.DropPrimaryKey(
            name: "PK_usage_receipts",
            table: "usage_receipts");

        // Dropped after the usage_receipts foreign key above that referenced it, then rebuilt
        // below as OwnerId plus Id.
        migrationBuilder.DropPrimaryKey(
            name: "PK_usage_operations",
            table: "usage_operations");

        // This index includes OwnerKind, so it must be gone before that column is dropped from
        // tool_projections.
        migrationBuilder.DropIndex(
            name: "IX_tool_projections_OwnerKind_OwnerId_ExecutionContextId",
            table: "tool_projections");

        migrationBuilder.DropUniqueConstraint(
            name: "AK_sessions_ProjectId_Id",
            table: "sessions");

        // The old key was Kind plus Id; it is rebuilt below on Id alone.
        migrationBuilder.DropPrimaryKey(
            name: "PK_session_resume",
            table: "session_resume");

        // Both prompt_queue indexes include OwnerKind, so they are removed before that column
        // goes.
        migrationBuilder.DropIndex(
            name: "IX_prompt_queue_OwnerKind_OwnerId_PromptId",
            table: "prompt_queue");

        // Replaced below by a unique index on OwnerId and Sequence.
        migrationBuilder.DropIndex(
            name: "IX_prompt_queue_OwnerKind_OwnerId_Sequence",
            table: "prompt_queue");

        // The prompt_queue foreign key that named this key was dropped earlier, so it can go now;
        // it returns below without OwnerKind.
        migrationBuilder.DropUniqueConstraint(
            name: "AK_input_deliveries_OwnerKind_OwnerId_Id",
            table: "input_deliveries");

        // Replaced below by a unique index on OwnerId and Sequence.
        migrationBuilder.DropIndex(
            name: "IX_input_deliveries_OwnerKind_OwnerId_Sequence",
            table: "input_deliveries");

        // The tool_projections foreign key that depended on this key was dropped earlier, which
        // lets it go now.
        migrationBuilder.DropUniqueConstraint(
            name: "AK_execution_contexts_OwnerKind_OwnerId_Id",
            table: "execution_contexts");

        // Replaced below by a unique index on OwnerId and Sequence.
        migrationBuilder.DropIndex(
            name: "IX_execution_contexts_OwnerKind_OwnerId_Sequence",
            table: "execution_contexts");

        // Both conversation_messages indexes are rebuilt below on SenderId without SenderKind.
        migrationBuilder.DropIndex(
            name: "IX_conversation_messages_SenderKind_SenderId_QuestionState_WaitForReply",
            table: "conversation_messages");

        // Its replacement stays unique, so SenderId, RunId and InvocationId must now be unique
        // without the sender kind.
        migrationBuilder.DropIndex(
            name: "IX_conversation_messages_SenderKind_SenderId_RunId_InvocationId",
            table: "conversation_messages");

        // Rebuilt below on OwnerId alone.
        migrationBuilder.DropIndex(
            name: "IX_context_prompt_originals_OwnerKind_OwnerId",
            table: "context_prompt_originals");

        // Rebuilt below on OwnerId alone.
        migrationBuilder.DropIndex(
            name: "IX_context_media_OwnerKind_OwnerId",
            table: "context_media");

        // Dropping OwnerKind makes OwnerId the only owner reference. This depends on session Ids
        // being unique across the former owner kinds, because the rebuilt keys and unique indexes
        // no longer tell them apart.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "usage_receipts");

        // The primary key on this table was dropped above, so the column can be removed.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "usage_operations");

        // Its composite index was dropped above, so OwnerKind has no remaining dependents here.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "tool_projections");

        // session_resume is now keyed by the session Id alone, and its rows cascade away when
        // their session is deleted.
        migrationBuilder.DropColumn(
            name: "Kind",
            table: "session_resume");

        // Its two OwnerKind indexes were dropped above.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "prompt_queue");

        // The project insert above already copied this counter into each project's session row.
        migrationBuilder.DropColumn(
            name: "NextPromptSequence",
            table: "projects");

        // Copied into the project sessions as QueueRevision before this drop.
        migrationBuilder.DropColumn(
            name: "QueueRevision",
            table: "projects");

        // The alternate key and sequence index using this column were dropped above.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "input_deliveries");

        // The alternate key and sequence index using this column were dropped above.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "execution_contexts");

        // Its OwnerKind index was dropped above.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "context_prompt_originals");

        // Its OwnerKind index was dropped above.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "context_media");

        // Unique keys are recreated before the foreign keys that name them, in the same order used
        // when tearing them down.
        migrationBuilder.AddPrimaryKey(
            name: "PK_usage_receipts",
            table: "usage_receipts",
            columns: new[] { "OwnerId", "OperationId", "RequestId" });

        // For example, two operations that shared OwnerId and Id under different owner kinds would
        // now collide on this key.
        migrationBuilder.AddPrimaryKey(
            name: "PK_usage_operations",
            table: "usage_operations",
            columns: new[] { "OwnerId", "Id" });

        // Keying by Id alone means one resume row per session, which the cascading foreign key
        // below ties to sessions.
        migrationBuilder.AddPrimaryKey(
            name: "PK_session_resume",
            table: "session_resume",
            column: "Id");

        // Recreated without OwnerKind so each delivery Id is unique within its owning session.
        migrationBuilder.AddUniqueConstraint(
            name: "AK_input_deliveries_OwnerId_Id",
            table: "input_deliveries",
            columns: new[] { "OwnerId", "Id" });

        // Same shape as the input_deliveries key: OwnerId plus Id.
        migrationBuilder.AddUniqueConstraint(
            name: "AK_execution_contexts_OwnerId_Id",
            table: "execution_contexts",
            columns: new[] { "OwnerId", "Id" });

        // Indexes the column behind the history_nodes foreign key added below.
        migrationBuilder.CreateIndex(
            name: "IX_sessions_HeadNodeId",
            table: "sessions",
            column: "HeadNodeId");

        // Indexes the column behind the self-referencing sessions foreign key added below.
        migrationBuilder.CreateIndex(
            name: "IX_sessions_OriginatingSessionId",
            table: "sessions",
            column: "OriginatingSessionId");

        // The filter lets any number of non-worker sessions hold NULL while worker sequences stay
        // unique.
        migrationBuilder.CreateIndex(
            name: "IX_sessions_WorkerSequence",
            table: "sessions",
            column: "WorkerSequence",
            unique: true,
            filter: "WorkerSequence IS NOT NULL");

        // Each session may hold a given queue sequence at most once.
        migrationBuilder.CreateIndex(
            name: "IX_prompt_queue_OwnerId_Sequence",
            table: "prompt_queue",
            columns: new[] { "OwnerId", "Sequence" },
            unique: true);

        // Keeps delivery sequence numbers unique per session.
        migrationBuilder.CreateIndex(
            name: "IX_input_deliveries_OwnerId_Sequence",
            table: "input_deliveries",
            columns: new[] { "OwnerId", "Sequence" },
            unique: true);

        // Keeps execution context sequence numbers unique per session.
        migrationBuilder.CreateIndex(
            name: "IX_execution_contexts_OwnerId_Sequence",
            table: "execution_contexts",
            columns: new[] { "OwnerId", "Sequence" },
            unique: true);

        // Non-unique replacement for the dropped SenderKind index.
        migrationBuilder.CreateIndex(
            name: "IX_conversation_messages_SenderId_QuestionState_WaitForReply",
            table: "conversation_messages",
            columns: new[] { "SenderId", "QuestionState", "WaitForReply" });

        // Unique, like the index it replaces.
        migrationBuilder.CreateIndex(
            name: "IX_conversation_messages_SenderId_RunId_InvocationId",
            table: "conversation_messages",
            columns: new[] { "SenderId", "RunId", "InvocationId" },
            unique: true);

        // Non-unique, as before, now on OwnerId alone.
        migrationBuilder.CreateIndex(
            name: "IX_context_prompt_originals_OwnerId",
            table: "context_prompt_originals",
            column: "OwnerId");

        // Non-unique, as before, now on OwnerId alone.
        migrationBuilder.CreateIndex(
            name: "IX_context_media_OwnerId",
            table: "context_media",
            column: "OwnerId");

        // Worker turns now point at the session row that took over each worker's Id.
        migrationBuilder.AddForeignKey(
            name: "FK_background_worker_turns_sessions_WorkerId",
            table: "background_worker_turns",
            column: "WorkerId",
            principalTable: "sessions",
            principalColumn: "Id",
            onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);

        // Restrict refuses to delete a session while any execution context still names it as its
        // owner.
        migrationBuilder.AddForeignKey(
            name: "FK_execution_contexts_sessions_OwnerId",
            table: "execution_contexts",
            column: "OwnerId",
            principalTable: "sessions",
            principalColumn: "Id",
            onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);

        // Restrict refuses to delete a session while input deliveries still reference it.
        migrationBuilder.AddForeignKey(
            name: "FK_input_deliveries_sessions_OwnerId",
            table: "input_deliveries",
            column: "OwnerId",
            principalTable: "sessions",
            principalColumn: "Id",
            onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);

        // Cascade removes a session's resume row when the session is deleted, unlike the Restrict
        // keys around it.
        migrationBuilder.AddForeignKey(
            name: "FK_session_resume_sessions_Id",
            table: "session_resume",
            column: "Id",
            principalTable: "sessions",
            principalColumn: "Id",
            onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);

        // Restrict means a history node cannot be deleted while some session names it as its head.
        migrationBuilder.AddForeignKey(
            name: "FK_sessions_history_nodes_HeadNodeId",
            table: "sessions",
            column: "HeadNodeId",
            principalTable: "history_nodes",
            principalColumn: "Id",
            onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);

        // A self-reference: a worker session points at the session that spawned it. Restrict means
        // a session cannot be deleted while others still name it as their origin.
        migrationBuilder.AddForeignKey(
            name: "FK_sessions_sessions_OriginatingSessionId",
            table: "sessions",
            column: "OriginatingSessionId",
            principalTable: "sessions",
            principalColumn: "Id",
            onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);

        // Restrict refuses to delete a session while usage operations still reference it.
        migrationBuilder.AddForeignKey(
            name: "FK_usage_operations_sessions_OwnerId",
            table: "usage_operations",
            column: "OwnerId",
            principalTable: "sessions",
            principalColumn: "Id",
            onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
    }
}
