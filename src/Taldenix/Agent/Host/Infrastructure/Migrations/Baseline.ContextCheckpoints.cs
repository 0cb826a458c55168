/*
 * Sets up the database schema for context checkpoints: Up creates the context_checkpoints table
 * with its keys, and Down drops it. The attributes bind this migration to AgentDbContext under its
 * timestamped identifier, which the migration history uses to order it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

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
            // Every column is non-nullable, so each insert must supply all eleven values.
            // Identifiers, the version and CreatedAt are text capped at 64 characters, the
            // counters are 64-bit integers, and the two JSON payloads may be up to 100000
            // characters.
            migrationBuilder.CreateTable(
                name: "context_checkpoints",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ExecutionContextId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ContextVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ContextGeneration = table.Column<long>(type: "bigint", nullable: false),
                    ResidentUnitCount = table.Column<long>(type: "bigint", nullable: false),
                    SummarizedSpanCount = table.Column<long>(type: "bigint", nullable: false),
                    SummaryArtifactCount = table.Column<long>(type: "bigint", nullable: false),
                    ContextTokens = table.Column<long>(type: "bigint", nullable: false),
                    PlanningStateJson = table.Column<string>(type: "TEXT", maxLength: 100000, nullable: false),
                    BudgetConsumedJson = table.Column<string>(type: "TEXT", maxLength: 100000, nullable: false),
                    CreatedAt = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_context_checkpoints", x => x.Id);
                    // Id alone is already unique, so this pair is unique too. The alternate key
                    // gives a composite foreign key a (context, checkpoint) target.
                    table.UniqueConstraint("AK_context_checkpoints_ExecutionContextId_Id", x => new { x.ExecutionContextId, x.Id });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the table together with its keys, discarding all stored checkpoints.
            migrationBuilder.DropTable(
                name: "context_checkpoints");
        }
    }
}
