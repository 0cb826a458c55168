using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Taldenix.Search.Service.Storage.Migrations {
	public partial class MemoryStorePostgreSql : Migration {
		/// <summary>
		/// Reverses this migration's schema, undoing dependent objects before the tables they sit
		/// on; the step order below is what lets each DROP succeed without CASCADE.
		/// </summary>
		protected override void Down(MigrationBuilder migrationBuilder) {
			// Each trigger must be dropped before its function, because PostgreSQL refuses to drop
			// a function a trigger still uses.
			foreach (var (table, name, function) in Triggers) {
				migrationBuilder.Sql($"DROP TRIGGER {name} ON memory.{table};");
				migrationBuilder.Sql($"DROP FUNCTION memory.{function}();");
			}
			// These are raw-SQL indexes with quoted mixed-case names, so they are dropped by exact
			// name rather than through the migration builder's index helpers.
			string[] indexes = [
				"IX_projects_workingdirectory", "IX_git_repositories_sourceid_commondirectory",
				"IX_git_branches_repositoryid_refname", "IX_git_worktrees_repositoryid_path",
				"IX_files_Path", "IX_files_Committed", "IX_files_Worktree"
			];
			foreach (var index in indexes)
				migrationBuilder.Sql($"DROP INDEX memory.\"{index}\";");
			// Dropped after the indexes, since PostgreSQL will not drop a function that an index
			// expression still depends on.
			migrationBuilder.Sql("DROP FUNCTION memory.path_digest(text);");
			// These three links form a cycle among fork_boundaries, sessions, history_nodes and
			// execution_contexts; removing them first lets the tables below drop in a fixed order.
			migrationBuilder.DropForeignKey("FK_fork_boundaries_history_nodes_headnodeid", "fork_boundaries", schema: "memory");
			migrationBuilder.DropForeignKey("FK_sessions_history_nodes_headnodeid", "sessions", schema: "memory");
			migrationBuilder.DropForeignKey("FK_execution_contexts_sessions_ownerid", "execution_contexts", schema: "memory");
			// Child tables come before the tables they reference, so no DROP TABLE hits a foreign
			// key still pointing at it.
			migrationBuilder.DropTable("attachment_queue", schema: "memory");
			migrationBuilder.DropTable("context_delta_entries", schema: "memory");
			migrationBuilder.DropTable("context_media", schema: "memory");
			migrationBuilder.DropTable("context_prompt_originals", schema: "memory");
			migrationBuilder.DropTable("context_replacements", schema: "memory");
			migrationBuilder.DropTable("conversation_messages", schema: "memory");
			migrationBuilder.DropTable("file_commits", schema: "memory");
			migrationBuilder.DropTable("history_preview_links", schema: "memory");
			migrationBuilder.DropTable("human_questions", schema: "memory");
			migrationBuilder.DropTable("index_names", schema: "memory");
			migrationBuilder.DropTable("index_terms", schema: "memory");
			migrationBuilder.DropTable("index_vectors", schema: "memory");
			migrationBuilder.DropTable("input_attachments", schema: "memory");
			migrationBuilder.DropTable("message_attachments", schema: "memory");
			migrationBuilder.DropTable("mutation_outcomes", schema: "memory");
			migrationBuilder.DropTable("native_context_checkpoints", schema: "memory");
			migrationBuilder.DropTable("pending_preview_links", schema: "memory");
			migrationBuilder.DropTable("prompt_queue", schema: "memory");
			migrationBuilder.DropTable("session_attachment_grants", schema: "memory");
			migrationBuilder.DropTable("session_resume", schema: "memory");
			migrationBuilder.DropTable("store_identity", schema: "memory");
			migrationBuilder.DropTable("tool_projections", schema: "memory");
			migrationBuilder.DropTable("usage_receipts", schema: "memory");
			migrationBuilder.DropTable("usage_summaries", schema: "memory");
			migrationBuilder.DropTable("worker_turn_preview_links", schema: "memory");
			migrationBuilder.DropTable("worktree_files", schema: "memory");
			migrationBuilder.DropTable("context_checkpoints", schema: "memory");
			migrationBuilder.DropTable("index_chunks", schema: "memory");
			migrationBuilder.DropTable("input_deliveries", schema: "memory");
			migrationBuilder.DropTable("usage_operations", schema: "memory");
			migrationBuilder.DropTable("background_worker_turns", schema: "memory");
			migrationBuilder.DropTable("preview_records", schema: "memory");
			migrationBuilder.DropTable("files", schema: "memory");
			migrationBuilder.DropTable("index_items", schema: "memory");
			migrationBuilder.DropTable("git_worktrees", schema: "memory");
			migrationBuilder.DropTable("records", schema: "memory");
			migrationBuilder.DropTable("git_branches", schema: "memory");
			migrationBuilder.DropTable("git_repositories", schema: "memory");
			migrationBuilder.DropTable("sources", schema: "memory");
			migrationBuilder.DropTable("history_nodes", schema: "memory");
			migrationBuilder.DropTable("fork_boundaries", schema: "memory");
			migrationBuilder.DropTable("model_responses", schema: "memory");
			migrationBuilder.DropTable("tool_results", schema: "memory");
			migrationBuilder.DropTable("context_deltas", schema: "memory");
			migrationBuilder.DropTable("chat_messages", schema: "memory");
			migrationBuilder.DropTable("tool_result_payloads", schema: "memory");
			migrationBuilder.DropTable("sessions", schema: "memory");
			migrationBuilder.DropTable("execution_contexts", schema: "memory");
			migrationBuilder.DropTable("projects", schema: "memory");
			// Dropped last, after every table that might draw values from it.
			migrationBuilder.DropSequence(name: "worker_sequence", schema: "memory");
		}
	}
}
