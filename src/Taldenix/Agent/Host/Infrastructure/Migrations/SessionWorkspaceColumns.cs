/*
 * Adds five columns to sessions, and Down drops the same five. The three non-null columns get
 * defaults so existing sessions are filled in place: CreatedWorkspaces and ReadGrants start as the
 * text [], HistoryStart as 0, while ClearedContextSequence and ProjectStopOwnerId stay NULL.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Adds the session columns that CommonSessionRecords finds.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261014230423_SessionWorkspaceColumns")]
    public class SessionWorkspaceColumns : Migration
    {
        /// <summary>Tables this step rebuilds take their shape from the next migration's model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new Taldenix.Agent.Host.Core.Session.Store.Migrations.WorkerSessionStatus().TargetModel;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NULL stays distinct from every sequence number, so a session with nothing cleared
            // needs no sentinel value.
            migrationBuilder.AddColumn<long>(
                name: "ClearedContextSequence",
                table: "sessions",
                type: "INTEGER",
                nullable: true);

            // The default [] gives existing rows an empty list in text rather than NULL, so code
            // reading this column never meets a missing value.
            migrationBuilder.AddColumn<string>(
                name: "CreatedWorkspaces",
                table: "sessions",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");

            // HistoryStart 0 for existing sessions; the default is required to add a NOT NULL
            // column to a populated table.
            migrationBuilder.AddColumn<int>(
                name: "HistoryStart",
                table: "sessions",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<Guid>(
                name: "ProjectStopOwnerId",
                table: "sessions",
                type: "TEXT",
                nullable: true);

            // Same rule as CreatedWorkspaces: existing sessions start with the empty text []
            // instead of NULL.
            migrationBuilder.AddColumn<string>(
                name: "ReadGrants",
                table: "sessions",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoing drops these columns with their values, so workspace lists and read grants
            // written since Up are lost.
            migrationBuilder.DropColumn(
                name: "ClearedContextSequence",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "CreatedWorkspaces",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "HistoryStart",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "ProjectStopOwnerId",
                table: "sessions");

            migrationBuilder.DropColumn(
                name: "ReadGrants",
                table: "sessions");
        }
    }
}

