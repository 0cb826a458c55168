using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    public partial class Baseline : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The FTS triggers go first. They write to conversation_turns_fts on changes to
            // conversation_turns, so dropping the index table while they remain would leave
            // triggers aimed at a missing table. IF EXISTS lets Down run when they were never
            // created.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS conversation_turns_fts_update;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS conversation_turns_fts_delete;");
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS conversation_turns_fts_insert;");
            migrationBuilder.Sql("DROP TABLE IF EXISTS conversation_turns_fts;");
            // This foreign key is removed before any table is dropped because execution_contexts
            // and conversation_owners reference each other, so neither could be dropped first
            // while it stood.
            migrationBuilder.DropForeignKey(
                name: "FK_execution_contexts_conversation_owners_OwnerKind_OwnerId",
                table: "execution_contexts");

            // Dependent tables are dropped before the tables they reference, ending with sessions,
            // projects, owners and contexts. Keep this order when adding tables.
            migrationBuilder.DropTable(name: "background_workers");
            migrationBuilder.DropTable(name: "context_replacements");
            migrationBuilder.DropTable(name: "conversation_turns");
            migrationBuilder.DropTable(name: "input_attachments");
            migrationBuilder.DropTable(name: "native_context_checkpoints");
            migrationBuilder.DropTable(name: "prompt_queue");
            migrationBuilder.DropTable(name: "tool_projections");
            migrationBuilder.DropTable(name: "context_checkpoints");
            migrationBuilder.DropTable(name: "model_responses");
            migrationBuilder.DropTable(name: "input_deliveries");
            migrationBuilder.DropTable(name: "tool_results");
            migrationBuilder.DropTable(name: "sessions");
            migrationBuilder.DropTable(name: "projects");
            migrationBuilder.DropTable(name: "conversation_owners");
            migrationBuilder.DropTable(name: "execution_contexts");
        }
    }
}
