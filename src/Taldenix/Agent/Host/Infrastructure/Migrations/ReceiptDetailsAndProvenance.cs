/*
 * Extends usage_receipts with three nullable token counts and gives input_deliveries and
 * conversation_turns a nullable Provenance text column, and Down drops exactly those five columns
 * again. All five are nullable with no default, so rows already in the tables keep NULL rather
 * than an invented count or provenance, and no backfill is needed.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>Adds the receipt token details and the input provenance columns that ContextDeltas finds.</summary>
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261002155723_ReceiptDetailsAndProvenance")]
    public class ReceiptDetailsAndProvenance : Migration
    {
        /// <summary>Tables this step rebuilds take their shape from the next migration's model.</summary>
        public override Microsoft.EntityFrameworkCore.Metadata.IModel TargetModel => new ContextDeltas().TargetModel;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable rather than defaulted to 0, so a receipt written before this step reads as
            // having no figure instead of a measured zero.
            migrationBuilder.AddColumn<long>(
                name: "CacheWriteInputTokens",
                table: "usage_receipts",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "CachedInputTokens",
                table: "usage_receipts",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ReasoningOutputTokens",
                table: "usage_receipts",
                type: "INTEGER",
                nullable: true);

            // Provenance is added to input_deliveries and conversation_turns separately; the
            // schema fixes only nullable TEXT, and what the text holds is left to the code that
            // writes it.
            migrationBuilder.AddColumn<string>(
                name: "Provenance",
                table: "input_deliveries",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Provenance",
                table: "conversation_turns",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its values, so undoing this step loses any token details
            // and provenance recorded since Up ran.
            migrationBuilder.DropColumn(
                name: "CacheWriteInputTokens",
                table: "usage_receipts");

            migrationBuilder.DropColumn(
                name: "CachedInputTokens",
                table: "usage_receipts");

            migrationBuilder.DropColumn(
                name: "ReasoningOutputTokens",
                table: "usage_receipts");

            migrationBuilder.DropColumn(
                name: "Provenance",
                table: "input_deliveries");

            migrationBuilder.DropColumn(
                name: "Provenance",
                table: "conversation_turns");
        }
    }
}

