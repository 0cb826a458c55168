/*
 * Reshapes three tables in one step. It removes AnsweredByUser from conversation_messages. In
 * fork_boundaries it replaces OwnerId, Kind and Role with Configuration,
 * ConfigurationFormatVersion and SourceContextId. In history_nodes it drops Depth, Kind, ContextId
 * and ModelId, changes OriginKind from TEXT to INTEGER, and adds Position, Provenance, Role and
 * Text. Values in the dropped columns are not copied anywhere. New NOT NULL columns take the
 * defaults given here on rows that already exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Brings history_nodes, fork_boundaries and conversation_messages to the shape of the current model.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261014230425_HistoryNodeShape")]
    public class HistoryNodeShape : Migration
    {
        /// <summary>
        /// Table rebuilds in this step take their shape from the current model snapshot, not from a
        /// later migration.
        /// </summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new AgentDbContextModelSnapshot().Model;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AnsweredByUser",
                table: "conversation_messages");

            migrationBuilder.DropColumn(
                name: "OwnerId",
                table: "fork_boundaries");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "fork_boundaries");

            migrationBuilder.DropColumn(
                name: "Role",
                table: "fork_boundaries");

            // Configuration, ConfigurationFormatVersion and SourceContextId are NOT NULL, so
            // existing fork_boundaries rows receive the defaults given here. Nothing in this step
            // derives their values from the columns just dropped.
            migrationBuilder.AddColumn<string>(
                name: "Configuration",
                table: "fork_boundaries",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "ConfigurationFormatVersion",
                table: "fork_boundaries",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<Guid>(
                name: "SourceContextId",
                table: "fork_boundaries",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // These four drops discard Depth, Kind, ContextId and ModelId along with their data.
            // None of the columns added below is filled from them.
            migrationBuilder.DropColumn(
                name: "Depth",
                table: "history_nodes");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "history_nodes");

            migrationBuilder.DropColumn(
                name: "ContextId",
                table: "history_nodes");

            migrationBuilder.DropColumn(
                name: "ModelId",
                table: "history_nodes");

            // SQLite cannot change a column's type in place, so EF Core's SQLite provider rebuilds
            // history_nodes to apply this, copying rows across. Under INTEGER affinity, stored
            // text that reads as an integer becomes an integer, and any other text stays as text.
            migrationBuilder.AlterColumn<int>(
                name: "OriginKind",
                table: "history_nodes",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "TEXT");

            // Every existing row gets Position 0; this step does not number the rows.
            migrationBuilder.AddColumn<int>(
                name: "Position",
                table: "history_nodes",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Provenance is nullable, so existing rows simply hold NULL.
            migrationBuilder.AddColumn<string>(
                name: "Provenance",
                table: "history_nodes",
                type: "TEXT",
                nullable: true);

            // Role and Text are NOT NULL, so existing rows receive the defaults given here until
            // something writes real values.
            migrationBuilder.AddColumn<string>(
                name: "Role",
                table: "history_nodes",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "Text",
                table: "history_nodes",
                type: "TEXT",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}

