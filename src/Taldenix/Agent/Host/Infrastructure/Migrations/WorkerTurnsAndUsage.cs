/*
 * Moves per-run data off background_workers into a new background_worker_turns table, one row per
 * numbered turn, and creates usage_operations and usage_receipts, keyed under conversation owners,
 * for usage records with token counts. It also adds request tracking columns to tool_results, a
 * source session id to sessions, pre-continuation text columns to four checkpoint and response
 * tables, and two usage flags to conversation_owners. Up drops the old background_workers columns
 * without copying them into turns, so their data is lost; Down drops the new tables and columns
 * and re-adds the old ones empty or at defaults. Rows must be deleted receipts first, then
 * operations, then owners, since each link is Restrict.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Creates background_worker_turns and the usage tables, and the tool request columns, that InferencePayloadFormats finds.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260930111820_WorkerTurnsAndUsage")]
    public class WorkerTurnsAndUsage : Migration
    {
        /// <summary>Tables this step rebuilds take their shape from the next migration's model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new InferencePayloadFormats().TargetModel;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index goes before the column it covers, because a column still named in an index
            // cannot be dropped.
            migrationBuilder.DropIndex(
                name: "IX_background_workers_ResponseMessageId",
                table: "background_workers");

            // These five columns are discarded, not moved: background_worker_turns is created
            // empty below, so existing workers start with no turns.
            migrationBuilder.DropColumn(
                name: "CompletionDigest",
                table: "background_workers");

            migrationBuilder.DropColumn(
                name: "Ended",
                table: "background_workers");

            migrationBuilder.DropColumn(
                name: "Outcome",
                table: "background_workers");

            migrationBuilder.DropColumn(
                name: "ResponseMessageId",
                table: "background_workers");

            migrationBuilder.DropColumn(
                name: "Started",
                table: "background_workers");

            // Request times are kept as tick counts in nullable columns, so existing tool results
            // keep NULL.
            migrationBuilder.AddColumn<long>(
                name: "RequestCreatedTicks",
                table: "tool_results",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "RequestDeadlineTicks",
                table: "tool_results",
                type: "INTEGER",
                nullable: true);

            // Non-null with default 0, so every existing tool result gets state 0.
            migrationBuilder.AddColumn<int>(
                name: "RequestState",
                table: "tool_results",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Nullable, so existing sessions have no source session.
            migrationBuilder.AddColumn<Guid>(
                name: "SourceSessionId",
                table: "sessions",
                type: "TEXT",
                nullable: true);

            // Four tables gain a nullable PreContinuationMigration text column here and below;
            // existing rows keep NULL.
            migrationBuilder.AddColumn<string>(
                name: "PreContinuationMigrationContext",
                table: "native_context_checkpoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PreContinuationMigrationMessage",
                table: "model_responses",
                type: "TEXT",
                nullable: true);

            // Both usage flags start false for every existing owner; the non-null default is what
            // allows adding them to a populated table.
            migrationBuilder.AddColumn<bool>(
                name: "HasUnmeasuredUsageHistory",
                table: "conversation_owners",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "UsageHistoryInitialized",
                table: "conversation_owners",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "PreContinuationMigrationProposal",
                table: "context_replacements",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PreContinuationMigrationContext",
                table: "context_checkpoints",
                type: "TEXT",
                nullable: true);

            // One row per turn, keyed by ResponseId; Number orders turns within a worker, and the
            // unique index at the end keeps it unique per worker.
            migrationBuilder.CreateTable(
                name: "background_worker_turns",
                columns: table => new
                {
                    ResponseId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompletionDigest = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<long>(type: "INTEGER", nullable: false),
                    Ended = table.Column<long>(type: "INTEGER", nullable: true),
                    Number = table.Column<long>(type: "INTEGER", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: true),
                    Prompt = table.Column<string>(type: "TEXT", nullable: false),
                    Started = table.Column<long>(type: "INTEGER", nullable: true),
                    WorkerId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_background_worker_turns", x => x.ResponseId);
                    // Restrict: a background worker with turns cannot be deleted until its turns
                    // are removed.
                    table.ForeignKey(
                        name: "FK_background_worker_turns_background_workers_WorkerId",
                        column: x => x.WorkerId,
                        principalTable: "background_workers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Operations are scoped to one owner: with the key (OwnerKind, OwnerId, Id) the same
            // operation Id may recur under different owners.
            migrationBuilder.CreateTable(
                name: "usage_operations",
                columns: table => new
                {
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Complete = table.Column<bool>(type: "INTEGER", nullable: false),
                    Conflict = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    ExecutionContextId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Native = table.Column<bool>(type: "INTEGER", nullable: false),
                    ParentRunId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Purpose = table.Column<int>(type: "INTEGER", nullable: false),
                    Route = table.Column<string>(type: "TEXT", nullable: false),
                    Settled = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_usage_operations", x => new { x.OwnerKind, x.OwnerId, x.Id });
                    // OwnerKind and OwnerId together must match the composite (Kind, Id) key of
                    // conversation_owners; Restrict blocks deleting an owner that still has
                    // operations.
                    table.ForeignKey(
                        name: "FK_usage_operations_conversation_owners_OwnerKind_OwnerId",
                        columns: x => new { x.OwnerKind, x.OwnerId },
                        principalTable: "conversation_owners",
                        principalColumns: new[] { "Kind", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Receipt keys extend the operation key with RequestId, so an operation holds at most
            // one receipt per request id; token counts are nullable where no figure was recorded.
            migrationBuilder.CreateTable(
                name: "usage_receipts",
                columns: table => new
                {
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RequestId = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    InputTokens = table.Column<long>(type: "INTEGER", nullable: true),
                    OutputTokens = table.Column<long>(type: "INTEGER", nullable: true),
                    Route = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalTokens = table.Column<long>(type: "INTEGER", nullable: true),
                    UpdatedTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_usage_receipts", x => new { x.OwnerKind, x.OwnerId, x.OperationId, x.RequestId });
                    // The three-column foreign key must match owner and operation together, so a
                    // receipt cannot point at an operation of another owner.
                    table.ForeignKey(
                        name: "FK_usage_receipts_usage_operations_OwnerKind_OwnerId_OperationId",
                        columns: x => new { x.OwnerKind, x.OwnerId, x.OperationId },
                        principalTable: "usage_operations",
                        principalColumns: new[] { "OwnerKind", "OwnerId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });

            // Example: worker W may have turns numbered 1, 2 and 3, but a second row with WorkerId
            // W and Number 2 is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_background_worker_turns_WorkerId_Number",
                table: "background_worker_turns",
                columns: new[] { "WorkerId", "Number" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Turn rows are discarded here; their fields are not copied back into the
            // background_workers columns re-added below.
            migrationBuilder.DropTable(
                name: "background_worker_turns");

            // usage_receipts goes before usage_operations because its foreign key refers to that
            // table.
            migrationBuilder.DropTable(
                name: "usage_receipts");

            migrationBuilder.DropTable(
                name: "usage_operations");

            // Each column Up added is dropped with its values, so request states, flags and
            // pre-continuation text written since Up are lost.
            migrationBuilder.DropColumn(
                name: "RequestCreatedTicks",
                table: "tool_results");

            migrationBuilder.DropColumn(
                name: "RequestDeadlineTicks",
                table: "tool_results");

            migrationBuilder.DropColumn(
                name: "RequestState",
                table: "tool_results");

            migrationBuilder.DropColumn(
                name: "SourceSessionId",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "PreContinuationMigrationContext",
                table: "native_context_checkpoints");

            migrationBuilder.DropColumn(
                name: "PreContinuationMigrationMessage",
                table: "model_responses");

            migrationBuilder.DropColumn(
                name: "HasUnmeasuredUsageHistory",
                table: "conversation_owners");

            migrationBuilder.DropColumn(
                name: "UsageHistoryInitialized",
                table: "conversation_owners");

            migrationBuilder.DropColumn(
                name: "PreContinuationMigrationProposal",
                table: "context_replacements");

            migrationBuilder.DropColumn(
                name: "PreContinuationMigrationContext",
                table: "context_checkpoints");

            // The old columns come back empty: the nullable ones as NULL for every worker, so
            // values from before Up are not recovered.
            migrationBuilder.AddColumn<string>(
                name: "CompletionDigest",
                table: "background_workers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "Ended",
                table: "background_workers",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Outcome",
                table: "background_workers",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ResponseMessageId",
                table: "background_workers",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.AddColumn<long>(
                name: "Started",
                table: "background_workers",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_background_workers_ResponseMessageId",
                table: "background_workers",
                column: "ResponseMessageId",
                unique: true);
        }
    }
}

