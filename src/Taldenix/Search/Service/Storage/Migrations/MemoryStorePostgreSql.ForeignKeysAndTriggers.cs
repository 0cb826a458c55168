/*
 * Holds two fixed name tables for the PostgreSQL memory-store migration: the foreign-key
 * constraints, listed by owning table and constraint name, and the triggers, listed by table,
 * trigger name and body key. Both are private static readonly tuple arrays on the partial
 * migration class, so only that class can read them. They are set up once by their static
 * initializers and shared by every use. The entries are plain strings ordered by table and then by
 * name, and they hold identifiers only, never SQL text.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Taldenix.Search.Service.Storage.Migrations
{
    /// <inheritdoc />
    public partial class MemoryStorePostgreSql : Migration
    {
        /// <summary>
        /// Each row pairs a table with one foreign-key constraint on it, so a table with several
        /// keys appears once per key, as history_nodes does seven times. Names must match the
        /// stored identifiers exactly. PostgreSQL caps identifiers at 63 bytes, so the longer names
        /// end cut short with "~". The two context_replacements keys to context_checkpoints would
        /// clash once cut, so the second ends in "~1". For example,
        /// FK_context_replacements_context_checkpoints_executioncontextid~ is exactly 63
        /// characters. Self-references (context_deltas, history_nodes, sessions) and the
        /// sessions–history_nodes pair mean no row order puts every referenced table first.
        /// </summary>
        private static readonly (string Table, string Name)[] ForeignKeys =
        {
            ("attachment_queue", "FK_attachment_queue_history_nodes_nodeid"),
            ("background_worker_turns", "FK_background_worker_turns_sessions_workerid"),
            ("context_checkpoints", "FK_context_checkpoints_context_deltas_contextdeltaid"),
            ("context_checkpoints", "FK_context_checkpoints_execution_contexts_executioncontextid"),
            ("context_checkpoints", "FK_context_checkpoints_history_nodes_headnodeid"),
            ("context_delta_entries", "FK_context_delta_entries_context_deltas_deltaid"),
            ("context_deltas", "FK_context_deltas_context_deltas_parentdeltaid"),
            ("context_replacements", "FK_context_replacements_context_checkpoints_executioncontextid~"),
            ("context_replacements", "FK_context_replacements_context_checkpoints_executioncontexti~1"),
            ("context_replacements", "FK_context_replacements_execution_contexts_executioncontextid"),
            ("execution_contexts", "FK_execution_contexts_sessions_ownerid"),
            ("file_commits", "FK_file_commits_files_fileid"),
            ("file_commits", "FK_file_commits_git_branches_branchid"),
            ("files", "FK_files_git_repositories_repositoryid"),
            ("files", "FK_files_git_worktrees_worktreeid"),
            ("files", "FK_files_records_recordid"),
            ("files", "FK_files_sources_sourceid"),
            ("fork_boundaries", "FK_fork_boundaries_context_deltas_contextdeltaid"),
            ("fork_boundaries", "FK_fork_boundaries_history_nodes_headnodeid"),
            ("git_branches", "FK_git_branches_git_repositories_repositoryid"),
            ("git_repositories", "FK_git_repositories_sources_sourceid"),
            ("git_worktrees", "FK_git_worktrees_git_branches_branchid"),
            ("git_worktrees", "FK_git_worktrees_git_repositories_repositoryid"),
            ("history_nodes", "FK_history_nodes_chat_messages_messageid"),
            ("history_nodes", "FK_history_nodes_fork_boundaries_boundaryid"),
            ("history_nodes", "FK_history_nodes_history_nodes_anchor"),
            ("history_nodes", "FK_history_nodes_history_nodes_parentid"),
            ("history_nodes", "FK_history_nodes_model_responses_responseid"),
            ("history_nodes", "FK_history_nodes_sessions_originid"),
            ("history_nodes", "FK_history_nodes_tool_results_toolresultid"),
            ("history_preview_links", "FK_history_preview_links_history_nodes_nodeid"),
            ("history_preview_links", "FK_history_preview_links_preview_records_previewid"),
            ("index_chunks", "FK_index_chunks_index_items_itemid"),
            ("index_items", "FK_index_items_history_nodes_messageid"),
            ("index_items", "FK_index_items_records_recordid"),
            ("index_items", "FK_index_items_sources_sourceid"),
            ("index_names", "FK_index_names_index_items_itemid"),
            ("index_terms", "FK_index_terms_index_chunks_chunkid"),
            ("index_vectors", "FK_index_vectors_index_chunks_chunkid"),
            ("input_attachments", "FK_input_attachments_input_deliveries_inputid"),
            ("input_deliveries", "FK_input_deliveries_sessions_ownerid"),
            ("message_attachments", "FK_message_attachments_files_fileid"),
            ("message_attachments", "FK_message_attachments_history_nodes_messageid"),
            ("message_attachments", "FK_message_attachments_preview_records_previewid"),
            ("model_responses", "FK_model_responses_chat_messages_messageid"),
            ("native_context_checkpoints", "FK_native_context_checkpoints_context_deltas_contextdeltaid"),
            ("native_context_checkpoints", "FK_native_context_checkpoints_execution_contexts_executioncont~"),
            ("native_context_checkpoints", "FK_native_context_checkpoints_history_nodes_headnodeid"),
            ("pending_preview_links", "FK_pending_preview_links_input_deliveries_inputid"),
            ("pending_preview_links", "FK_pending_preview_links_preview_records_previewid"),
            ("prompt_queue", "FK_prompt_queue_input_deliveries_ownerid_promptid"),
            ("records", "FK_records_history_nodes_messageid"),
            ("records", "FK_records_projects_projectid"),
            ("records", "FK_records_sessions_sessionid"),
            ("session_attachment_grants", "FK_session_attachment_grants_preview_records_previewid"),
            ("session_attachment_grants", "FK_session_attachment_grants_sessions_sessionid"),
            ("session_resume", "FK_session_resume_sessions_id"),
            ("sessions", "FK_sessions_execution_contexts_id_currentcontextid"),
            ("sessions", "FK_sessions_history_nodes_headnodeid"),
            ("sessions", "FK_sessions_projects_projectid"),
            ("sessions", "FK_sessions_sessions_originatingsessionid"),
            ("store_identity", "FK_store_identity_sources_transcriptsourceid"),
            ("tool_projections", "FK_tool_projections_execution_contexts_ownerid_executioncontex~"),
            ("tool_projections", "FK_tool_projections_tool_results_toolresultid"),
            ("tool_results", "FK_tool_results_tool_result_payloads_payloadid"),
            ("usage_operations", "FK_usage_operations_sessions_ownerid"),
            ("usage_receipts", "FK_usage_receipts_usage_operations_ownerid_operationid"),
            ("usage_summaries", "FK_usage_summaries_sessions_ownerid"),
            ("worker_turn_preview_links", "FK_worker_turn_preview_links_background_worker_turns_responseid"),
            ("worker_turn_preview_links", "FK_worker_turn_preview_links_preview_records_previewid"),
            ("worktree_files", "FK_worktree_files_files_fileid"),
            ("worktree_files", "FK_worktree_files_git_worktrees_worktreeid")
        };

        /// <summary>
        /// Each row gives the table a trigger sits on, the trigger's name and a key for its body.
        /// In five of the six rows the body key equals the trigger name. index_items_counts uses
        /// update_source_counts instead, so neither string can be derived from the other. The three
        /// release triggers sit on file_commits, worktree_files and message_attachments. Each of
        /// those tables also holds a foreign key to files in the list above.
        /// </summary>
        private static readonly (string Table, string Name, string Body)[] Triggers =
        {
            ("history_nodes", "history_nodes_index", "history_nodes_index"),
            ("history_preview_links", "history_preview_links_attach", "history_preview_links_attach"),
            ("index_items", "index_items_counts", "update_source_counts"),
            ("file_commits", "file_commits_release", "file_commits_release"),
            ("worktree_files", "worktree_files_release", "worktree_files_release"),
            ("message_attachments", "message_attachments_release", "message_attachments_release")
        };
    }
}
