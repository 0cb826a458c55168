/*
 * Extends the agent session schema, and Up and Down are exact inverses of each other. Up adds six
 * nullable columns to agent_sessions and four to agent_session_logs. It then creates a child table
 * holding per-source offset records for each log row. Down drops that child table first and then
 * removes every added column in the same order Up created them. The types are pinned with store
 * type names, so the columns are created exactly as INTEGER, TEXT or BLOB.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace Taldenix.Agent.Host.Core.Session.Store.Migrations {
  /// <inheritdoc />
  [DbContext(typeof(global::Taldenix.Agent.Host.Infrastructure.AgentDbContext))]
  [Migration("20261014230424_CommonSessionRecords")]
  public partial class CommonSessionRecords : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) {
      // Every added column is nullable, so existing session rows receive NULL rather than needing
      // a default value, and the migration runs on populated tables without backfilling.
      migrationBuilder.AddColumn<int>(
        name: "AgentPpid",
        table: "agent_sessions",
        type: "INTEGER",
        nullable: true);

      migrationBuilder.AddColumn<string>(
        name: "Call",
        table: "agent_sessions",
        type: "TEXT",
        nullable: true);

      migrationBuilder.AddColumn<string>(
        name: "ClientVersion",
        table: "agent_sessions",
        type: "TEXT",
        nullable: true);

      migrationBuilder.AddColumn<string>(
        name: "Project",
        table: "agent_sessions",
        type: "TEXT",
        nullable: true);

      migrationBuilder.AddColumn<string>(
        name: "Shell",
        table: "agent_sessions",
        type: "TEXT",
        nullable: true);

      migrationBuilder.AddColumn<string>(
        name: "Transport",
        table: "agent_sessions",
        type: "TEXT",
        nullable: true);

      // The log table gets the same nullable treatment: rows written before this migration keep
      // NULL for these four fields.
      migrationBuilder.AddColumn<string>(
        name: "Cwd",
        table: "agent_session_logs",
        type: "TEXT",
        nullable: true);

      migrationBuilder.AddColumn<int>(
        name: "Pid",
        table: "agent_session_logs",
        type: "INTEGER",
        nullable: true);

      migrationBuilder.AddColumn<int>(
        name: "Ppid",
        table: "agent_session_logs",
        type: "INTEGER",
        nullable: true);

      migrationBuilder.AddColumn<string>(
        name: "Ts",
        table: "agent_session_logs",
        type: "TEXT",
        nullable: true);

      // Every column of the new table is non-nullable, so each offset row must carry its source
      // name, end byte, byte count and hash when inserted.
      migrationBuilder.CreateTable(
        name: "agent_session_logs_SourceOffsets",
        columns: table => new {
          AgentSessionLogId = table.Column<long>(type: "INTEGER", nullable: false),
          Source = table.Column<string>(type: "TEXT", nullable: false),
          EndByte = table.Column<long>(type: "INTEGER", nullable: false),
          ByteCount = table.Column<long>(type: "INTEGER", nullable: false),
          Sha256 = table.Column<byte[]>(type: "BLOB", nullable: false)
        },
        constraints: table => {
          // The composite key allows one row per log and source. For example, log 7 may hold rows
          // for two different Source strings, but a second row with log 7 and an existing Source
          // fails the key.
          table.PrimaryKey("PK_agent_session_logs_SourceOffsets", x => new {
            x.AgentSessionLogId,
            x.Source
          });
          // With Cascade, deleting a log row also deletes all its offset rows, so no orphaned
          // offsets remain.
          table.ForeignKey(
            name: "FK_agent_session_logs_SourceOffsets_agent_session_logs_AgentSessionLogId",
            column: x => x.AgentSessionLogId,
            principalTable: "agent_session_logs",
            principalColumn: "Id",
            onDelete: ReferentialAction.Cascade);
        });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) {
      // The child table goes first, which undoes Up in reverse, and its offset data is lost.
      migrationBuilder.DropTable(
        name: "agent_session_logs_SourceOffsets");

      // Dropping these columns discards whatever values they held, so rolling back is lossy for
      // data written after Up.
      migrationBuilder.DropColumn(
        name: "AgentPpid",
        table: "agent_sessions");

      migrationBuilder.DropColumn(
        name: "Call",
        table: "agent_sessions");

      migrationBuilder.DropColumn(
        name: "ClientVersion",
        table: "agent_sessions");

      migrationBuilder.DropColumn(
        name: "Project",
        table: "agent_sessions");

      migrationBuilder.DropColumn(
        name: "Shell",
        table: "agent_sessions");

      migrationBuilder.DropColumn(
        name: "Transport",
        table: "agent_sessions");

      migrationBuilder.DropColumn(
        name: "Cwd",
        table: "agent_session_logs");

      migrationBuilder.DropColumn(
        name: "Pid",
        table: "agent_session_logs");

      migrationBuilder.DropColumn(
        name: "Ppid",
        table: "agent_session_logs");

      // This is the last of the ten columns Up added, leaving both tables in their earlier shape.
      migrationBuilder.DropColumn(
        name: "Ts",
        table: "agent_session_logs");
    }
  }
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
