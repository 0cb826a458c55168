#pragma warning disable CA1861
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Taldenix.Agent.Host.Core.Session.Store.Migrations
{
    /// <inheritdoc />
    public partial class CommonSessionRecords : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_background_worker_turns_sessions_WorkerId",
                table: "background_worker_turns");

            migrationBuilder.DropForeignKey(
                name: "FK_execution_contexts_sessions_OwnerId",
                table: "execution_contexts");

            migrationBuilder.DropForeignKey(
                name: "FK_input_deliveries_sessions_OwnerId",
                table: "input_deliveries");

            migrationBuilder.DropForeignKey(
                name: "FK_session_resume_sessions_Id",
                table: "session_resume");

            migrationBuilder.DropForeignKey(
                name: "FK_sessions_history_nodes_HeadNodeId",
                table: "sessions");

            migrationBuilder.DropForeignKey(
                name: "FK_sessions_sessions_OriginatingSessionId",
                table: "sessions");

            migrationBuilder.DropForeignKey(
                name: "FK_usage_operations_sessions_OwnerId",
                table: "usage_operations");

            migrationBuilder.DropPrimaryKey(
                name: "PK_usage_receipts",
                table: "usage_receipts");

            migrationBuilder.DropPrimaryKey(
                name: "PK_usage_operations",
                table: "usage_operations");

            migrationBuilder.DropIndex(
                name: "IX_sessions_HeadNodeId",
                table: "sessions");

            migrationBuilder.DropIndex(
                name: "IX_sessions_OriginatingSessionId",
                table: "sessions");

            migrationBuilder.DropIndex(
                name: "IX_sessions_WorkerSequence",
                table: "sessions");

            migrationBuilder.DropPrimaryKey(
                name: "PK_session_resume",
                table: "session_resume");

            migrationBuilder.DropIndex(
                name: "IX_prompt_queue_OwnerId_Sequence",
                table: "prompt_queue");

            migrationBuilder.DropUniqueConstraint(
                name: "AK_input_deliveries_OwnerId_Id",
                table: "input_deliveries");

            migrationBuilder.DropIndex(
                name: "IX_input_deliveries_OwnerId_Sequence",
                table: "input_deliveries");

            migrationBuilder.DropUniqueConstraint(
                name: "AK_execution_contexts_OwnerId_Id",
                table: "execution_contexts");

            migrationBuilder.DropIndex(
                name: "IX_execution_contexts_OwnerId_Sequence",
                table: "execution_contexts");

            migrationBuilder.DropIndex(
                name: "IX_conversation_messages_SenderId_QuestionState_WaitForReply",
                table: "conversation_messages");

            migrationBuilder.DropIndex(
                name: "IX_conversation_messages_SenderId_RunId_InvocationId",
                table: "conversation_messages");

            migrationBuilder.DropIndex(
                name: "IX_context_prompt_originals_OwnerId",
                table: "context_prompt_originals");

            migrationBuilder.DropIndex(
                name: "IX_context_media_OwnerId",
                table: "context_media");

            migrationBuilder.DropColumn(
                name: "ActivitySequence",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "ContextSelectionRevision",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "CurrentContextId",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "HasUnmeasuredUsageHistory",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "HeadNodeId",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "LifecycleRevision",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "OriginatingSessionId",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "OwnerPluginId",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "UsageHistoryInitialized",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "WorkerConfiguration",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "WorkerSequence",
                table: "sessions");

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "usage_receipts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "usage_operations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "tool_projections",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "Kind",
                table: "session_resume",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "prompt_queue",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<long>(
                name: "NextPromptSequence",
                table: "projects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<long>(
                name: "QueueRevision",
                table: "projects",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "input_deliveries",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "execution_contexts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "context_prompt_originals",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "context_media",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddPrimaryKey(
                name: "PK_usage_receipts",
                table: "usage_receipts",
                columns: ["OwnerKind", "OwnerId", "OperationId", "RequestId"]);

            migrationBuilder.AddPrimaryKey(
                name: "PK_usage_operations",
                table: "usage_operations",
                columns: ["OwnerKind", "OwnerId", "Id"]);

            migrationBuilder.AddUniqueConstraint(
                name: "AK_sessions_ProjectId_Id",
                table: "sessions",
                columns: ["ProjectId", "Id"]);

            migrationBuilder.AddPrimaryKey(
                name: "PK_session_resume",
                table: "session_resume",
                columns: ["Kind", "Id"]);

            migrationBuilder.AddUniqueConstraint(
                name: "AK_input_deliveries_OwnerKind_OwnerId_Id",
                table: "input_deliveries",
                columns: ["OwnerKind", "OwnerId", "Id"]);

            migrationBuilder.AddUniqueConstraint(
                name: "AK_execution_contexts_OwnerKind_OwnerId_Id",
                table: "execution_contexts",
                columns: ["OwnerKind", "OwnerId", "Id"]);

            migrationBuilder.CreateTable(
                name: "conversation_owners",
                columns: table => new
                {
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActivitySequence = table.Column<long>(type: "INTEGER", nullable: false),
                    ContextSelectionRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    CurrentContextId = table.Column<Guid>(type: "TEXT", nullable: true),
                    HasUnmeasuredUsageHistory = table.Column<bool>(type: "INTEGER", nullable: false),
                    HeadNodeId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LifecycleRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    UsageHistoryInitialized = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_conversation_owners", x => new { x.Kind, x.Id });
                    table.ForeignKey(
                        name: "FK_conversation_owners_history_nodes_HeadNodeId",
                        column: x => x.HeadNodeId,
                        principalTable: "history_nodes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            migrationBuilder.CreateTable(
                name: "background_workers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkerConfiguration = table.Column<string>(type: "TEXT", nullable: false),
                    ContextSelectionRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    LifecycleRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    OriginatingSessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerKind = table.Column<int>(type: "INTEGER", nullable: false),
                    OwnerPluginId = table.Column<string>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    ActivitySequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Status = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_background_workers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_background_workers_projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_background_workers_projects_ProjectId_OriginatingSessionId",
                        columns: x => new { x.ProjectId, x.OriginatingSessionId },
                        principalTable: "sessions",
                        principalColumns: ["ProjectId", "Id"],
                        onDelete: ReferentialAction.Restrict);
                    table.UniqueConstraint("AK_background_workers_ProjectId_Id", x => new { x.ProjectId, x.Id });
                });

            migrationBuilder.CreateIndex(
                name: "IX_tool_projections_OwnerKind_OwnerId_ExecutionContextId",
                table: "tool_projections",
                columns: ["OwnerKind", "OwnerId", "ExecutionContextId"]);

            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_OwnerKind_OwnerId_PromptId",
                table: "prompt_queue",
                columns: ["OwnerKind", "OwnerId", "PromptId"]);

            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_OwnerKind_OwnerId_Sequence",
                table: "prompt_queue",
                columns: ["OwnerKind", "OwnerId", "Sequence"],
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_input_deliveries_OwnerKind_OwnerId_Sequence",
                table: "input_deliveries",
                columns: ["OwnerKind", "OwnerId", "Sequence"],
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_execution_contexts_OwnerKind_OwnerId_Sequence",
                table: "execution_contexts",
                columns: ["OwnerKind", "OwnerId", "Sequence"],
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_conversation_messages_SenderKind_SenderId_QuestionState_WaitForReply",
                table: "conversation_messages",
                columns: ["SenderKind", "SenderId", "QuestionState", "WaitForReply"]);

            migrationBuilder.CreateIndex(
                name: "IX_conversation_messages_SenderKind_SenderId_RunId_InvocationId",
                table: "conversation_messages",
                columns: ["SenderKind", "SenderId", "RunId", "InvocationId"],
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_context_prompt_originals_OwnerKind_OwnerId",
                table: "context_prompt_originals",
                columns: ["OwnerKind", "OwnerId"]);

            migrationBuilder.CreateIndex(
                name: "IX_context_media_OwnerKind_OwnerId",
                table: "context_media",
                columns: ["OwnerKind", "OwnerId"]);

            migrationBuilder.CreateIndex(
                name: "IX_background_workers_OwnerKind_Id",
                table: "background_workers",
                columns: ["OwnerKind", "Id"]);

            migrationBuilder.CreateIndex(
                name: "IX_background_workers_ProjectId_OriginatingSessionId",
                table: "background_workers",
                columns: ["ProjectId", "OriginatingSessionId"]);

            migrationBuilder.CreateIndex(
                name: "IX_background_workers_Sequence",
                table: "background_workers",
                column: "Sequence",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_conversation_owners_HeadNodeId",
                table: "conversation_owners",
                column: "HeadNodeId");

            migrationBuilder.CreateIndex(
                name: "IX_conversation_owners_Kind_Id_CurrentContextId",
                table: "conversation_owners",
                columns: ["Kind", "Id", "CurrentContextId"]);

            migrationBuilder.AddForeignKey(
                name: "FK_background_worker_turns_background_workers_WorkerId",
                table: "background_worker_turns",
                column: "WorkerId",
                principalTable: "background_workers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_execution_contexts_conversation_owners_OwnerKind_OwnerId",
                table: "execution_contexts",
                columns: ["OwnerKind", "OwnerId"],
                principalTable: "conversation_owners",
                principalColumns: ["Kind", "Id"],
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_input_deliveries_conversation_owners_OwnerKind_OwnerId",
                table: "input_deliveries",
                columns: ["OwnerKind", "OwnerId"],
                principalTable: "conversation_owners",
                principalColumns: ["Kind", "Id"],
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_prompt_queue_input_deliveries_OwnerKind_OwnerId_PromptId",
                table: "prompt_queue",
                columns: ["OwnerKind", "OwnerId", "PromptId"],
                principalTable: "input_deliveries",
                principalColumns: ["OwnerKind", "OwnerId", "Id"],
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_session_resume_conversation_owners_Kind_Id",
                table: "session_resume",
                columns: ["Kind", "Id"],
                principalTable: "conversation_owners",
                principalColumns: ["Kind", "Id"],
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_tool_projections_execution_contexts_OwnerKind_OwnerId_ExecutionContextId",
                table: "tool_projections",
                columns: ["OwnerKind", "OwnerId", "ExecutionContextId"],
                principalTable: "execution_contexts",
                principalColumns: ["OwnerKind", "OwnerId", "Id"],
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_usage_operations_conversation_owners_OwnerKind_OwnerId",
                table: "usage_operations",
                columns: ["OwnerKind", "OwnerId"],
                principalTable: "conversation_owners",
                principalColumns: ["Kind", "Id"],
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_usage_receipts_usage_operations_OwnerKind_OwnerId_OperationId",
                table: "usage_receipts",
                columns: ["OwnerKind", "OwnerId", "OperationId"],
                principalTable: "usage_operations",
                principalColumns: ["OwnerKind", "OwnerId", "Id"],
                onDelete: ReferentialAction.Restrict);
        }
    }
}
