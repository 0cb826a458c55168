/*
 * Creates the migration journal and its companion table of saved originals. Each journal row
 * records one numbered attempt to move a RoleId from one candidate to another. A row also holds a
 * State, an optional Diagnostic, and optional Connections columns for whether they existed, a path
 * and a Sha256. Each originals row stores the Sha256, and optionally the text and format, of one
 * column value of one row, scoped to the journal operation that saved it. The originals table
 * points at its journal row through a Restrict foreign key, which fixes the order of creation and
 * removal.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>
    /// Creates the migration journal in its first form (one RoleId and candidate pair a row), the
    /// form that MigrationJournalCohorts folds into cohorts.
    /// </summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260930144956_MigrationJournal")]
    public class MigrationJournal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "migration_journal",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Attempt = table.Column<int>(type: "INTEGER", nullable: false),
                    RoleId = table.Column<string>(type: "TEXT", nullable: false),
                    FromCandidate = table.Column<string>(type: "TEXT", nullable: false),
                    ToCandidate = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionsExisted = table.Column<bool>(type: "INTEGER", nullable: true),
                    ConnectionsPath = table.Column<string>(type: "TEXT", nullable: true),
                    ConnectionsSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    Diagnostic = table.Column<string>(type: "TEXT", nullable: true),
                    State = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_migration_journal", x => x.Id));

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
                    // OperationId is part of the key. The same column of the same row can be saved
                    // once per operation, and once more under each other operation.
                    table.PrimaryKey("PK_migration_journal_originals", x => new { x.OperationId, x.Column, x.RowId });
                    // With Restrict, a journal row cannot be deleted while originals rows still
                    // point at it, so the originals must be deleted first.
                    table.ForeignKey(
                        name: "FK_migration_journal_originals_migration_journal_OperationId",
                        column: x => x.OperationId,
                        principalTable: "migration_journal",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique, so each RoleId and candidate pair holds each Attempt number once. Recording
            // another try for the same pair needs a new Attempt value.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_RoleId_FromCandidate_ToCandidate_Attempt",
                table: "migration_journal",
                columns: new[] { "RoleId", "FromCandidate", "ToCandidate", "Attempt" },
                unique: true);

            // Non-unique, so one role can have any number of rows in the same State.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_RoleId_State",
                table: "migration_journal",
                columns: new[] { "RoleId", "State" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The originals table is dropped first because its foreign key references
            // migration_journal. With foreign keys enforced, SQLite deletes a parent table's rows
            // when dropping it, and the Restrict key rejects that while originals remain.
            migrationBuilder.DropTable(name: "migration_journal_originals");
            migrationBuilder.DropTable(name: "migration_journal");
        }
    }
}
