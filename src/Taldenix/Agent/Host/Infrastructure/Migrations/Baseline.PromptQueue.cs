/*
 * Part of the Baseline migration for AgentDbContext: its Up step creates the prompt_queue table,
 * whose rows each point at an input_deliveries row through a two-column foreign key.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260926175945_Baseline")]
    public partial class Baseline : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "prompt_queue",
                columns: table => new
                {
                    PromptId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SessionId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    // PromptId alone is the key, so a prompt id can appear at most once in the
                    // queue, whatever its session.
                    table.PrimaryKey("PK_prompt_queue", x => x.PromptId);
                    // The pair (SessionId, PromptId) must match an input_deliveries row's
                    // (SessionId, Id); Restrict blocks deleting that delivery while a queue row
                    // still references it.
                    table.ForeignKey(
                        name: "FK_prompt_queue_input_deliveries_SessionId_PromptId",
                        columns: x => new { x.SessionId, x.PromptId },
                        principalTable: "input_deliveries",
                        principalColumns: new[] { "SessionId", "Id" },
                        onDelete: ReferentialAction.Restrict);
                });
        }
    }
}
