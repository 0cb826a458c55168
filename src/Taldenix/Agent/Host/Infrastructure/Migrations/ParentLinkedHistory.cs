/*
 * Reshapes the schema so that conversation history becomes a tree of parent-linked nodes. Up first
 * strips the owner-scoped keys, indexes and foreign keys on model responses and tool results. It
 * drops the conversation turns table and the checkpoint sequence columns, then renames the message
 * table and the owner columns. Next it adds head-node pointers to owners and checkpoints and
 * creates the fork boundary and history node tables. Last, it wires the new references with
 * restrict-on-delete foreign keys. Order matters: constraints come off before the keys and columns
 * they use, and each foreign key is added only after its principal table exists.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations;

[DbContext(typeof(AgentDbContext))]
[Migration("20261002185007_ParentLinkedHistory")]
public partial class ParentLinkedHistory : Migration
{
    /// <summary>
    /// Runs as one ordered script, and each step assumes the ones above it have already run. Moving
    /// a step can make a drop hit an object that is still referenced, or make an add target a table
    /// that does not exist yet.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // These foreign keys are dropped first because several depend on keys and columns removed
        // below, and a key cannot be dropped while a foreign key still references it.
        migrationBuilder.DropForeignKey(
            name: "FK_model_responses_execution_contexts_OwnerKind_OwnerId_ExecutionContextId",
            table: "model_responses");

        migrationBuilder.DropForeignKey(
            name: "FK_model_responses_model_response_messages_MessageId",
            table: "model_responses");

        migrationBuilder.DropForeignKey(
            name: "FK_tool_projections_tool_results_OwnerKind_OwnerId_ToolResultId",
            table: "tool_projections");

        migrationBuilder.DropForeignKey(
            name: "FK_tool_results_conversation_owners_OwnerKind_OwnerId",
            table: "tool_results");

        // The turns table is dropped outright, so its rows are lost; nothing below copies them
        // into the new node table.
        migrationBuilder.DropTable(
            name: "conversation_turns");

        // Removing this alternate key only works once the composite tool projection foreign key
        // above is gone. It also has to be removed before OwnerKind, one of its columns, is
        // dropped.
        migrationBuilder.DropUniqueConstraint(
            name: "AK_tool_results_OwnerKind_OwnerId_Id",
            table: "tool_results");

        // Every index that uses OwnerKind, OwnerId or Sequence is dropped before those columns are
        // dropped or renamed. Several come back further down under origin-based or owner-free
        // column sets.
        migrationBuilder.DropIndex(
            name: "IX_tool_results_OwnerKind_OwnerId_Feature_ToolId",
            table: "tool_results");

        migrationBuilder.DropIndex(
            name: "IX_tool_results_OwnerKind_OwnerId_RunId_InvocationId",
            table: "tool_results");

        migrationBuilder.DropIndex(
            name: "IX_tool_results_OwnerKind_OwnerId_Sequence",
            table: "tool_results");

        // PayloadId keeps an index, but it is dropped here and recreated as unique further down.
        migrationBuilder.DropIndex(
            name: "IX_tool_results_PayloadId",
            table: "tool_results");

        migrationBuilder.DropIndex(
            name: "IX_tool_projections_OwnerKind_OwnerId_ToolResultId",
            table: "tool_projections");

        // Same pattern as for tool_results: the owner-scoped alternate key and indexes go before
        // OwnerKind is dropped and Sequence and OwnerId are renamed.
        migrationBuilder.DropUniqueConstraint(
            name: "AK_model_responses_OwnerKind_OwnerId_Id",
            table: "model_responses");

        migrationBuilder.DropIndex(
            name: "IX_model_responses_MessageId",
            table: "model_responses");

        migrationBuilder.DropIndex(
            name: "IX_model_responses_OwnerKind_OwnerId_ExecutionContextId",
            table: "model_responses");

        migrationBuilder.DropIndex(
            name: "IX_model_responses_OwnerKind_OwnerId_Sequence",
            table: "model_responses");

        // The primary key is dropped before the rename and added back under the new table's name,
        // so the key name follows the table. The MessageId foreign key that relied on it was
        // already dropped above.
        migrationBuilder.DropPrimaryKey(
            name: "PK_model_response_messages",
            table: "model_response_messages");

        // Dropping OwnerKind discards its values; only OwnerId survives, renamed to OriginId
        // below.
        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "tool_results");

        // The three sequence-tracking columns are removed from both checkpoint tables along with
        // their data. The HeadNodeId column added later starts out null for existing checkpoints.
        migrationBuilder.DropColumn(
            name: "DisplayTurnsToKeep",
            table: "native_context_checkpoints");

        migrationBuilder.DropColumn(
            name: "LastResponseSequence",
            table: "native_context_checkpoints");

        migrationBuilder.DropColumn(
            name: "LastToolSequence",
            table: "native_context_checkpoints");

        migrationBuilder.DropColumn(
            name: "OwnerKind",
            table: "model_responses");

        migrationBuilder.DropColumn(
            name: "DisplayTurnsToKeep",
            table: "context_checkpoints");

        migrationBuilder.DropColumn(
            name: "LastResponseSequence",
            table: "context_checkpoints");

        migrationBuilder.DropColumn(
            name: "LastToolSequence",
            table: "context_checkpoints");

        migrationBuilder.RenameTable(
            name: "model_response_messages",
            newName: "chat_messages");

        // RenameColumn only changes the name, so the existing values of Sequence and OwnerId stay
        // in each row under OriginKind and OriginId.
        migrationBuilder.RenameColumn(
            name: "Sequence",
            table: "tool_results",
            newName: "OriginKind");

        migrationBuilder.RenameColumn(
            name: "OwnerId",
            table: "tool_results",
            newName: "OriginId");

        migrationBuilder.RenameColumn(
            name: "Sequence",
            table: "model_responses",
            newName: "OriginKind");

        migrationBuilder.RenameColumn(
            name: "OwnerId",
            table: "model_responses",
            newName: "OriginId");

        // HeadNodeId is nullable so that existing checkpoint rows, which have no history node yet,
        // can keep a null head.
        migrationBuilder.AddColumn<Guid>(
            name: "HeadNodeId",
            table: "native_context_checkpoints",
            type: "TEXT",
            nullable: true);

        // SourceContextId is nullable and gets no foreign key or index in this migration, so the
        // database does not check that it names an existing context.
        migrationBuilder.AddColumn<Guid>(
            name: "SourceContextId",
            table: "execution_contexts",
            type: "TEXT",
            nullable: true);

        // ActivitySequence is required, so existing owner rows are filled with the default. For
        // example, an owner present before the migration reads back with ActivitySequence 0 and a
        // null HeadNodeId.
        migrationBuilder.AddColumn<long>(
            name: "ActivitySequence",
            table: "conversation_owners",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0L);

        migrationBuilder.AddColumn<Guid>(
            name: "HeadNodeId",
            table: "conversation_owners",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "HeadNodeId",
            table: "context_checkpoints",
            type: "TEXT",
            nullable: true);

        // The key is re-added on Id alone, and the message foreign keys from model_responses and
        // history_nodes below point at it.
        migrationBuilder.AddPrimaryKey(
            name: "PK_chat_messages",
            table: "chat_messages",
            column: "Id");

        // fork_boundaries is created before history_nodes because the nodes table references it.
        // Its own HeadNodeId link back to history_nodes can only be added at the end, once that
        // table exists.
        migrationBuilder.CreateTable(
            name: "fork_boundaries",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ContextDeltaId = table.Column<Guid>(type: "TEXT", nullable: false),
                OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", nullable: false),
                Role = table.Column<int>(type: "INTEGER", nullable: false),
                HeadNodeId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_fork_boundaries", x => x.Id);
                // Restrict means a context delta cannot be deleted while any boundary still points
                // at it.
                table.ForeignKey(
                    name: "FK_fork_boundaries_context_deltas_ContextDeltaId",
                    column: x => x.ContextDeltaId,
                    principalTable: "context_deltas",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Each node can point at a message, response, tool result or boundary. The unique indexes
        // below let each of those rows back at most one node.
        migrationBuilder.CreateTable(
            name: "history_nodes",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                Depth = table.Column<int>(type: "INTEGER", nullable: false),
                Anchor = table.Column<Guid>(type: "TEXT", nullable: true),
                Kind = table.Column<int>(type: "INTEGER", nullable: false),
                ContextId = table.Column<Guid>(type: "TEXT", nullable: false),
                OriginKind = table.Column<string>(type: "TEXT", nullable: false),
                OriginId = table.Column<string>(type: "TEXT", nullable: false),
                ModelId = table.Column<string>(type: "TEXT", nullable: true),
                ActivitySequence = table.Column<long>(type: "INTEGER", nullable: true),
                MessageId = table.Column<Guid>(type: "TEXT", nullable: true),
                ResponseId = table.Column<Guid>(type: "TEXT", nullable: true),
                ToolResultId = table.Column<Guid>(type: "TEXT", nullable: true),
                BoundaryId = table.Column<Guid>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_history_nodes", x => x.Id);
                table.ForeignKey(
                    name: "FK_history_nodes_chat_messages_MessageId",
                    column: x => x.MessageId,
                    principalTable: "chat_messages",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_history_nodes_fork_boundaries_BoundaryId",
                    column: x => x.BoundaryId,
                    principalTable: "fork_boundaries",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // Both self-references use Restrict, so a node cannot be deleted while another
                // node names it as parent or anchor. A branch therefore has to be removed from its
                // leaves upward.
                table.ForeignKey(
                    name: "FK_history_nodes_history_nodes_Anchor",
                    column: x => x.Anchor,
                    principalTable: "history_nodes",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_history_nodes_history_nodes_ParentId",
                    column: x => x.ParentId,
                    principalTable: "history_nodes",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_history_nodes_model_responses_ResponseId",
                    column: x => x.ResponseId,
                    principalTable: "model_responses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_history_nodes_tool_results_ToolResultId",
                    column: x => x.ToolResultId,
                    principalTable: "tool_results",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // The tool result indexes come back without owner columns. Feature and ToolId stay a plain
        // lookup index, while RunId and InvocationId become unique across the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_tool_results_Feature_ToolId",
            table: "tool_results",
            columns: new[] { "Feature", "ToolId" });

        // With OriginKind and OriginId leading, this index serves lookups by origin alone and by
        // origin ordered by ActivitySequence. A query filtering only on ActivitySequence cannot
        // seek it.
        migrationBuilder.CreateIndex(
            name: "IX_tool_results_OriginKind_OriginId_ActivitySequence",
            table: "tool_results",
            columns: new[] { "OriginKind", "OriginId", "ActivitySequence" });

        // Two tool results cannot share a PayloadId value, so creating this index fails if
        // existing rows already do.
        migrationBuilder.CreateIndex(
            name: "IX_tool_results_PayloadId",
            table: "tool_results",
            column: "PayloadId",
            unique: true);

        // Creating this unique index fails if existing rows already share a pair, such as two
        // owners that each stored run R with invocation 1. Such duplicates have to be resolved
        // before the migration runs.
        migrationBuilder.CreateIndex(
            name: "IX_tool_results_RunId_InvocationId",
            table: "tool_results",
            columns: new[] { "RunId", "InvocationId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_native_context_checkpoints_HeadNodeId",
            table: "native_context_checkpoints",
            column: "HeadNodeId");

        // Each chat message can back at most one model response.
        migrationBuilder.CreateIndex(
            name: "IX_model_responses_MessageId",
            table: "model_responses",
            column: "MessageId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_model_responses_OriginKind_OriginId",
            table: "model_responses",
            columns: new[] { "OriginKind", "OriginId" });

        migrationBuilder.CreateIndex(
            name: "IX_conversation_owners_HeadNodeId",
            table: "conversation_owners",
            column: "HeadNodeId");

        migrationBuilder.CreateIndex(
            name: "IX_context_checkpoints_HeadNodeId",
            table: "context_checkpoints",
            column: "HeadNodeId");

        migrationBuilder.CreateIndex(
            name: "IX_fork_boundaries_ContextDeltaId",
            table: "fork_boundaries",
            column: "ContextDeltaId");

        migrationBuilder.CreateIndex(
            name: "IX_fork_boundaries_HeadNodeId",
            table: "fork_boundaries",
            column: "HeadNodeId");

        migrationBuilder.CreateIndex(
            name: "IX_history_nodes_Anchor",
            table: "history_nodes",
            column: "Anchor");

        // Together with the message, response and tool result indexes below, this makes each
        // referenced row the payload of at most one history node.
        migrationBuilder.CreateIndex(
            name: "IX_history_nodes_BoundaryId",
            table: "history_nodes",
            column: "BoundaryId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_history_nodes_MessageId",
            table: "history_nodes",
            column: "MessageId",
            unique: true);

        // Mirrors the tool results origin index, so nodes can be found by origin and ordered by
        // activity sequence.
        migrationBuilder.CreateIndex(
            name: "IX_history_nodes_OriginKind_OriginId_ActivitySequence",
            table: "history_nodes",
            columns: new[] { "OriginKind", "OriginId", "ActivitySequence" });

        migrationBuilder.CreateIndex(
            name: "IX_history_nodes_ParentId",
            table: "history_nodes",
            column: "ParentId");

        migrationBuilder.CreateIndex(
            name: "IX_history_nodes_ResponseId",
            table: "history_nodes",
            column: "ResponseId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_history_nodes_ToolResultId",
            table: "history_nodes",
            column: "ToolResultId",
            unique: true);

        // Foreign keys into history_nodes are added last because that table did not exist when the
        // head columns were added. With Restrict, a node that is an owner's or checkpoint's head
        // cannot be deleted.
        migrationBuilder.AddForeignKey(
            name: "FK_context_checkpoints_history_nodes_HeadNodeId",
            table: "context_checkpoints",
            column: "HeadNodeId",
            principalTable: "history_nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_conversation_owners_history_nodes_HeadNodeId",
            table: "conversation_owners",
            column: "HeadNodeId",
            principalTable: "history_nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        // Restores the message link against the renamed table, now targeting its single-column Id
        // key.
        migrationBuilder.AddForeignKey(
            name: "FK_model_responses_chat_messages_MessageId",
            table: "model_responses",
            column: "MessageId",
            principalTable: "chat_messages",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_native_context_checkpoints_history_nodes_HeadNodeId",
            table: "native_context_checkpoints",
            column: "HeadNodeId",
            principalTable: "history_nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        // The tool projection link now targets tool_results.Id alone, replacing the owner-scoped
        // alternate key dropped above.
        migrationBuilder.AddForeignKey(
            name: "FK_tool_projections_tool_results_ToolResultId",
            table: "tool_projections",
            column: "ToolResultId",
            principalTable: "tool_results",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        // This closes the cycle between fork_boundaries and history_nodes, where each can point at
        // the other. That is why one side has to be added after both tables exist.
        migrationBuilder.AddForeignKey(
            name: "FK_fork_boundaries_history_nodes_HeadNodeId",
            table: "fork_boundaries",
            column: "HeadNodeId",
            principalTable: "history_nodes",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }
}
