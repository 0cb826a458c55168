/*
 * Adds a nullable Feature column and a required ToolId text column to tool_results, with a
 * composite index over owner, Feature and ToolId; Down reverses these steps in the opposite order.
 */
using Taldenix.Agent.Host.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    public partial class ToolResultOrigin : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Feature",
                table: "tool_results",
                type: "TEXT",
                nullable: true);

            // Rows that already exist get an empty string, which lets a NOT NULL column be added
            // to a table that already holds data.
            migrationBuilder.AddColumn<string>(
                name: "ToolId",
                table: "tool_results",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // The index is not unique, so repeated Feature/ToolId pairs are allowed for one owner.
            // OwnerKind and OwnerId come first, so owner-scoped lookups can narrow by Feature and
            // then ToolId.
            migrationBuilder.CreateIndex(
                name: "IX_tool_results_OwnerKind_OwnerId_Feature_ToolId",
                table: "tool_results",
                columns: new[] { "OwnerKind", "OwnerId", "Feature", "ToolId" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the columns it covers, which mirrors Up in reverse.
            migrationBuilder.DropIndex(
                name: "IX_tool_results_OwnerKind_OwnerId_Feature_ToolId",
                table: "tool_results");

            migrationBuilder.DropColumn(
                name: "Feature",
                table: "tool_results");

            migrationBuilder.DropColumn(
                name: "ToolId",
                table: "tool_results");
        }
    }
}
