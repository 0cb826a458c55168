/*
 * Adds two columns to the memory.sessions table in Up, and Down drops the same two columns,
 * discarding whatever values they held.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Taldenix.Search.Service.Storage.Migrations;

/// <inheritdoc />
public partial class SessionHistoryStart : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so sessions that already exist get null here rather than a made-up sequence.
        migrationBuilder.AddColumn<long>(
            name: "clearedcontextsequence",
            schema: "memory",
            table: "sessions",
            type: "bigint",
            nullable: true);

        // Not nullable, so the default of 0 fills every existing row.
        migrationBuilder.AddColumn<int>(
            name: "historystart",
            schema: "memory",
            table: "sessions",
            type: "integer",
            nullable: false,
            defaultValue: 0);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropped in the same order they were added.
        migrationBuilder.DropColumn(
            name: "clearedcontextsequence",
            schema: "memory",
            table: "sessions");

        migrationBuilder.DropColumn(
            name: "historystart",
            schema: "memory",
            table: "sessions");
    }
}
