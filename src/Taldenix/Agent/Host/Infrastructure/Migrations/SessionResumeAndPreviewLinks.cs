/*
 * Removes the two migration journal tables, swaps sessions.QueuePaused for WorkspaceBlocked and
 * conversation_messages.Delivery for AnsweredByUser, adds columns to sessions, projects,
 * preview_records, history_nodes and conversation_owners, and creates session_resume and
 * worker_turn_preview_links. The swapped columns are not converted: old values are dropped and
 * every existing row gets the new column's default. Down runs the inverse and rebuilds the journal
 * tables with their keys and indexes, but they come back empty and the swapped columns return
 * holding only defaults. session_resume rows depend on conversation_owners through the composite
 * (Kind, Id) key, so an owner must exist before it can have one.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Drops the migration journal and creates session_resume, worker_turn_preview_links and the owner columns that WorkerSessionStatus finds.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261014202015_SessionResumeAndPreviewLinks")]
    public class SessionResumeAndPreviewLinks : Migration
    {
        /// <summary>Tables this step rebuilds take their shape from the next migration's model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new Taldenix.Agent.Host.Core.Session.Store.Migrations.WorkerSessionStatus().TargetModel;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The child table goes first because its OperationId refers to migration_journal, so
            // the parent is never dropped while another table still references it.
            migrationBuilder.DropTable(
                name: "migration_journal_originals");

            migrationBuilder.DropTable(
                name: "migration_journal");

            // QueuePaused values are lost here, not carried over; every existing session starts
            // with WorkspaceBlocked false.
            migrationBuilder.DropColumn(
                name: "QueuePaused",
                table: "sessions");

            migrationBuilder.AddColumn<bool>(
                name: "WorkspaceBlocked",
                table: "sessions",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Delivery values are likewise discarded; every existing message starts with
            // AnsweredByUser false, whatever its delivery was.
            migrationBuilder.DropColumn(
                name: "Delivery",
                table: "conversation_messages");

            migrationBuilder.AddColumn<bool>(
                name: "AnsweredByUser",
                table: "conversation_messages",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing sessions carry no workspace error until one is written.
            migrationBuilder.AddColumn<string>(
                name: "WorkspaceError",
                table: "sessions",
                type: "TEXT",
                nullable: true);

            // Both project counters start at 0 for existing projects; the non-null default is what
            // lets a NOT NULL column be added to a table that already has rows.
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

            migrationBuilder.AddColumn<string>(
                name: "SnapshotPath",
                table: "preview_records",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourcePath",
                table: "preview_records",
                type: "TEXT",
                nullable: true);

            // Nullable, so existing history nodes have no Peer.
            migrationBuilder.AddColumn<string>(
                name: "Peer",
                table: "history_nodes",
                type: "TEXT",
                nullable: true);

            // LifecycleRevision starts at 0 for every existing owner.
            migrationBuilder.AddColumn<long>(
                name: "LifecycleRevision",
                table: "conversation_owners",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Existing owner rows are filled with 1 here, not the int default 0, so they start in
            // whatever state the mapped Status value 1 denotes.
            migrationBuilder.AddColumn<int>(
                name: "Status",
                table: "conversation_owners",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // session_resume holds only its key: whether a row exists for an owner (Kind, Id) is
            // its whole content, and since the key equals the foreign key there is at most one row
            // per owner.
            migrationBuilder.CreateTable(
                name: "session_resume",
                columns: table => new
                {
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_session_resume", x => new { x.Kind, x.Id });
                    // Cascade means deleting a conversation owner deletes its session_resume row
                    // with it, unlike the Restrict keys on the link table below.
                    table.ForeignKey(
                        name: "FK_session_resume_conversation_owners_Kind_Id",
                        columns: x => new { x.Kind, x.Id },
                        principalTable: "conversation_owners",
                        principalColumns: new[] { "Kind", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });

            // Links are ordered per worker turn: (ResponseId, Position) is the key, so each
            // position in a turn holds one preview, while the same preview may appear in several
            // turns or positions.
            migrationBuilder.CreateTable(
                name: "worker_turn_preview_links",
                columns: table => new
                {
                    ResponseId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    PreviewId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_worker_turn_preview_links", x => new { x.ResponseId, x.Position });
                    // Restrict on both foreign keys: a worker turn or preview record cannot be
                    // deleted while a link row still refers to it, so links must be removed first.
                    table.ForeignKey(
                        name: "FK_worker_turn_preview_links_background_worker_turns_ResponseId",
                        column: x => x.ResponseId,
                        principalTable: "background_worker_turns",
                        principalColumn: "ResponseId",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_worker_turn_preview_links_preview_records_PreviewId",
                        column: x => x.PreviewId,
                        principalTable: "preview_records",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // State leads the index, so it serves lookups by State alone or by State and PluginId
            // together, but not by PluginId alone.
            migrationBuilder.CreateIndex(
                name: "IX_human_questions_State_PluginId",
                table: "human_questions",
                columns: new[] { "State", "PluginId" });

            // PreviewId is not part of the primary key, so without this index finding the links of
            // one preview, including the Restrict check when deleting a preview, would scan the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_worker_turn_preview_links_PreviewId",
                table: "worker_turn_preview_links",
                column: "PreviewId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The new tables are dropped first, before conversation_owners and preview_records,
            // which they reference, are altered further down.
            migrationBuilder.DropTable(
                name: "session_resume");

            migrationBuilder.DropTable(
                name: "worker_turn_preview_links");

            migrationBuilder.DropIndex(
                name: "IX_human_questions_State_PluginId",
                table: "human_questions");

            migrationBuilder.DropColumn(
                name: "WorkspaceError",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "NextPromptSequence",
                table: "projects");

            migrationBuilder.DropColumn(
                name: "QueueRevision",
                table: "projects");

            migrationBuilder.DropColumn(
                name: "SnapshotPath",
                table: "preview_records");

            migrationBuilder.DropColumn(
                name: "SourcePath",
                table: "preview_records");

            migrationBuilder.DropColumn(
                name: "Peer",
                table: "history_nodes");

            migrationBuilder.DropColumn(
                name: "LifecycleRevision",
                table: "conversation_owners");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "conversation_owners");

            // WorkspaceBlocked is dropped and QueuePaused re-added as false, so any blocked state
            // recorded since Up is lost rather than mapped back.
            migrationBuilder.DropColumn(
                name: "WorkspaceBlocked",
                table: "sessions");

            migrationBuilder.AddColumn<bool>(
                name: "QueuePaused",
                table: "sessions",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.DropColumn(
                name: "AnsweredByUser",
                table: "conversation_messages");

            // Delivery returns as 0 for every message, whatever AnsweredByUser held.
            migrationBuilder.AddColumn<int>(
                name: "Delivery",
                table: "conversation_messages",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The journal is recreated empty; the rows Up discarded cannot be restored.
            migrationBuilder.CreateTable(
                name: "migration_journal",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Attempt = table.Column<int>(type: "INTEGER", nullable: false),
                    Cohort = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionsExisted = table.Column<bool>(type: "INTEGER", nullable: true),
                    ConnectionsPath = table.Column<string>(type: "TEXT", nullable: true),
                    ConnectionsSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    Diagnostic = table.Column<string>(type: "TEXT", nullable: true),
                    State = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_migration_journal", x => x.Id);
                });

            // Created after migration_journal because its OperationId foreign key refers to that
            // table.
            migrationBuilder.CreateTable(
                name: "migration_journal_originals",
                columns: table => new
                {
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Column = table.Column<string>(type: "TEXT", nullable: false),
                    RowId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FormatKind = table.Column<string>(type: "TEXT", nullable: true),
                    FormatVersion = table.Column<int>(type: "INTEGER", nullable: true),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Keyed by operation, column and row, so one original value is kept per column
                    // of each row an operation touched.
                    table.PrimaryKey("PK_migration_journal_originals", x => new { x.OperationId, x.Column, x.RowId });
                    // Restrict: a journal entry cannot be deleted while originals still refer to
                    // it.
                    table.ForeignKey(
                        name: "FK_migration_journal_originals_migration_journal_OperationId",
                        column: x => x.OperationId,
                        principalTable: "migration_journal",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique on (Cohort, Attempt): a cohort can record a given attempt number only once.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_Cohort_Attempt",
                table: "migration_journal",
                columns: new[] { "Cohort", "Attempt" },
                unique: true);

            // Lets the journal be filtered by State without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_State",
                table: "migration_journal",
                column: "State");
        }
    }
}

