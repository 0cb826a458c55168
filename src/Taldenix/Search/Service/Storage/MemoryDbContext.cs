/*
 * Builds the Entity Framework Core model for a PostgreSQL database whose tables live in the
 * "memory" schema. OnModelCreating sets the schema, the pg_trgm extension and a sequence, then
 * registers two groups of tables: sessions and their history, then sources, files and search index
 * rows. After both groups are registered, a final pass over every entity type lowercases column
 * names and puts a string value converter on most string columns. Relationships are declared
 * without navigation properties, and the ordering means the final pass sees every entity type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;

namespace Taldenix.Search.Service.Storage;

public sealed class MemoryDbContext : DbContext
{
    public MemoryDbContext(DbContextOptions<MemoryDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);
        modelBuilder.HasDefaultSchema("memory");
        modelBuilder.HasPostgresExtension("pg_trgm");

        // Declares a long sequence whose values start at 0 and may not go below 0.
        modelBuilder.HasSequence<long>("worker_sequence").StartsAt(0).HasMin(0);

        // Both configure calls must come before the loop below, or their entities would keep
        // mixed-case column names and miss the converter.
        ConfigureTranscript(modelBuilder);
        ConfigureMemory(modelBuilder);

        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                // Each column is named after its property in lower case. Raw SQL in this model
                // (index filters, check constraints) writes unquoted names such as WorkerSequence,
                // which PostgreSQL folds to lower case, so they resolve to these columns.
                property.SetColumnName(property.Name.ToLowerInvariant());
                // Every string property gets PostgreSqlStoreValues.Converter except those of
                // IndexTermRow and IndexNameRow, whose text feeds the to_tsvector computed column
                // and the trigram index.
                if (property.ClrType == typeof(string)
                    && entity.ClrType != typeof(IndexTermRow)
                    && entity.ClrType != typeof(IndexNameRow))
                    property.SetValueConverter(PostgreSqlStoreValues.Converter);
            }
        }
    }

    /// <summary>
    /// Registers the session-side tables. Most links here go through Restrict, so a referenced row
    /// cannot be deleted while anything still points at it. Several foreign keys pair an owner
    /// column with an id and target a composite principal key, which makes the database check that
    /// both rows belong to the same owner.
    /// </summary>
    private static void ConfigureTranscript(ModelBuilder model)
    {
        model.Entity<ProjectRow>(entity =>
        {
            entity.ToTable("projects");
            entity.HasKey(row => row.Id);
            entity.HasIndex(row => row.Archived);
            entity.HasIndex(row => new { row.AccountKey, row.Archived, row.Position });
        });

        model.Entity<SessionRow>(entity =>
        {
            entity.ToTable("sessions");
            entity.HasKey(row => row.Id);
            // Both JSON-list columns default to an empty array text when the insert leaves them
            // out.
            entity.Property(row => row.CreatedWorkspaces).HasDefaultValue("[]");
            entity.Property(row => row.ReadGrants).HasDefaultValue("[]");
            // The sentinel equals the default, so EF omits Status only when it is 1 and the
            // database fills in 1. Without HasSentinel the CLR default 0 would be the sentinel,
            // and a Status of 0 would be skipped and stored as 1.
            entity.Property(row => row.Status).HasDefaultValue(1)
                .HasSentinel(1);
            // The filter lets any number of sessions have no WorkerSequence while non-null values
            // stay unique.
            entity.HasIndex(row => row.WorkerSequence).IsUnique()
                .HasFilter("WorkerSequence IS NOT NULL");
            entity.HasIndex(row => new { row.ProjectId, row.Archived, row.Updated });
            entity.HasIndex(row => new { row.AccountKey, row.ProjectId });
            entity.HasIndex(row => new { row.AccountKey, row.Archived });
            entity.HasIndex(row => new { row.AccountKey, row.ActivitySequence });
            Restrict(entity.HasOne<ProjectRow>().WithMany().HasForeignKey(row => row.ProjectId));
            // Self-reference: a session that others name as their originating session cannot be
            // deleted first.
            Restrict(entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.OriginatingSessionId));
            // Maps (Id, CurrentContextId) onto the context's (OwnerId, Id) alternate key, so a
            // session's current context must be one owned by that same session. A session with Id
            // S can only point at context X when a row (OwnerId S, Id X) exists.
            Restrict(entity.HasOne<ExecutionContextRow>().WithMany()
                .HasForeignKey(row => new { row.Id, row.CurrentContextId })
                .HasPrincipalKey(row => new { row.OwnerId, row.Id }));
            Restrict(entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.HeadNodeId));
        });

        model.Entity<SessionResumeRow>(entity =>
        {
            entity.ToTable("session_resume");
            entity.HasKey(row => row.Id);
            // The resume row's key is also its foreign key, so each session has at most one resume
            // row, removed together with the session.
            entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.Id).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<WorkerTurnRow>(entity =>
        {
            entity.ToTable("background_worker_turns");
            entity.HasKey(row => row.ResponseId);
            // Turn numbers are unique per worker session.
            entity.HasIndex(row => new { row.WorkerId, row.Number }).IsUnique();
            Restrict(entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.WorkerId));
        });

        model.Entity<WorkerTurnPreviewLinkRow>(entity =>
        {
            entity.ToTable("worker_turn_preview_links");
            // Position in the key gives each response an ordered list of previews with no repeated
            // slot.
            entity.HasKey(row => new { row.ResponseId, row.Position });
            Restrict(entity.HasOne<WorkerTurnRow>().WithMany().HasForeignKey(row => row.ResponseId));
            Restrict(entity.HasOne<PreviewRecordRow>().WithMany().HasForeignKey(row => row.PreviewId));
        });

        model.Entity<UsageOperationRow>(entity =>
        {
            entity.ToTable("usage_operations");
            // Operation ids are scoped to their owner session, so two sessions may reuse the same
            // Id.
            entity.HasKey(row => new { row.OwnerId, row.Id });
            Restrict(entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.OwnerId));
        });

        model.Entity<UsageReceiptRow>(entity =>
        {
            entity.ToTable("usage_receipts");
            entity.HasKey(row => new { row.OwnerId, row.OperationId, row.RequestId });
            // Receipts reference the operation by the full (OwnerId, OperationId) key, and
            // RequestId in the key makes each request recorded at most once per operation.
            Restrict(entity.HasOne<UsageOperationRow>().WithMany()
                .HasForeignKey(row => new { row.OwnerId, row.OperationId }));
        });

        model.Entity<ExecutionContextRow>(entity =>
        {
            entity.ToTable("execution_contexts");
            entity.HasKey(row => row.Id);
            // Each owner session numbers its execution contexts uniquely by Sequence.
            entity.HasIndex(row => new { row.OwnerId, row.Sequence }).IsUnique();
            Restrict(entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.OwnerId));
        });

        model.Entity<ContextCheckpointRow>(entity =>
        {
            entity.ToTable("context_checkpoints");
            entity.HasKey(row => row.Id);
            // At most one checkpoint per context for each StoreVersion.
            entity.HasIndex(row => new { row.ExecutionContextId, row.StoreVersion }).IsUnique();
            Restrict(entity.HasOne<ExecutionContextRow>().WithMany().HasForeignKey(row => row.ExecutionContextId));
            Restrict(entity.HasOne<ContextDeltaRow>().WithMany().HasForeignKey(row => row.ContextDeltaId));
            Restrict(entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.HeadNodeId));
        });

        model.Entity<NativeContextCheckpointRow>(entity =>
        {
            entity.ToTable("native_context_checkpoints");
            entity.HasKey(row => row.Id);
            entity.HasIndex(row => new { row.ExecutionContextId, row.StoreVersion }).IsUnique();
            // This non-unique index covers lookups by context and boundary ordered by
            // StoreVersion.
            entity.HasIndex(row => new { row.ExecutionContextId, row.BoundaryId, row.StoreVersion });
            Restrict(entity.HasOne<ExecutionContextRow>().WithMany().HasForeignKey(row => row.ExecutionContextId));
            Restrict(entity.HasOne<ContextDeltaRow>().WithMany().HasForeignKey(row => row.ContextDeltaId));
            Restrict(entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.HeadNodeId));
        });

        model.Entity<ContextReplacementRow>(entity =>
        {
            entity.ToTable("context_replacements");
            entity.HasKey(row => row.Id);
            // A checkpoint can be the original of at most one replacement.
            entity.HasIndex(row => row.OriginalCheckpointId).IsUnique();
            entity.HasIndex(row => new { row.ExecutionContextId, row.State });
            Restrict(entity.HasOne<ExecutionContextRow>().WithMany().HasForeignKey(row => row.ExecutionContextId));
            // Both checkpoint links pair ExecutionContextId with the checkpoint id against
            // (ExecutionContextId, Id) on the checkpoint, so the original and accepted checkpoints
            // must belong to the replacement's own context. A replacement in context C naming a
            // checkpoint of context D finds no key (C, that id) and is rejected.
            Restrict(entity.HasOne<ContextCheckpointRow>().WithMany()
                .HasForeignKey(row => new { row.ExecutionContextId, row.OriginalCheckpointId })
                .HasPrincipalKey(row => new { row.ExecutionContextId, row.Id }));
            Restrict(entity.HasOne<ContextCheckpointRow>().WithMany()
                .HasForeignKey(row => new { row.ExecutionContextId, row.AcceptedCheckpointId })
                .HasPrincipalKey(row => new { row.ExecutionContextId, row.Id }));
        });

        model.Entity<ModelResponseRow>(entity =>
        {
            entity.ToTable("model_responses");
            entity.HasKey(row => row.Id);
            // The unique index allows at most one model response per chat message.
            entity.HasIndex(row => row.MessageId).IsUnique();
            entity.HasIndex(row => new { row.OriginKind, row.OriginId });
            Restrict(entity.HasOne<ChatMessageRow>().WithMany().HasForeignKey(row => row.MessageId));
        });

        model.Entity<ChatMessageRow>(entity =>
        {
            entity.ToTable("chat_messages");
            entity.HasKey(row => row.Id);
        });
        model.Entity<ContextDeltaRow>(entity =>
        {
            entity.ToTable("context_deltas");
            entity.HasKey(row => row.Id);
            // Deltas form a chain through ParentDeltaId; a parent cannot be deleted while a child
            // still names it.
            Restrict(entity.HasOne<ContextDeltaRow>().WithMany().HasForeignKey(row => row.ParentDeltaId));
        });

        model.Entity<ContextDeltaEntryRow>(entity =>
        {
            entity.ToTable("context_delta_entries");
            entity.HasKey(row => new { row.DeltaId, row.Index });
            // Entries are ordered by Index inside a delta and are deleted with it.
            entity.HasOne<ContextDeltaRow>().WithMany().HasForeignKey(row => row.DeltaId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<HistoryNodeRow>(entity =>
        {
            entity.ToTable("history_nodes");
            entity.HasKey(row => row.Id);
            // These unique indexes let each boundary, message, response and tool result be
            // attached to at most one history node; PostgreSQL unique indexes still admit many
            // null values.
            entity.HasIndex(row => row.BoundaryId).IsUnique();
            entity.HasIndex(row => row.MessageId).IsUnique();
            entity.HasIndex(row => row.ResponseId).IsUnique();
            entity.HasIndex(row => row.ToolResultId).IsUnique();
            entity.HasIndex(row => new { row.OriginKind, row.OriginId, row.ActivitySequence });
            entity.HasIndex(row => row.OriginId);
            // Both ParentId and Anchor point back into history_nodes, so a node that others refer
            // to through either column cannot be deleted first.
            Restrict(entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.ParentId));
            Restrict(entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.Anchor));
            Restrict(entity.HasOne<ForkBoundaryRow>().WithMany().HasForeignKey(row => row.BoundaryId));
            Restrict(entity.HasOne<ChatMessageRow>().WithMany().HasForeignKey(row => row.MessageId));
            Restrict(entity.HasOne<ModelResponseRow>().WithMany().HasForeignKey(row => row.ResponseId));
            Restrict(entity.HasOne<ToolResultRow>().WithMany().HasForeignKey(row => row.ToolResultId));
            Restrict(entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.OriginId));
        });

        model.Entity<ForkBoundaryRow>(entity =>
        {
            entity.ToTable("fork_boundaries");
            entity.HasKey(row => row.Id);
            Restrict(entity.HasOne<ContextDeltaRow>().WithMany().HasForeignKey(row => row.ContextDeltaId));
            Restrict(entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.HeadNodeId));
        });
        model.Entity<ToolResultRow>(entity =>
        {
            entity.ToTable("tool_results");
            entity.HasKey(row => row.Id);
            // The (RunId, InvocationId) pair identifies one tool result, and each payload row
            // serves at most one result.
            entity.HasIndex(row => new { row.RunId, row.InvocationId }).IsUnique();
            entity.HasIndex(row => row.PayloadId).IsUnique();
            entity.HasIndex(row => new { row.Feature, row.ToolId });
            Restrict(entity.HasOne<ToolResultPayloadRow>().WithMany().HasForeignKey(row => row.PayloadId));
        });
        model.Entity<ToolResultPayloadRow>(entity =>
        {
            entity.ToTable("tool_result_payloads");
            entity.HasKey(row => row.Id);
        });
        model.Entity<ToolProjectionRow>(entity =>
        {
            entity.ToTable("tool_projections");
            entity.HasKey(row => row.Id);
            // Per tool result, a destination and retry fingerprint pair occurs once, and Sequence
            // numbers are unique.
            entity.HasIndex(row => new { row.ToolResultId, row.Destination, row.RetryFingerprint }).IsUnique();
            entity.HasIndex(row => new { row.ToolResultId, row.Sequence }).IsUnique();
            Restrict(entity.HasOne<ToolResultRow>().WithMany().HasForeignKey(row => row.ToolResultId));
            // The projection's context must be owned by the projection's OwnerId, checked through
            // the context's (OwnerId, Id) key.
            Restrict(entity.HasOne<ExecutionContextRow>().WithMany()
                .HasForeignKey(row => new { row.OwnerId, row.ExecutionContextId })
                .HasPrincipalKey(row => new { row.OwnerId, row.Id }));
        });

        // No relationship is declared, so the database does not check OwnerId against any session;
        // it is only indexed for lookups.
        model.Entity<ContextMediaRow>(entity =>
        {
            entity.ToTable("context_media");
            entity.HasKey(row => new { row.SourceId, row.Index });
            entity.HasIndex(row => row.OwnerId);
        });

        // Keyed by UnitId alone with an OwnerId index and, as with context media, no foreign key.
        model.Entity<ContextPromptOriginalRow>(entity =>
        {
            entity.ToTable("context_prompt_originals");
            entity.HasKey(row => row.UnitId);
            entity.HasIndex(row => row.OwnerId);
        });

        model.Entity<PreviewRecordRow>(entity =>
        {
            entity.ToTable("preview_records");
            entity.HasKey(row => row.Id);
        });

        model.Entity<PendingPreviewLinkRow>(entity =>
        {
            entity.ToTable("pending_preview_links");
            entity.HasKey(row => new { row.InputId, row.Position });
            // Pending links list previews for an input delivery in Position order; neither side
            // can be deleted while linked.
            Restrict(entity.HasOne<InputDeliveryRow>().WithMany().HasForeignKey(row => row.InputId));
            Restrict(entity.HasOne<PreviewRecordRow>().WithMany().HasForeignKey(row => row.PreviewId));
        });

        model.Entity<HistoryPreviewLinkRow>(entity =>
        {
            entity.ToTable("history_preview_links");
            entity.HasKey(row => new { row.NodeId, row.Position });
            Restrict(entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.NodeId));
            Restrict(entity.HasOne<PreviewRecordRow>().WithMany().HasForeignKey(row => row.PreviewId));
        });

        model.Entity<InputDeliveryRow>(entity =>
        {
            entity.ToTable("input_deliveries");
            entity.HasKey(row => row.Id);
            // Sequence orders deliveries uniquely within each owner session.
            entity.HasIndex(row => new { row.OwnerId, row.Sequence }).IsUnique();
            Restrict(entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.OwnerId));
        });

        model.Entity<InputAttachmentRow>(entity =>
        {
            entity.ToTable("input_attachments");
            entity.HasKey(row => new { row.InputId, row.Index });
            Restrict(entity.HasOne<InputDeliveryRow>().WithMany().HasForeignKey(row => row.InputId));
        });

        model.Entity<PromptQueueRow>(entity =>
        {
            entity.ToTable("prompt_queue");
            entity.HasKey(row => row.PromptId);
            entity.HasIndex(row => new { row.OwnerId, row.Sequence }).IsUnique();
            // The queued prompt's id is itself an input delivery id, and (OwnerId, PromptId) must
            // match a delivery owned by the same session.
            Restrict(entity.HasOne<InputDeliveryRow>().WithMany()
                .HasForeignKey(row => new { row.OwnerId, row.PromptId })
                .HasPrincipalKey(row => new { row.OwnerId, row.Id }));
        });
        model.Entity<ConversationMessageRow>(entity =>
        {
            entity.ToTable("conversation_messages");
            entity.HasKey(row => row.Id);
            // A sender's message for a given run and invocation can be stored once; the other
            // indexes serve lookups by question state, deadline, reply target and recipient.
            entity.HasIndex(row => new { row.SenderId, row.RunId, row.InvocationId }).IsUnique();
            entity.HasIndex(row => new { row.QuestionState, row.Deadline });
            entity.HasIndex(row => new { row.SenderId, row.QuestionState, row.WaitForReply });
            entity.HasIndex(row => row.ReplyTo);
            entity.HasIndex(row => row.RecipientId);
        });
        model.Entity<HumanQuestionRow>(entity =>
        {
            entity.ToTable("human_questions");
            entity.HasKey(row => row.Id);
            // One question per session, run and invocation.
            entity.HasIndex(row => new { row.SessionId, row.RunId, row.InvocationId }).IsUnique();
            entity.HasIndex(row => new { row.SessionId, row.State });
            entity.HasIndex(row => new { row.State, row.PluginId });
        });
        model.Entity<UsageSummaryRow>(entity =>
        {
            entity.ToTable("usage_summaries");
            entity.HasKey(row => row.OwnerId);
            // One summary row per session, removed with the session.
            entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.OwnerId).OnDelete(DeleteBehavior.Cascade);
        });

        model.Entity<AttachmentGrantRow>(entity =>
        {
            entity.ToTable("session_attachment_grants");
            entity.HasKey(row => new { row.SessionId, row.PreviewId });
            // A grant disappears when either its session or its preview is deleted.
            entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.SessionId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<PreviewRecordRow>().WithMany().HasForeignKey(row => row.PreviewId).OnDelete(DeleteBehavior.Cascade);
        });
    }

    /// <summary>
    /// Registers the source, file and search index tables. Unlike the session side, these links
    /// mostly cascade or set the foreign key to null, so deleting a parent row clears or detaches
    /// its dependents instead of being blocked.
    /// </summary>
    private static void ConfigureMemory(ModelBuilder model)
    {
        model.Entity<StoreIdentityRow>(entity =>
        {
            // The check constraint and the never-generated key together allow a single row, the
            // one with Singleton 1; without ValueGeneratedNever an integer key would be treated as
            // database-generated.
            entity.ToTable("store_identity", table => table.HasCheckConstraint("CK_store_identity_Singleton", "Singleton = 1"));
            entity.HasKey(row => row.Singleton);
            entity.Property(row => row.Singleton).ValueGeneratedNever();
            // Deleting the referenced source leaves the identity row with a null
            // TranscriptSourceId.
            entity.HasOne<SourceRow>().WithMany().HasForeignKey(row => row.TranscriptSourceId).OnDelete(DeleteBehavior.SetNull);
        });
        model.Entity<SourceRow>(entity =>
        {
            entity.ToTable("sources");
            entity.HasKey(row => row.Id);
            // The three counters default to zero when an insert omits them.
            entity.Property(row => row.ItemCount).HasDefaultValue(0L);
            entity.Property(row => row.PendingCount).HasDefaultValue(0L);
            entity.Property(row => row.UnavailableCount).HasDefaultValue(0L);
            // Application is unique only among rows whose Kind is 1; rows of other kinds may share
            // it.
            entity.HasIndex(row => row.Application).HasFilter("Kind = 1").IsUnique();
        });
        model.Entity<GitRepositoryRow>(entity =>
        {
            entity.ToTable("git_repositories");
            entity.HasKey(row => row.Id);
            entity.HasOne<SourceRow>().WithMany().HasForeignKey(row => row.SourceId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<GitBranchRow>(entity =>
        {
            entity.ToTable("git_branches");
            entity.HasKey(row => row.Id);
            entity.HasOne<GitRepositoryRow>().WithMany().HasForeignKey(row => row.RepositoryId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<GitWorktreeRow>(entity =>
        {
            entity.ToTable("git_worktrees");
            entity.HasKey(row => row.Id);
            entity.HasOne<GitRepositoryRow>().WithMany().HasForeignKey(row => row.RepositoryId).OnDelete(DeleteBehavior.Cascade);
            // A worktree outlives its branch: deleting the branch sets BranchId to null, while
            // deleting the repository removes the worktree.
            entity.HasOne<GitBranchRow>().WithMany().HasForeignKey(row => row.BranchId).OnDelete(DeleteBehavior.SetNull);
        });
        model.Entity<RecordRow>(entity =>
        {
            // Kind may only hold the two listed values.
            entity.ToTable("records", table => table.HasCheckConstraint(
                "CK_records_Kind",
                "Kind IN ('memory','file')"));
            entity.HasKey(row => row.Id);
            entity.HasIndex(row => new { row.Kind, row.AccountKey });
            // Records outlive their project, session and message; each link becomes null when the
            // parent goes.
            entity.HasOne<ProjectRow>().WithMany().HasForeignKey(row => row.ProjectId).OnDelete(DeleteBehavior.SetNull);
            entity.HasOne<SessionRow>().WithMany().HasForeignKey(row => row.SessionId).OnDelete(DeleteBehavior.SetNull);
            entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.MessageId).OnDelete(DeleteBehavior.SetNull);
        });
        model.Entity<FileRow>(entity =>
        {
            // A row with a GitObjectId must belong to a repository and have no worktree and no
            // path. A row with GitObjectId set and WorktreeId set fails the check; rows without a
            // GitObjectId are unrestricted here.
            entity.ToTable("files", table => table.HasCheckConstraint(
                "CK_files_Location",
                "(GitObjectId IS NULL) OR (RepositoryId IS NOT NULL AND WorktreeId IS NULL AND Path IS NULL)"));
            // The file shares its key with its record, so each record has at most one file row,
            // deleted along with the record.
            entity.HasKey(row => row.RecordId);
            entity.Property(row => row.Missing).HasDefaultValue(false);
            entity.HasOne<RecordRow>().WithMany().HasForeignKey(row => row.RecordId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<SourceRow>().WithMany().HasForeignKey(row => row.SourceId).OnDelete(DeleteBehavior.SetNull);
            entity.HasOne<GitRepositoryRow>().WithMany().HasForeignKey(row => row.RepositoryId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<GitWorktreeRow>().WithMany().HasForeignKey(row => row.WorktreeId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<FileCommitRow>(entity =>
        {
            entity.ToTable("file_commits");
            // One commit row per file and branch, removed when either is deleted.
            entity.HasKey(row => new { row.FileId, row.BranchId });
            entity.HasOne<FileRow>().WithMany().HasForeignKey(row => row.FileId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<GitBranchRow>().WithMany().HasForeignKey(row => row.BranchId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<WorktreeFileRow>(entity =>
        {
            entity.ToTable("worktree_files");
            // Links files to worktrees; removing either side removes the link.
            entity.HasKey(row => new { row.WorktreeId, row.FileId });
            entity.HasOne<GitWorktreeRow>().WithMany().HasForeignKey(row => row.WorktreeId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<FileRow>().WithMany().HasForeignKey(row => row.FileId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<MessageAttachmentRow>(entity =>
        {
            entity.ToTable("message_attachments");
            // Attachments are ordered by Position per message; deleting the message, preview or
            // file removes the attachment row.
            entity.HasKey(row => new { row.MessageId, row.Position });
            entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.MessageId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<PreviewRecordRow>().WithMany().HasForeignKey(row => row.PreviewId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<FileRow>().WithMany().HasForeignKey(row => row.FileId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<AttachmentQueueRow>(entity =>
        {
            entity.ToTable("attachment_queue");
            entity.HasKey(row => new { row.NodeId, row.Position });
            entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.NodeId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<IndexItemRow>(entity =>
        {
            // Exactly one target must be set: with MessageId and RecordId both null the test is
            // true <> true, which is false, and with both set it is false <> false, so both cases
            // are rejected.
            entity.ToTable("index_items", table => table.HasCheckConstraint(
                "CK_index_items_Target",
                "(MessageId IS NULL) <> (RecordId IS NULL)"));
            entity.HasKey(row => row.Id);
            // The filtered unique indexes give each message and each record at most one index
            // item.
            entity.HasIndex(row => row.MessageId).HasFilter("MessageId IS NOT NULL").IsUnique();
            entity.HasIndex(row => row.RecordId).HasFilter("RecordId IS NOT NULL").IsUnique();
            // The (State, Id) index supports scanning items in a given state in Id order.
            entity.HasIndex(row => new { row.State, row.Id });
            entity.HasIndex(row => new { row.SourceId, row.State });
            entity.HasOne<HistoryNodeRow>().WithMany().HasForeignKey(row => row.MessageId).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<RecordRow>().WithMany().HasForeignKey(row => row.RecordId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a source keeps its index items but clears their SourceId.
            entity.HasOne<SourceRow>().WithMany().HasForeignKey(row => row.SourceId).OnDelete(DeleteBehavior.SetNull);
        });
        model.Entity<IndexChunkRow>(entity =>
        {
            entity.ToTable("index_chunks");
            entity.HasKey(row => row.Id);
            // Chunks are deleted with their index item, and vectors and terms are deleted with
            // their chunk.
            entity.HasOne<IndexItemRow>().WithMany().HasForeignKey(row => row.ItemId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<IndexVectorRow>(entity =>
        {
            entity.ToTable("index_vectors");
            entity.HasKey(row => row.ChunkId);
            // ChunkId is copied from the chunk, never generated.
            entity.Property(row => row.ChunkId).ValueGeneratedNever();
            entity.HasIndex(row => row.Model);
            entity.HasOne<IndexChunkRow>().WithMany().HasForeignKey(row => row.ChunkId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<IndexTermRow>(entity =>
        {
            entity.ToTable("index_terms");
            entity.HasKey(row => row.ChunkId);
            entity.Property(row => row.ChunkId).ValueGeneratedNever();
            // The database computes and stores a tsvector from searchtext with the simple
            // configuration, so the application never writes Document; the GIN index below
            // searches it.
            entity.Property(row => row.Document).HasComputedColumnSql("to_tsvector('simple'::regconfig, searchtext)", stored: true);
            entity.HasIndex(row => row.Document).HasMethod("gin").HasDatabaseName("ix_index_terms_document");
            // WithOne makes this one-to-one: each chunk has at most one term row.
            entity.HasOne<IndexChunkRow>().WithOne().HasForeignKey<IndexTermRow>(row => row.ChunkId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<IndexNameRow>(entity =>
        {
            entity.ToTable("index_names");
            entity.HasKey(row => row.ItemId);
            entity.Property(row => row.ItemId).ValueGeneratedNever();
            // A GIN trigram index on SearchName; gin_trgm_ops comes from the pg_trgm extension
            // declared at the top of OnModelCreating.
            entity.HasIndex(row => row.SearchName).HasMethod("gin").HasOperators("gin_trgm_ops").HasDatabaseName("ix_index_names_trigram");
            entity.HasOne<IndexItemRow>().WithOne().HasForeignKey<IndexNameRow>(row => row.ItemId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<MutationOutcomeRow>(entity =>
        {
            entity.ToTable("mutation_outcomes");
            // Rows are keyed only by MutationId, so the same mutation can be stored once; no
            // relationships are declared.
            entity.HasKey(row => row.MutationId);
        });
    }

    /// <summary>
    /// Every relationship passed here gets DeleteBehavior.Restrict, so deleting a principal fails
    /// while any dependent row still references it.
    /// </summary>
    private static void Restrict(ReferenceCollectionBuilder relation) =>
        relation.OnDelete(DeleteBehavior.Restrict);
}
