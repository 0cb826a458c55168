/*
 * Reverses the ParentLinkedHistory schema change. It removes the history_nodes and fork_boundaries
 * tables and their HeadNodeId links, renames chat_messages back to model_response_messages, and
 * renames the Origin columns back to Sequence and OwnerId. It also restores the OwnerKind column
 * and the checkpoint bookkeeping columns, and recreates conversation_turns. The steps run in
 * dependency order: foreign keys come off first, then the tables, indexes, keys and columns they
 * pinned. Only once the restored columns and keys exist are the owner-scoped indexes and foreign
 * keys rebuilt on top of them.
 */
namespace Taldenix.Agent.Host.Infrastructure.Migrations;

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

/// <inheritdoc />
public partial class ParentLinkedHistory : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // These foreign keys point at tables, keys or columns that are dropped, renamed or
        // replaced below, so they must be removed first or those later steps would be blocked by
        // the constraints.
        migrationBuilder.DropForeignKey(
            name: "FK_context_checkpoints_history_nodes_HeadNodeId",
            table: "context_checkpoints");

        migrationBuilder.DropForeignKey(
            name: "FK_conversation_owners_history_nodes_HeadNodeId",
            table: "conversation_owners");

        migrationBuilder.DropForeignKey(
            name: "FK_model_responses_chat_messages_MessageId",
            table: "model_responses");

        migrationBuilder.DropForeignKey(
            name: "FK_native_context_checkpoints_history_nodes_HeadNodeId",
            table: "native_context_checkpoints");

        migrationBuilder.DropForeignKey(
            name: "FK_tool_projections_tool_results_ToolResultId",
            table: "tool_projections");

        migrationBuilder.DropForeignKey(
            name: "FK_fork_boundaries_history_nodes_HeadNodeId",
            table: "fork_boundaries");

        // history_nodes can be dropped before fork_boundaries only because the fork_boundaries
        // foreign key to it was already removed above. Rows in both tables are discarded and are
        // not copied into conversation_turns.
        migrationBuilder.DropTable(
            name: "history_nodes");

        migrationBuilder.DropTable(
            name: "fork_boundaries");

        // The tool_results and model_responses indexes are replaced further down by versions
        // scoped to OwnerKind and OwnerId. IX_tool_results_PayloadId and
        // IX_model_responses_MessageId are recreated with the same name and column.
        migrationBuilder.DropIndex(
            name: "IX_tool_results_Feature_ToolId",
            table: "tool_results");

        migrationBuilder.DropIndex(
            name: "IX_tool_results_OriginKind_OriginId_ActivitySequence",
            table: "tool_results");

        migrationBuilder.DropIndex(
            name: "IX_tool_results_PayloadId",
            table: "tool_results");

        migrationBuilder.DropIndex(
            name: "IX_tool_results_RunId_InvocationId",
            table: "tool_results");

        // The HeadNodeId indexes go here, before the HeadNodeId columns themselves are dropped
        // below.
        migrationBuilder.DropIndex(
            name: "IX_native_context_checkpoints_HeadNodeId",
            table: "native_context_checkpoints");

        migrationBuilder.DropIndex(
            name: "IX_model_responses_MessageId",
            table: "model_responses");

        migrationBuilder.DropIndex(
            name: "IX_model_responses_OriginKind_OriginId",
            table: "model_responses");

        migrationBuilder.DropIndex(
            name: "IX_conversation_owners_HeadNodeId",
            table: "conversation_owners");

        migrationBuilder.DropIndex(
            name: "IX_context_checkpoints_HeadNodeId",
            table: "context_checkpoints");

        // This key can only be dropped because FK_model_responses_chat_messages_MessageId is
        // already gone. It is recreated after the rename as PK_model_response_messages, so its
        // name matches the new table.
        migrationBuilder.DropPrimaryKey(
            name: "PK_chat_messages",
            table: "chat_messages");

        // Dropped columns lose their values, and nothing later in this method rebuilds them.
        migrationBuilder.DropColumn(
            name: "HeadNodeId",
            table: "native_context_checkpoints");

        migrationBuilder.DropColumn(
            name: "SourceContextId",
            table: "execution_contexts");

        migrationBuilder.DropColumn(
            name: "ActivitySequence",
            table: "conversation_owners");

        migrationBuilder.DropColumn(
            name: "HeadNodeId",
            table: "conversation_owners");

        migrationBuilder.DropColumn(
            name: "HeadNodeId",
            table: "context_checkpoints");

        // A rename keeps the table's rows, so every message survives under the old table name.
        migrationBuilder.RenameTable(
            name: "chat_messages",
            newName: "model_response_messages");

        // Renames keep stored values. After these two steps, tool_results.Sequence holds what
        // OriginKind held and OwnerId holds the old OriginId values. The same happens for
        // model_responses below.
        migrationBuilder.RenameColumn(
            name: "OriginKind",
            table: "tool_results",
            newName: "Sequence");

        migrationBuilder.RenameColumn(
            name: "OriginId",
            table: "tool_results",
            newName: "OwnerId");

        migrationBuilder.RenameColumn(
            name: "OriginKind",
            table: "model_responses",
            newName: "Sequence");

        migrationBuilder.RenameColumn(
            name: "OriginId",
            table: "model_responses",
            newName: "OwnerId");

        // The column is non-nullable with default 0, so every existing tool_results row gets
        // OwnerKind 0. For example, a row with OwnerId X ends with owner key (0, X), which the
        // foreign key to conversation_owners added at the end must find as Kind 0, Id X.
        migrationBuilder.AddColumn<int>(
            name: "OwnerKind",
            table: "tool_results",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<int>(
            name: "DisplayTurnsToKeep",
            table: "native_context_checkpoints",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // This column is nullable and has no default, so existing checkpoint rows start with NULL
        // here. DisplayTurnsToKeep, by contrast, is non-nullable and starts at 0.
        migrationBuilder.AddColumn<long>(
            name: "LastResponseSequence",
            table: "native_context_checkpoints",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<long>(
            name: "LastToolSequence",
            table: "native_context_checkpoints",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "OwnerKind",
            table: "model_responses",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<int>(
            name: "DisplayTurnsToKeep",
            table: "context_checkpoints",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<long>(
            name: "LastResponseSequence",
            table: "context_checkpoints",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<long>(
            name: "LastToolSequence",
            table: "context_checkpoints",
            type: "INTEGER",
            nullable: true);

        // The unique constraint on (OwnerKind, OwnerId, Id) gives tool_results an alternate key.
        // The composite foreign key from tool_projections at the end references it, so it must
        // exist before that foreign key is added.
        migrationBuilder.AddUniqueConstraint(
            name: "AK_tool_results_OwnerKind_OwnerId_Id",
            table: "tool_results",
            columns: new[] { "OwnerKind", "OwnerId", "Id" });

        // This is the matching alternate key for model_responses, making each response Id unique
        // together with its owner columns.
        migrationBuilder.AddUniqueConstraint(
            name: "AK_model_responses_OwnerKind_OwnerId_Id",
            table: "model_responses",
            columns: new[] { "OwnerKind", "OwnerId", "Id" });

        // The primary key has to be back on the renamed table before
        // FK_model_responses_model_response_messages_MessageId below can reference
        // model_response_messages.Id.
        migrationBuilder.AddPrimaryKey(
            name: "PK_model_response_messages",
            table: "model_response_messages",
            column: "Id");

        // conversation_turns is created empty, with only a primary key and no foreign keys.
        // ResponseId, ToolResultId and ForkCheckpointId are plain nullable columns that are only
        // indexed below.
        migrationBuilder.CreateTable(
            name: "conversation_turns",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Seq = table.Column<long>(type: "INTEGER", nullable: true),
                ResponseId = table.Column<Guid>(type: "TEXT", nullable: true),
                OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                ContextId = table.Column<string>(type: "TEXT", nullable: true),
                ToolResultId = table.Column<Guid>(type: "TEXT", nullable: true),
                AgentId = table.Column<string>(type: "TEXT", nullable: false),
                Kind = table.Column<int>(type: "INTEGER", nullable: false),
                BranchId = table.Column<string>(type: "TEXT", nullable: false),
                ForkCheckpointId = table.Column<Guid>(type: "TEXT", nullable: true),
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_conversation_turns", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_tool_results_OwnerKind_OwnerId_Feature_ToolId",
            table: "tool_results",
            columns: new[] { "OwnerKind", "OwnerId", "Feature", "ToolId" });

        // Each owner may use a given RunId and InvocationId pair at most once.
        migrationBuilder.CreateIndex(
            name: "IX_tool_results_OwnerKind_OwnerId_RunId_InvocationId",
            table: "tool_results",
            columns: new[] { "OwnerKind", "OwnerId", "RunId", "InvocationId" },
            unique: true);

        // This unique index requires every (OwnerKind, OwnerId, Sequence) triple to be distinct.
        // Because OwnerKind is 0 on every row at this point, each pair of old OriginId and
        // OriginKind values must already be distinct, or creating the index fails.
        migrationBuilder.CreateIndex(
            name: "IX_tool_results_OwnerKind_OwnerId_Sequence",
            table: "tool_results",
            columns: new[] { "OwnerKind", "OwnerId", "Sequence" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_tool_results_PayloadId",
            table: "tool_results",
            column: "PayloadId");

        migrationBuilder.CreateIndex(
            name: "IX_tool_projections_OwnerKind_OwnerId_ToolResultId",
            table: "tool_projections",
            columns: new[] { "OwnerKind", "OwnerId", "ToolResultId" });

        migrationBuilder.CreateIndex(
            name: "IX_model_responses_MessageId",
            table: "model_responses",
            column: "MessageId");

        migrationBuilder.CreateIndex(
            name: "IX_model_responses_OwnerKind_OwnerId_ExecutionContextId",
            table: "model_responses",
            columns: new[] { "OwnerKind", "OwnerId", "ExecutionContextId" });

        migrationBuilder.CreateIndex(
            name: "IX_model_responses_OwnerKind_OwnerId_Sequence",
            table: "model_responses",
            columns: new[] { "OwnerKind", "OwnerId", "Sequence" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_conversation_turns_ForkCheckpointId",
            table: "conversation_turns",
            column: "ForkCheckpointId");

        migrationBuilder.CreateIndex(
            name: "IX_conversation_turns_OwnerKind_OwnerId_ResponseId",
            table: "conversation_turns",
            columns: new[] { "OwnerKind", "OwnerId", "ResponseId" });

        // Seq must be unique within each owner. The index is also what orders turn lookups by
        // owner and sequence.
        migrationBuilder.CreateIndex(
            name: "IX_conversation_turns_OwnerKind_OwnerId_Seq",
            table: "conversation_turns",
            columns: new[] { "OwnerKind", "OwnerId", "Seq" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_conversation_turns_OwnerKind_OwnerId_ToolResultId",
            table: "conversation_turns",
            columns: new[] { "OwnerKind", "OwnerId", "ToolResultId" });

        // Restrict refuses deleting an execution_contexts row while a model response still
        // references it. The principal columns (OwnerKind, OwnerId, Id) must form a key on
        // execution_contexts for this constraint to be created.
        migrationBuilder.AddForeignKey(
            name: "FK_model_responses_execution_contexts_OwnerKind_OwnerId_ExecutionContextId",
            table: "model_responses",
            columns: new[] { "OwnerKind", "OwnerId", "ExecutionContextId" },
            principalTable: "execution_contexts",
            principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
            onDelete: ReferentialAction.Restrict);

        // The message link now targets the restored model_response_messages key from above instead
        // of chat_messages.
        migrationBuilder.AddForeignKey(
            name: "FK_model_responses_model_response_messages_MessageId",
            table: "model_responses",
            column: "MessageId",
            principalTable: "model_response_messages",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        // This foreign key references the alternate key AK_tool_results_OwnerKind_OwnerId_Id added
        // earlier, so a projection can only point at a tool result belonging to the same owner.
        migrationBuilder.AddForeignKey(
            name: "FK_tool_projections_tool_results_OwnerKind_OwnerId_ToolResultId",
            table: "tool_projections",
            columns: new[] { "OwnerKind", "OwnerId", "ToolResultId" },
            principalTable: "tool_results",
            principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
            onDelete: ReferentialAction.Restrict);

        // The foreign key matches the owner columns against conversation_owners (Kind, Id). Every
        // tool_results row, each now carrying OwnerKind 0, must have a conversation_owners row
        // with that Kind and Id, and Restrict blocks deleting an owner that still has tool
        // results.
        migrationBuilder.AddForeignKey(
            name: "FK_tool_results_conversation_owners_OwnerKind_OwnerId",
            table: "tool_results",
            columns: new[] { "OwnerKind", "OwnerId" },
            principalTable: "conversation_owners",
            principalColumns: new[] { "Kind", "Id" },
            onDelete: ReferentialAction.Restrict);
    }
}
