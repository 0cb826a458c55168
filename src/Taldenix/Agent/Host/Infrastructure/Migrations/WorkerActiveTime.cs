#pragma warning disable 1591

using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute ties the migration to AgentDbContext, so it is applied only to that
    /// context's database. The Migration attribute's ID orders it among that context's migrations
    /// and is the value written to the migrations history table once Up has run, which is how EF
    /// skips it on later runs.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Taldenix.Agent.Host.Infrastructure.AgentDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261005030054_WorkerActiveTime")]
    public class WorkerActiveTime : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so it needs a default for rows already in the table. SQLite
            // rejects adding a NOT NULL column without one, and 0L fills every existing turn. Rows
            // inserted later through EF carry whatever value the entity holds, because the target
            // model below declares no database default for ActiveTicks.
            migrationBuilder.AddColumn<long>(
                name: "ActiveTicks",
                table: "background_worker_turns",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Reverses Up by removing ActiveTicks. Its stored values are discarded, and if Up runs
            // again every existing row starts over at 0.
            migrationBuilder.DropColumn(
                name: "ActiveTicks",
                table: "background_worker_turns");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This is metadata on the model only. It records a version string and adds nothing to
            // the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // chat_messages is keyed by Id alone and has no secondary index.
            // HistoryNodeRow.MessageId and ModelResponseRow.MessageId both reference it with
            // Restrict, so a message can't be deleted while either kind of row still points at it.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", b =>
                {
                    // ValueGeneratedOnAdd lets EF supply a new Guid on insert when the entity's Id
                    // is still Guid.Empty. An Id set by the caller is kept as given.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // The message text is stored together with its format kind and version on the
                    // same row, so a reader gets the format tag with every message. All three
                    // columns are required, and the version is a non-null int.
                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MessageFormatVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("chat_messages");
                });

            // context_checkpoints has a required delta, a required execution context and an
            // optional head history node, all with Restrict. A delta, context or node can't be
            // removed while a checkpoint still references it. ContextReplacementRow references
            // this table through the pair (ExecutionContextId, Id), not Id alone.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ContextDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    // HeadNodeId is nullable. A checkpoint may have no head node, and the optional
                    // foreign key below checks the value only when it is set.
                    b.Property<global::System.Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Secondary indexes on ContextDeltaId and HeadNodeId speed up finding
                    // checkpoints by delta or by node. They also make the Restrict checks on those
                    // foreign keys cheap when a delta or node is deleted.
                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    // Each execution context can hold at most one checkpoint per StoreVersion. For
                    // example, two rows for context A with StoreVersion 5 conflict on insert,
                    // while context A version 5 and context B version 5 can coexist.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.ToTable("context_checkpoints");
                });

            // context_delta_entries holds the ordered entries of one delta. The composite key
            // (DeltaId, Index) means a delta D with entries 0, 1 and 2 rejects a second row (D,
            // 1). Both Data and Hash are required blobs.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaEntryRow", b =>
                {
                    b.Property<global::System.Guid>("DeltaId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Index")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<byte[]>("Hash")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // The composite primary key doubles as the lookup index for all entries of a
                    // delta, since DeltaId is its leading column. No separate index on DeltaId is
                    // needed for the foreign key below.
                    b.HasKey("DeltaId", "Index");

                    b.ToTable("context_delta_entries");
                });

            // context_deltas forms a tree through the optional self reference ParentDeltaId.
            // Checkpoints, fork boundaries and native checkpoints point at deltas, and entries
            // hang off each delta.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Depth")
                        .HasColumnType("INTEGER");

                    // EntriesOffset is the only nullable int here. Depth, EntryCount, KeptEntries
                    // and Length are all non-null, so they read as 0 rather than null when unset.
                    b.Property<int?>("EntriesOffset")
                        .HasColumnType("INTEGER");

                    b.Property<int>("EntryCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("FormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Header")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<int>("KeptEntries")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Length")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("ParentDeltaId")
                        .HasColumnType("TEXT");

                    // Sha256 and Header are required blobs, so a delta row can't be saved without
                    // both.
                    b.Property<byte[]>("Sha256")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.HasKey("Id");

                    // The index on ParentDeltaId serves lookups of a delta's children. It also
                    // serves the Restrict check that blocks deleting a parent which still has
                    // children, so a chain is removed leaf first.
                    b.HasIndex("ParentDeltaId");

                    b.ToTable("context_deltas");
                });

            // context_media is keyed by (SourceId, Index), so one source holds numbered items
            // 0..n. The model declares no foreign key for SourceId or for the owner pair, so the
            // database does not check either against another table.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextMediaRow", b =>
                {
                    b.Property<global::System.Guid>("SourceId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Index")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.HasKey("SourceId", "Index");

                    // The (OwnerKind, OwnerId) index serves fetching all media of one owner. An
                    // owner is named by a kind number plus a Guid throughout this schema, matching
                    // ConversationOwnerRow's composite key.
                    b.HasIndex("OwnerKind", "OwnerId");

                    b.ToTable("context_media");
                });

            // context_prompt_originals stores one content blob per UnitId, along with its format
            // kind and version. Like context_media it is indexed by owner pair and has no foreign
            // key declared.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextPromptOriginalRow", b =>
                {
                    b.Property<global::System.Guid>("UnitId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Content")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("FormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("FormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.HasKey("UnitId");

                    b.HasIndex("OwnerKind", "OwnerId");

                    b.ToTable("context_prompt_originals");
                });

            // context_replacements links an execution context to an original checkpoint and, once
            // set, an accepted checkpoint. Both links are composite foreign keys that include
            // ExecutionContextId, so each checkpoint must belong to the same context as the
            // replacement row.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AcceptedCheckpointId is nullable. While it is null, the composite foreign
                    // key through (ExecutionContextId, AcceptedCheckpointId) is not checked,
                    // because SQL does not enforce a foreign key when any of its columns is null.
                    b.Property<global::System.Guid?>("AcceptedCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OriginalCheckpointId")
                        .HasColumnType("TEXT");

                    // PreContinuationMigrationProposal is the one nullable text column here.
                    // Proposal, its format kind and Configuration are all required.
                    b.Property<string>("PreContinuationMigrationProposal")
                        .HasColumnType("TEXT");

                    b.Property<string>("Proposal")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ProposalFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ProposalFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SelectionRevision")
                        .HasColumnType("INTEGER");

                    // State is a concurrency token. EF adds its original value to the WHERE clause
                    // of every UPDATE or DELETE of this row and throws
                    // DbUpdateConcurrencyException when zero rows match. For example, two writers
                    // both load State 0 and the first saves 1; the second save then finds no row
                    // with State 0 and fails.
                    b.Property<int>("State")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique index allows at most one replacement row per original checkpoint
                    // across the whole table, whatever its execution context.
                    b.HasIndex("OriginalCheckpointId")
                        .IsUnique();

                    // These three indexes all lead with ExecutionContextId. They serve per-context
                    // lookups by accepted checkpoint, by original checkpoint or by State, and the
                    // first two back the composite foreign keys declared further down.
                    b.HasIndex("ExecutionContextId", "AcceptedCheckpointId");

                    b.HasIndex("ExecutionContextId", "OriginalCheckpointId");

                    b.HasIndex("ExecutionContextId", "State");

                    b.ToTable("context_replacements");
                });

            // conversation_messages declares no foreign keys. Sender, recipient and reply target
            // are stored as kind and Guid or plain Guid values that the database does not check.
            // Revision is its concurrency token.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationMessageRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatorPluginId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Deadline and QuestionState are nullable while Created is not. A message can
                    // exist without a deadline or question state.
                    b.Property<long?>("Deadline")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Delivery")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("InputId")
                        .HasColumnType("TEXT");

                    b.Property<string>("InvocationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("OutcomeInputId")
                        .HasColumnType("TEXT");

                    b.Property<int?>("QuestionState")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("RecipientId")
                        .HasColumnType("TEXT");

                    b.Property<int>("RecipientKind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("ReplyTo")
                        .HasColumnType("TEXT");

                    b.Property<string>("Request")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Revision is checked on UPDATE and DELETE like every concurrency token. A
                    // save based on a stale Revision affects no row, and EF then throws
                    // DbUpdateConcurrencyException.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("RunId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SenderId")
                        .HasColumnType("TEXT");

                    b.Property<int>("SenderKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The bool is stored as INTEGER 0 or 1, so the index below compares it as a
                    // number.
                    b.Property<bool>("WaitForReply")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // (QuestionState, Deadline) lets queries filter on a state and then range over
                    // or order by deadline. A query on Deadline alone can't use this index,
                    // because Deadline is not its leading column.
                    b.HasIndex("QuestionState", "Deadline");

                    // This index narrows by sender, then question state, then WaitForReply. It
                    // serves lookups of one sender's messages in a given state.
                    b.HasIndex("SenderKind", "SenderId", "QuestionState", "WaitForReply");

                    // A sender can record only one message per (RunId, InvocationId). Inserting
                    // the same combination again, for example on a retry, fails with a unique
                    // constraint violation instead of creating a duplicate row.
                    b.HasIndex("SenderKind", "SenderId", "RunId", "InvocationId")
                        .IsUnique();

                    b.ToTable("conversation_messages");
                });

            // conversation_owners is keyed by (Kind, Id), and the same pair appears as OwnerKind
            // and OwnerId across many tables. Execution contexts, input deliveries, usage
            // operations and workers all require a matching owner row.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    // ContextSelectionRevision is this table's concurrency token. ActivitySequence
                    // and the usage flags are not, so they don't take part in the conflict check.
                    b.Property<long>("ContextSelectionRevision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // CurrentContextId is nullable. The foreign key through (Kind, Id,
                    // CurrentContextId) is checked only once it is set. An owner can therefore be
                    // inserted first, then its context, then the owner updated to point at it,
                    // since the context itself requires the owner to exist.
                    b.Property<global::System.Guid?>("CurrentContextId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasUnmeasuredUsageHistory")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("UsageHistoryInitialized")
                        .HasColumnType("INTEGER");

                    b.HasKey("Kind", "Id");

                    b.HasIndex("HeadNodeId");

                    // (Kind, Id, CurrentContextId) backs the composite foreign key to
                    // execution_contexts, so that relationship can be checked by index.
                    b.HasIndex("Kind", "Id", "CurrentContextId");

                    b.ToTable("conversation_owners");
                });

            // execution_contexts has a required owner pair, and the unique (OwnerKind, OwnerId,
            // Sequence) index numbers each owner's contexts. The triple (OwnerKind, OwnerId, Id)
            // is the principal key that ConversationOwnerRow and ToolProjectionRow reference.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    // NativeHandle and SourceContextId are nullable here. No foreign key is
                    // declared for SourceContextId, so it is not checked against this table.
                    b.Property<string>("NativeHandle")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("SourceContextId")
                        .HasColumnType("TEXT");

                    // StoreVersion is the concurrency token. An UPDATE made with a stale
                    // StoreVersion changes no row, and EF throws DbUpdateConcurrencyException.
                    b.Property<long>("StoreVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // For example, owner (1, X) with contexts at Sequence 1, 2 and 3 rejects
                    // another context at Sequence 2, while a different owner can reuse 2.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("execution_contexts");
                });

            // fork_boundaries records a source context with its configuration. It has a required
            // context delta and an optional head node, both Restrict. HistoryNodeRow.BoundaryId
            // points back here.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("ContextDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    // SourceContextId is required but has no declared foreign key, so the database
                    // does not check it against execution_contexts.
                    b.Property<global::System.Guid>("SourceContextId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    b.ToTable("fork_boundaries");
                });

            // history_nodes is a tree through ParentId, with a second self reference through
            // Anchor. Each node may link to a boundary, message, model response or tool result.
            // Every one of these links is optional and Restrict, so a referenced row can't be
            // deleted while a node points at it.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("Anchor")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("BoundaryId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("MessageId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OriginId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OriginKind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("ParentId")
                        .HasColumnType("TEXT");

                    // Position is a required int and Role and Text are required strings.
                    // Provenance is the only nullable text.
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Provenance")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("ResponseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("ToolResultId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Anchor");

                    // These four unique indexes are on nullable columns. SQLite treats NULLs as
                    // distinct, so any number of nodes may leave a link empty, but a given
                    // boundary, message, response or tool result can be referenced by at most one
                    // node.
                    b.HasIndex("BoundaryId")
                        .IsUnique();

                    b.HasIndex("MessageId")
                        .IsUnique();

                    // The ParentId index serves finding a node's children. It also serves the
                    // Restrict check that blocks deleting a parent which still has children.
                    b.HasIndex("ParentId");

                    b.HasIndex("ResponseId")
                        .IsUnique();

                    b.HasIndex("ToolResultId")
                        .IsUnique();

                    // This index serves per-origin queries ordered or ranged by ActivitySequence.
                    // Rows with a null ActivitySequence are included in the index too.
                    b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

                    b.ToTable("history_nodes");
                });

            // input_attachments holds numbered attachments per input. The key (InputId, Index)
            // rejects a second attachment with the same index for the same input.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    b.Property<global::System.Guid>("InputId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Index")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    // InputId is also a required foreign key to input_deliveries with Restrict.
                    // Attachments must be deleted before their delivery row.
                    b.HasKey("InputId", "Index");

                    b.ToTable("input_attachments");
                });

            // input_deliveries belongs to a required owner pair and is numbered per owner by the
            // unique Sequence index. PromptQueueRow references it through (OwnerKind, OwnerId,
            // Id), so a queued prompt must match both a delivery's owner and its Id.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // ActivitySequence, Diagnostic, Provenance and the three OmittedAttachments
                    // columns are nullable. Attempts, Origin and Text must be present.
                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Attempts")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Diagnostic")
                        .HasColumnType("TEXT");

                    // Discarded is a plain bool stored as 0 or 1. Nothing in the model indexes it.
                    b.Property<bool>("Discarded")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OmittedAttachments")
                        .HasColumnType("TEXT");

                    b.Property<string>("OmittedAttachmentsFormatKind")
                        .HasColumnType("TEXT");

                    b.Property<int?>("OmittedAttachmentsFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Provenance")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // For example, owner (1, X) with deliveries at Sequence 1 and 2 rejects a
                    // second delivery at 2, while a different owner starts its own numbering.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("input_deliveries");
                });

            // The migration_journal table holds one row per attempt. State is free text, not an
            // int, and only Cohort and State are required.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOperationRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Cohort")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ConnectionsExisted is a nullable bool. Null is kept apart from false, as
                    // distinct values in the INTEGER column.
                    b.Property<bool?>("ConnectionsExisted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ConnectionsPath")
                        .HasColumnType("TEXT");

                    b.Property<string>("ConnectionsSha256")
                        .HasColumnType("TEXT");

                    b.Property<string>("Diagnostic")
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The State index serves looking up journal rows by state.
                    b.HasIndex("State");

                    // Each cohort can have only one row per Attempt number. For example, attempts
                    // 1 and 2 for the same cohort coexist, but a second attempt 2 is rejected.
                    b.HasIndex("Cohort", "Attempt")
                        .IsUnique();

                    b.ToTable("migration_journal");
                });

            // migration_journal_originals is keyed by (OperationId, Column, RowId). Column carries
            // no IsRequired, but as part of the primary key it can't be null. Text and FormatKind
            // are nullable, while Sha256 is required.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOriginalRow", b =>
                {
                    b.Property<global::System.Guid>("OperationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Column")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("RowId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FormatKind")
                        .HasColumnType("TEXT");

                    b.Property<int?>("FormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Text")
                        .HasColumnType("TEXT");

                    // The primary key leads with OperationId, so it also serves the foreign key to
                    // migration_journal declared below. That key is Restrict, so journal rows
                    // can't be deleted while originals remain.
                    b.HasKey("OperationId", "Column", "RowId");

                    b.ToTable("migration_journal_originals");
                });

            // model_responses requires a chat message through MessageId, and the unique index
            // makes that link one-to-one. ExecutionContextId is required but has no declared
            // foreign key.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Execution")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("MessageId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OriginId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OriginKind")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("MessageId")
                        .IsUnique();

                    // The (OriginKind, OriginId) index serves fetching all responses of one
                    // origin.
                    b.HasIndex("OriginKind", "OriginId");

                    b.ToTable("model_responses");
                });

            // native_context_checkpoints mirrors context_checkpoints, except that ContextDeltaId
            // is optional and NativeHandle is required. It also adds a text BoundaryId that is
            // neither a Guid nor a foreign key.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BoundaryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("ContextDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeHandle")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    // The unique index allows one native checkpoint per (ExecutionContextId,
                    // StoreVersion). The non-unique index after it adds BoundaryId in the middle,
                    // for lookups within a context by boundary and then version.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

                    b.ToTable("native_context_checkpoints");
                });

            // projects has almost every column nullable except WorkingDirectory, Archived,
            // Position and Revision. Revision is the concurrency token, and sessions reference a
            // project with Restrict.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ProjectRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AgentName")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Archived")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Color")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultModel")
                        .HasColumnType("TEXT");

                    b.Property<string>("Directories")
                        .HasColumnType("TEXT");

                    b.Property<int?>("FilePermission")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Icon")
                        .HasColumnType("TEXT");

                    b.Property<string>("Instructions")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<long>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkingDirectory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The WorkingDirectory index below is not unique, so several projects may
                    // share one directory. The Archived index serves filtering by that flag.
                    b.HasIndex("Archived");

                    b.HasIndex("WorkingDirectory");

                    b.ToTable("projects");
                });

            // prompt_queue is keyed by PromptId, which must equal the Id of an input delivery that
            // has the same owner pair. The unique Sequence index orders an owner's queue, and
            // ClaimId is nullable.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.Property<global::System.Guid>("PromptId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("ClaimId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("PromptId");

                    // (OwnerKind, OwnerId, PromptId) backs the composite foreign key to
                    // input_deliveries. The unique (OwnerKind, OwnerId, Sequence) index keeps one
                    // queue position per owner, so two prompts can't take the same slot.
                    b.HasIndex("OwnerKind", "OwnerId", "PromptId");

                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("prompt_queue");
                });

            // sessions requires a project with Restrict. Revision is the only concurrency token,
            // so changes to QueueRevision or NextPromptSequence alone are not conflict-checked.
            // WorkerRow references sessions through the pair (ProjectId, Id).
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowRuntimeBackgroundWork")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Archived")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Grants")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Mode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Model")
                        .HasColumnType("TEXT");

                    b.Property<long>("NextPromptSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrimaryDirectory")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("QueuePaused")
                        .HasColumnType("INTEGER");

                    b.Property<long>("QueueRevision")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // SourceSessionId is nullable and has no declared foreign key, so it is not
                    // checked against this table.
                    b.Property<global::System.Guid?>("SourceSessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Updated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // This index serves listing a project's sessions filtered by Archived and
                    // ordered or ranged by Updated, with the columns in that order.
                    b.HasIndex("ProjectId", "Archived", "Updated");

                    b.ToTable("sessions");
                });

            // tool_projections hangs off a tool result and an execution context. Its two unique
            // indexes limit duplicate projections, and its context must belong to the same owner
            // pair as the row itself.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Destination")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RetryFingerprint")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("ToolResultId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // A tool result can have at most one projection per Sequence. It also has at
                    // most one per (Destination, RetryFingerprint), so a retried projection with
                    // the same fingerprint to the same destination is rejected instead of
                    // duplicated.
                    b.HasIndex("ToolResultId", "Sequence")
                        .IsUnique();

                    // (OwnerKind, OwnerId, ExecutionContextId) backs the composite foreign key to
                    // execution_contexts. It also serves listing projections per owner and
                    // context.
                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                        .IsUnique();

                    b.ToTable("tool_projections");
                });

            // tool_result_payloads stores only a required Payload text under its Id. A payload is
            // reached through ToolResultRow.PayloadId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("tool_result_payloads");
                });

            // tool_results requires a payload, and the unique PayloadId index makes that
            // one-to-one. Each (RunId, InvocationId) pair appears once. The request timing columns
            // and ActivitySequence are nullable.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Disposition")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Feature")
                        .HasColumnType("TEXT");

                    b.Property<string>("InvocationId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OriginId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OriginKind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("PayloadId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("RequestCreatedTicks")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RequestDeadlineTicks")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RequestState")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RetryFingerprint")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("RunId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToolId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("UserRequest")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique PayloadId index means two tool results can't share a payload row.
                    // Deleting a payload is also blocked while its result exists, because the link
                    // is Restrict.
                    b.HasIndex("PayloadId")
                        .IsUnique();

                    // The (Feature, ToolId) index is not unique. Feature is nullable, so results
                    // without a feature are still indexed.
                    b.HasIndex("Feature", "ToolId");

                    // The unique (RunId, InvocationId) index rejects a second result for the same
                    // invocation within a run.
                    b.HasIndex("RunId", "InvocationId")
                        .IsUnique();

                    b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

                    b.ToTable("tool_results");
                });

            // usage_operations is keyed by (OwnerKind, OwnerId, Id), so an operation Id only needs
            // to be unique within its owner. The owner pair must exist in conversation_owners.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // Complete, Conflict, Native and Settled are independent bools. The model
                    // places no constraint on which combinations may occur.
                    b.Property<bool>("Complete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Conflict")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedTicks")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Native")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("ParentRunId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Purpose")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Route")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Settled")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedTicks")
                        .HasColumnType("INTEGER");

                    b.HasKey("OwnerKind", "OwnerId", "Id");

                    b.ToTable("usage_operations");
                });

            // usage_receipts is keyed by owner pair, OperationId and RequestId. RequestId has no
            // IsRequired, but as part of the primary key it can't be null. The first three columns
            // must match an existing usage operation.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OperationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestId")
                        .HasColumnType("TEXT");

                    // Each token count is a nullable long, so a missing count is stored as null
                    // and kept apart from a measured 0.
                    b.Property<long?>("CacheWriteInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CachedInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedTicks")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("InputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("OutputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ReasoningOutputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Route")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("TotalTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UpdatedTicks")
                        .HasColumnType("INTEGER");

                    // The key leads with the operation's owner and Id. It also serves the
                    // composite foreign key to usage_operations and fetching all receipts of one
                    // operation.
                    b.HasKey("OwnerKind", "OwnerId", "OperationId", "RequestId");

                    b.ToTable("usage_receipts");
                });

            // background_workers rows share their Id with a conversation owner of kind OwnerKind.
            // The Id is not value-generated here and must be set before insert. Each worker's
            // originating session must belong to the worker's ProjectId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // No ValueGeneratedOnAdd here, unlike most keys. The Id has to match an
                    // existing conversation_owners row, so the caller supplies it.
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HeldForResume")
                        .HasColumnType("INTEGER");

                    b.Property<long>("NextPromptSequence")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("OriginatingSessionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OwnerPluginId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("QueuePaused")
                        .HasColumnType("INTEGER");

                    b.Property<long>("QueueRevision")
                        .HasColumnType("INTEGER");

                    // Revision is the concurrency token. QueueRevision, NextPromptSequence and
                    // State can change without conflict checks unless Revision changes too.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sequence is unique across all workers, not per owner or project.
                    b.HasIndex("Sequence")
                        .IsUnique();

                    // These indexes serve per-session, per-plugin and per-project lookups, as well
                    // as scans by State in Sequence order. (ProjectId, OriginatingSessionId) also
                    // backs the composite foreign key to sessions.
                    b.HasIndex("OriginatingSessionId", "State");

                    b.HasIndex("OwnerKind", "Id");

                    b.HasIndex("OwnerPluginId", "State");

                    b.HasIndex("ProjectId", "OriginatingSessionId");

                    b.HasIndex("State", "Sequence");

                    b.ToTable("background_workers", t =>
                        {
                            // The check constraint rejects any insert or update whose OwnerKind is
                            // not 1. Every worker therefore references the conversation owner with
                            // kind 1 and the same Id.
                            t.HasCheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1");
                        });
                });

            // background_worker_turns is keyed by ResponseId. Each worker numbers its turns
            // through the unique (WorkerId, Number) index. Started and Ended are nullable, while
            // Created and ActiveTicks are not.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    b.Property<global::System.Guid>("ResponseId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // This is the column added by Up. It is a non-null long with no database
                    // default declared in this model.
                    b.Property<long>("ActiveTicks")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompletionDigest")
                        .HasColumnType("TEXT");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("Ended")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Number")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Outcome")
                        .HasColumnType("TEXT");

                    b.Property<string>("Prompt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long?>("Started")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("WorkerId")
                        .HasColumnType("TEXT");

                    b.HasKey("ResponseId");

                    // For example, worker W with turns 1 and 2 rejects another turn numbered 2,
                    // while another worker can use 2.
                    b.HasIndex("WorkerId", "Number")
                        .IsUnique();

                    b.ToTable("background_worker_turns");
                });

            // The remaining Entity calls declare the relationships. Most are Restrict, so deleting
            // a referenced row fails while any dependent still points at it. Dependents have to be
            // removed before their principals.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    // Both the delta and the execution context are required. The head node is
                    // optional, so a null HeadNodeId is not checked.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ContextDeltaId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaEntryRow", b =>
                {
                    // This is the only Cascade rule in the model. Deleting a delta deletes all of
                    // its entries with it.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("DeltaId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
                    // The optional self reference lets a delta with a null ParentDeltaId act as a
                    // root. Restrict blocks deleting a parent while children remain.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ParentDeltaId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // HasPrincipalKey makes EF treat (ExecutionContextId, Id) on
                    // context_checkpoints as an alternate key. For example, a replacement for
                    // context A with AcceptedCheckpointId C must match a checkpoint whose
                    // ExecutionContextId is A and whose Id is C. The same check applies to
                    // OriginalCheckpointId below, which is required.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "AcceptedCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "OriginalCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // (Kind, Id, CurrentContextId) must match an execution context's (OwnerKind,
                    // OwnerId, Id). An owner's current context must therefore be one of its own
                    // contexts; the check is skipped while CurrentContextId is null.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id", "CurrentContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    // A context requires its owner pair to exist. Combined with the reverse link
                    // above, an owner row has to be inserted before its contexts.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", b =>
                {
                    // A fork boundary requires its delta, and its head node is optional. Both are
                    // Restrict.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ContextDeltaId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", b =>
                {
                    // Anchor and ParentId both point back into history_nodes. Restrict blocks
                    // deleting any node still used as another node's anchor or parent.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("Anchor")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // These four optional links tie a node to a boundary, chat message, model
                    // response or tool result. With the unique indexes above, each target backs at
                    // most one node.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", null)
                        .WithMany()
                        .HasForeignKey("BoundaryId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", null)
                        .WithMany()
                        .HasForeignKey("MessageId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("ParentId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", null)
                        .WithMany()
                        .HasForeignKey("ResponseId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("ToolResultId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    // An attachment requires its input delivery. Restrict means attachments must
                    // be removed before the delivery row.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    // A delivery requires its owner pair in conversation_owners.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOriginalRow", b =>
                {
                    // Originals require their journal operation, and Restrict keeps an operation
                    // from being deleted while originals remain.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.MigrationOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OperationId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    // Each model response requires its chat message. The message can't be deleted
                    // while the response exists.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", null)
                        .WithMany()
                        .HasForeignKey("MessageId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    // Unlike context_checkpoints, the delta link here has no IsRequired, so a
                    // native checkpoint may exist without a delta.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ContextDeltaId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    // The queue row's (OwnerKind, OwnerId, PromptId) must match a delivery's
                    // (OwnerKind, OwnerId, Id). A prompt can only be queued under the owner its
                    // delivery belongs to.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "PromptId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    // A session requires its project, and Restrict blocks deleting a project that
                    // still has sessions.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ProjectRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    // A projection requires its tool result. The composite link below also
                    // requires its execution context to belong to the projection's own owner pair.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("ToolResultId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    // A tool result requires its payload. The payload row must therefore exist
                    // first and can't be deleted while the result does.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", null)
                        .WithMany()
                        .HasForeignKey("PayloadId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    // A usage operation requires its owner pair. Receipts below in turn require
                    // the operation.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    // The receipt's (OwnerKind, OwnerId, OperationId) must match the operation's
                    // primary key in the same column order.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "OperationId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // The worker's (OwnerKind, Id) must match a conversation owner's (Kind, Id).
                    // Given the check constraint, that is always kind 1 with the worker's own Id.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // (ProjectId, OriginatingSessionId) must match a session's (ProjectId, Id). A
                    // worker can't name a session from a different project than its own.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId", "OriginatingSessionId")
                        .HasPrincipalKey("ProjectId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    // WithMany names WorkerRow's Turns collection, which is the same navigation
                    // configured below. Restrict means a worker's turns must be deleted before the
                    // worker.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.WorkerRow", null)
                        .WithMany("Turns")
                        .HasForeignKey("WorkerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // Turns is a collection navigation on WorkerRow that loads the worker's turn
                    // rows through WorkerId.
                    b.Navigation("Turns");
                });
#pragma warning restore 612, 618
        }
    }
}
