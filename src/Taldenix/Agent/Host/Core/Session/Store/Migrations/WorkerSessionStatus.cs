/*
 * Removes the State column from background_workers along with the three indexes that include it,
 * and can put them back. Up drops the indexes first and the column last. Down adds the column
 * first and then rebuilds the indexes, so no index ever names a column that is absent.
 * BuildTargetModel describes the whole entity model once Up has run, in two passes. The first pass
 * gives each table's columns, keys and indexes. The second gives the foreign keys between the
 * tables. In that model the worker entity has no State property and none of its indexes mention
 * it.
 */
namespace Taldenix.Agent.Host.Core.Session.Store.Migrations
{
    using System;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <summary>
    /// Removes the retired worker lifecycle field.
    /// </summary>
    [DbContext(typeof(Taldenix.Agent.Host.Infrastructure.AgentDbContext))]
    [Migration("20261014202016_WorkerSessionStatus")]
    public class WorkerSessionStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each of the three indexes dropped here lists State as one of its columns. All three
            // must be gone before the last step of Up removes State itself, so this order has to
            // stay as it is.
            migrationBuilder.DropIndex(name: "IX_background_workers_OriginatingSessionId_State", table: "background_workers");

            // This index is keyed by owner plugin id and then State. Once it is dropped, the
            // target model keeps no index that contains OwnerPluginId at all.
            migrationBuilder.DropIndex(name: "IX_background_workers_OwnerPluginId_State", table: "background_workers");

            // State led this index, with Sequence second. After the drop, lookups by Sequence
            // alone are still served by the unique Sequence index that the target model keeps for
            // background_workers.
            migrationBuilder.DropIndex(name: "IX_background_workers_State_Sequence", table: "background_workers");

            // Dropping the column discards every stored State value. Down can restore the column
            // but not those values.
            migrationBuilder.DropColumn(name: "State", table: "background_workers");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Re-adds State as a non-null INTEGER. Existing rows need a value for a non-null
            // column, so each gets the default of 0. A worker row that exists when Down runs
            // therefore comes back with State 0, whatever value it held before Up ran.
            migrationBuilder.AddColumn<int>(name: "State", table: "background_workers", type: "INTEGER", nullable: false,
                defaultValue: 0);

            // Indexes are recreated only after the column exists, the reverse of the order in Up.
            // Each keeps its old name, so a later run of Up can drop it again by that same name.
            migrationBuilder.CreateIndex(name: "IX_background_workers_OriginatingSessionId_State", table: "background_workers", columns: new[] { "OriginatingSessionId", "State" });

            // Restores the owner-plugin index with State as its second column, matching the one Up
            // dropped.
            migrationBuilder.CreateIndex(name: "IX_background_workers_OwnerPluginId_State", table: "background_workers", columns: new[] { "OwnerPluginId", "State" });

            // Restores the index that leads with State. Right after Down every row holds the
            // default 0, so all entries share one State value and are effectively ordered by
            // Sequence alone.
            migrationBuilder.CreateIndex(name: "IX_background_workers_State_Sequence", table: "background_workers", columns: new[] { "State", "Sequence" });
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the product version annotation for the target model. It is metadata only and
            // adds nothing to the database schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // The first pass declares scalar properties, keys and indexes. Entities are named by
            // their full type name as a string, and the same names are reused in the relationship
            // pass further down. A name must match exactly for both passes to configure one
            // entity.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", b =>
                {
                    // Id is a Guid stored as TEXT. ValueGeneratedOnAdd marks it as receiving a
                    // value when a row is inserted without one, which for a Guid key is produced
                    // on the client.
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string>("Message").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("MessageFormatKind").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("MessageFormatVersion").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Passing a null schema places the table in the default schema. Every entity
                    // in this model does the same.
                    b.ToTable("chat_messages", (string?)null);
                });

            // A checkpoint ties an execution context to a context delta and, optionally, to a head
            // history node. Those links are declared in the relationship pass below.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<Guid>("ContextDeltaId").HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId").HasColumnType("TEXT");

                    // HeadNodeId is nullable, so the link to HistoryNodeRow configured later is
                    // optional. A checkpoint with a null head is still valid.
                    b.Property<Guid?>("HeadNodeId").HasColumnType("TEXT");

                    // StoreVersion is a long stored as INTEGER. The unique index below combines it
                    // with the execution context.
                    b.Property<long>("StoreVersion").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    // One execution context can hold at most one checkpoint per StoreVersion. For
                    // example, a second checkpoint for context X with version 5 is rejected while
                    // the first exists.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.ToTable("context_checkpoints", (string?)null);
                });

            // Entries have no surrogate id. The composite key (DeltaId, Index) makes an entry's
            // position within its delta its identity, so Index values must be distinct within one
            // delta but may repeat across deltas.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaEntryRow", b =>
                {
                    b.Property<Guid>("DeltaId").HasColumnType("TEXT");

                    b.Property<int>("Index").HasColumnType("INTEGER");

                    // Data and Hash are both required BLOBs, so an entry cannot be saved with
                    // either left null.
                    b.Property<byte[]>("Data").IsRequired().HasColumnType("BLOB");

                    b.Property<byte[]>("Hash").IsRequired().HasColumnType("BLOB");

                    b.HasKey("DeltaId", "Index");

                    b.ToTable("context_delta_entries", (string?)null);
                });

            // Deltas can point at a parent delta through ParentDeltaId. A delta with a null parent
            // has no predecessor.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<int>("Depth").HasColumnType("INTEGER");

                    // EntriesOffset is nullable, unlike the other counters in this entity, which
                    // are non-nullable ints and always stored.
                    b.Property<int?>("EntriesOffset").HasColumnType("INTEGER");

                    b.Property<int>("EntryCount").HasColumnType("INTEGER");

                    b.Property<string>("FormatKind").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("FormatVersion").HasColumnType("INTEGER");

                    b.Property<byte[]>("Header").IsRequired().HasColumnType("BLOB");

                    b.Property<int>("KeptEntries").HasColumnType("INTEGER");

                    b.Property<int>("Length").HasColumnType("INTEGER");

                    b.Property<Guid?>("ParentDeltaId").HasColumnType("TEXT");

                    b.Property<byte[]>("Sha256").IsRequired().HasColumnType("BLOB");

                    // Id is the single-column key that entries, checkpoints, fork boundaries and
                    // child deltas all refer to.
                    b.HasKey("Id");

                    // This index backs the self-referencing foreign key and lets the children of a
                    // given delta be found without a table scan.
                    b.HasIndex("ParentDeltaId");

                    b.ToTable("context_deltas", (string?)null);
                });

            // Media rows are keyed by (SourceId, Index), so one source can own several ordered
            // media items.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextMediaRow", b =>
                {
                    b.Property<Guid>("SourceId").HasColumnType("TEXT");

                    b.Property<int>("Index").HasColumnType("INTEGER");

                    b.Property<byte[]>("Data").IsRequired().HasColumnType("BLOB");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.HasKey("SourceId", "Index");

                    // OwnerKind and OwnerId are indexed together so all media for one owner can be
                    // found in a single range.
                    b.HasIndex("OwnerKind", "OwnerId");

                    b.ToTable("context_media", (string?)null);
                });

            // Unlike most entities here, the key column is named UnitId rather than Id. It is
            // still a Guid generated on add.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextPromptOriginalRow", b =>
                {
                    b.Property<Guid>("UnitId").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<byte[]>("Content").IsRequired().HasColumnType("BLOB");

                    b.Property<string>("FormatKind").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("FormatVersion").HasColumnType("INTEGER");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.HasKey("UnitId");

                    // Indexed by (OwnerKind, OwnerId), the same owner pair used across the model
                    // to identify a conversation owner.
                    b.HasIndex("OwnerKind", "OwnerId");

                    b.ToTable("context_prompt_originals", (string?)null);
                });

            // A replacement belongs to one execution context and refers to two checkpoints of that
            // context. The original is required and the accepted one is optional.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<Guid?>("AcceptedCheckpointId").HasColumnType("TEXT");

                    b.Property<string>("Configuration").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion").HasColumnType("INTEGER");

                    b.Property<Guid>("ExecutionContextId").HasColumnType("TEXT");

                    b.Property<Guid>("OriginalCheckpointId").HasColumnType("TEXT");

                    // Declared as string?, so this column accepts NULL, while Proposal and
                    // Configuration are required.
                    b.Property<string?>("PreContinuationMigrationProposal").HasColumnType("TEXT");

                    b.Property<string>("Proposal").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("ProposalFormatKind").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("ProposalFormatVersion").HasColumnType("INTEGER");

                    b.Property<long>("SelectionRevision").HasColumnType("INTEGER");

                    // State is a concurrency token. An update or delete issued through EF includes
                    // the State value it originally read in its WHERE clause. If another writer
                    // changed State in between, no row matches and EF raises a concurrency
                    // conflict instead of overwriting the change.
                    b.Property<int>("State").IsConcurrencyToken().HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // OriginalCheckpointId is unique across the whole table, so a given checkpoint
                    // can be the original of at most one replacement.
                    b.HasIndex("OriginalCheckpointId")
                        .IsUnique();

                    // These two composite indexes match the composite foreign keys declared later.
                    // Each pairs ExecutionContextId with a checkpoint id.
                    b.HasIndex("ExecutionContextId", "AcceptedCheckpointId");

                    b.HasIndex("ExecutionContextId", "OriginalCheckpointId");

                    // Supports finding the replacements of one execution context that are in a
                    // given state.
                    b.HasIndex("ExecutionContextId", "State");

                    b.ToTable("context_replacements", (string?)null);
                });

            // Conversation messages record sender and recipient as kind-and-id pairs, plus
            // optional question fields: QuestionState, Deadline and OutcomeInputId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationMessageRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    // bool properties are stored as INTEGER columns here, as throughout this
                    // model.
                    b.Property<bool>("AnsweredByUser").HasColumnType("INTEGER");

                    b.Property<long>("Created").HasColumnType("INTEGER");

                    b.Property<string>("CreatorPluginId").IsRequired().HasColumnType("TEXT");

                    b.Property<long?>("Deadline").HasColumnType("INTEGER");

                    b.Property<Guid>("InputId").HasColumnType("TEXT");

                    b.Property<string>("InvocationId").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("Kind").HasColumnType("INTEGER");

                    b.Property<Guid?>("OutcomeInputId").HasColumnType("TEXT");

                    b.Property<int?>("QuestionState").HasColumnType("INTEGER");

                    b.Property<Guid>("RecipientId").HasColumnType("TEXT");

                    b.Property<int>("RecipientKind").HasColumnType("INTEGER");

                    b.Property<Guid?>("ReplyTo").HasColumnType("TEXT");

                    b.Property<string>("Request").IsRequired().HasColumnType("TEXT");

                    // Revision is a concurrency token. EF checks the value it read when it updates
                    // or deletes the row, so concurrent writers cannot silently overwrite each
                    // other.
                    b.Property<long>("Revision").IsConcurrencyToken().HasColumnType("INTEGER");

                    b.Property<Guid>("RunId").HasColumnType("TEXT");

                    b.Property<Guid>("SenderId").HasColumnType("TEXT");

                    b.Property<int>("SenderKind").HasColumnType("INTEGER");

                    b.Property<string>("Text").IsRequired().HasColumnType("TEXT");

                    b.Property<bool>("WaitForReply").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Ordering by QuestionState and then Deadline lets rows in one question state
                    // be scanned in deadline order.
                    b.HasIndex("QuestionState", "Deadline");

                    b.HasIndex("SenderKind", "SenderId", "QuestionState", "WaitForReply");

                    // Unique per sender, run and invocation. A second message from the same sender
                    // for the same run and invocation id is rejected, which makes recording a
                    // message idempotent on those four values.
                    b.HasIndex("SenderKind", "SenderId", "RunId", "InvocationId")
                        .IsUnique();

                    b.ToTable("conversation_messages", (string?)null);
                });

            // The owner key is the pair (Kind, Id), so the same Guid under two different Kind
            // values identifies two distinct owners.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.Property<int>("Kind").HasColumnType("INTEGER");

                    b.Property<Guid>("Id").HasColumnType("TEXT");

                    b.Property<long>("ActivitySequence").HasColumnType("INTEGER");

                    // Both ContextSelectionRevision and LifecycleRevision are concurrency tokens.
                    // An EF update fails with a conflict if either changed since the row was read.
                    b.Property<long>("ContextSelectionRevision").IsConcurrencyToken().HasColumnType("INTEGER");

                    b.Property<Guid?>("CurrentContextId").HasColumnType("TEXT");

                    b.Property<bool>("HasUnmeasuredUsageHistory").HasColumnType("INTEGER");

                    b.Property<Guid?>("HeadNodeId").HasColumnType("TEXT");

                    b.Property<long>("LifecycleRevision").IsConcurrencyToken().HasColumnType("INTEGER");

                    // Status has a database default of 1. Combined with ValueGeneratedOnAdd, this
                    // means an inserted row can take its Status from the column default.
                    b.Property<int>("Status").ValueGeneratedOnAdd().HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<bool>("UsageHistoryInitialized").HasColumnType("INTEGER");

                    b.HasKey("Kind", "Id");

                    b.HasIndex("HeadNodeId");

                    // This index matches the three-column foreign key to ExecutionContextRow
                    // declared later, which pairs this owner's identity with its current context.
                    b.HasIndex("Kind", "Id", "CurrentContextId");

                    b.ToTable("conversation_owners", (string?)null);
                });

            // Execution contexts belong to one conversation owner, identified by (OwnerKind,
            // OwnerId).
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string>("Configuration").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion").HasColumnType("INTEGER");

                    b.Property<string?>("NativeHandle").HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    // Sequence orders the contexts of one owner. The unique index below makes each
                    // value appear at most once per owner.
                    b.Property<long>("Sequence").HasColumnType("INTEGER");

                    b.Property<Guid?>("SourceContextId").HasColumnType("TEXT");

                    // StoreVersion is a concurrency token here. Checkpoint tables store their own
                    // StoreVersion per context without that marking.
                    b.Property<long>("StoreVersion").IsConcurrencyToken().HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique (OwnerKind, OwnerId, Sequence). For example, owner (1, A) cannot have
                    // two contexts with Sequence 3.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("execution_contexts", (string?)null);
                });

            // A fork boundary records a source context, the delta it refers to and an optional
            // head node. History nodes point at a boundary through their BoundaryId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string>("Configuration").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion").HasColumnType("INTEGER");

                    b.Property<Guid>("ContextDeltaId").HasColumnType("TEXT");

                    b.Property<Guid?>("HeadNodeId").HasColumnType("TEXT");

                    b.Property<Guid>("SourceContextId").HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    b.ToTable("fork_boundaries", (string?)null);
                });

            // History nodes form a tree through ParentId and can also point at an anchor node.
            // Each may link to at most one message, model response, tool result or fork boundary.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence").HasColumnType("INTEGER");

                    b.Property<Guid?>("Anchor").HasColumnType("TEXT");

                    b.Property<Guid?>("BoundaryId").HasColumnType("TEXT");

                    b.Property<Guid?>("MessageId").HasColumnType("TEXT");

                    b.Property<Guid>("OriginId").HasColumnType("TEXT");

                    b.Property<int>("OriginKind").HasColumnType("INTEGER");

                    b.Property<Guid?>("ParentId").HasColumnType("TEXT");

                    b.Property<string?>("Peer").HasColumnType("TEXT");

                    b.Property<int>("Position").HasColumnType("INTEGER");

                    b.Property<string?>("Provenance").HasColumnType("TEXT");

                    b.Property<Guid?>("ResponseId").HasColumnType("TEXT");

                    b.Property<string>("Role").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("Text").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid?>("ToolResultId").HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Anchor is indexed but not unique, so many nodes may share one anchor.
                    b.HasIndex("Anchor");

                    // BoundaryId, MessageId, ResponseId and ToolResultId each carry a unique
                    // index. At most one node can refer to any given boundary, message, response
                    // or tool result.
                    b.HasIndex("BoundaryId")
                        .IsUnique();

                    b.HasIndex("MessageId")
                        .IsUnique();

                    // ParentId is not unique, so a node may have any number of children.
                    b.HasIndex("ParentId");

                    b.HasIndex("ResponseId")
                        .IsUnique();

                    b.HasIndex("ToolResultId")
                        .IsUnique();

                    // Groups nodes by origin and orders them by ActivitySequence within one
                    // origin.
                    b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

                    b.ToTable("history_nodes", (string?)null);
                });

            // Link rows attach previews to a history node in order. (NodeId, Position) is the key,
            // so each position under a node holds one preview.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryPreviewLinkRow", b =>
                {
                    b.Property<Guid>("NodeId").HasColumnType("TEXT");

                    b.Property<int>("Position").HasColumnType("INTEGER");

                    b.Property<Guid>("PreviewId").HasColumnType("TEXT");

                    b.HasKey("NodeId", "Position");

                    // Indexed by PreviewId so the nodes that use a given preview can be found.
                    b.HasIndex("PreviewId");

                    b.ToTable("history_preview_links", (string?)null);
                });

            // Human questions are scoped by session. The unique index below makes a question
            // idempotent per session, run and invocation.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HumanQuestionRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string?>("Answer").HasColumnType("TEXT");

                    b.Property<string?>("AnswerDisplay").HasColumnType("TEXT");

                    b.Property<long?>("ClosedTicks").HasColumnType("INTEGER");

                    b.Property<long>("CreatedTicks").HasColumnType("INTEGER");

                    b.Property<string>("InvocationId").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("Payload").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("PluginId").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid?>("RelatedQuestionId").HasColumnType("TEXT");

                    b.Property<Guid>("RunId").HasColumnType("TEXT");

                    b.Property<Guid>("SessionId").HasColumnType("TEXT");

                    b.Property<int>("State").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // (SessionId, State) and (State, PluginId) give two access paths: one
                    // session's questions by state, or questions in one state by plugin.
                    b.HasIndex("SessionId", "State");

                    b.HasIndex("State", "PluginId");

                    // A second question with the same session, run and invocation id is rejected
                    // at insert.
                    b.HasIndex("SessionId", "RunId", "InvocationId")
                        .IsUnique();

                    b.ToTable("human_questions", (string?)null);
                });

            // Attachments are keyed by their input and an index, so one input delivery can carry
            // several ordered attachments.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    b.Property<Guid>("InputId").HasColumnType("TEXT");

                    b.Property<int>("Index").HasColumnType("INTEGER");

                    b.Property<byte[]>("Data").IsRequired().HasColumnType("BLOB");

                    b.Property<string>("FileName").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("Kind").HasColumnType("INTEGER");

                    b.HasKey("InputId", "Index");

                    b.ToTable("input_attachments", (string?)null);
                });

            // Input deliveries belong to a conversation owner. Sequence orders them per owner.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence").HasColumnType("INTEGER");

                    b.Property<string>("Attempts").IsRequired().HasColumnType("TEXT");

                    // Diagnostic, OmittedAttachments and OmittedAttachmentsFormatKind are declared
                    // as string without IsRequired, so these columns accept NULL, the same as the
                    // ones declared string?.
                    b.Property<string>("Diagnostic").HasColumnType("TEXT");

                    b.Property<bool>("Discarded").HasColumnType("INTEGER");

                    b.Property<int>("Kind").HasColumnType("INTEGER");

                    b.Property<string>("OmittedAttachments").HasColumnType("TEXT");

                    b.Property<string>("OmittedAttachmentsFormatKind").HasColumnType("TEXT");

                    b.Property<int?>("OmittedAttachmentsFormatVersion").HasColumnType("INTEGER");

                    b.Property<string>("Origin").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.Property<string?>("Provenance").HasColumnType("TEXT");

                    b.Property<long>("Sequence").HasColumnType("INTEGER");

                    b.Property<string>("Text").IsRequired().HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique per owner and Sequence, so one owner's deliveries never share a
                    // sequence number.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("input_deliveries", (string?)null);
                });

            // Each model response refers to exactly one chat message. The unique index on
            // MessageId stops two responses from sharing one message.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string>("Execution").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId").HasColumnType("TEXT");

                    b.Property<Guid>("MessageId").HasColumnType("TEXT");

                    b.Property<Guid>("OriginId").HasColumnType("TEXT");

                    b.Property<int>("OriginKind").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("MessageId")
                        .IsUnique();

                    b.HasIndex("OriginKind", "OriginId");

                    b.ToTable("model_responses", (string?)null);
                });

            // Native checkpoints differ from ContextCheckpointRow in having a required
            // NativeHandle, a nullable delta and a string BoundaryId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string?>("BoundaryId").HasColumnType("TEXT");

                    b.Property<string>("Configuration").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion").HasColumnType("INTEGER");

                    b.Property<Guid?>("ContextDeltaId").HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId").HasColumnType("TEXT");

                    b.Property<Guid?>("HeadNodeId").HasColumnType("TEXT");

                    b.Property<string>("NativeHandle").IsRequired().HasColumnType("TEXT");

                    b.Property<long>("StoreVersion").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    // As with ContextCheckpointRow, one execution context has at most one native
                    // checkpoint per StoreVersion.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    // Serves lookups within one context filtered by BoundaryId and ordered by
                    // StoreVersion.
                    b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

                    b.ToTable("native_context_checkpoints", (string?)null);
                });

            // Same shape as the history preview links, but ordered under an input delivery instead
            // of a history node.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PendingPreviewLinkRow", b =>
                {
                    b.Property<Guid>("InputId").HasColumnType("TEXT");

                    b.Property<int>("Position").HasColumnType("INTEGER");

                    b.Property<Guid>("PreviewId").HasColumnType("TEXT");

                    b.HasKey("InputId", "Position");

                    b.HasIndex("PreviewId");

                    b.ToTable("pending_preview_links", (string?)null);
                });

            // Preview records hold metadata and an optional PNG. Png, Width, Height and the path
            // fields are all nullable, so a record can exist without image data.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PreviewRecordRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<int>("Classification").HasColumnType("INTEGER");

                    b.Property<int?>("Height").HasColumnType("INTEGER");

                    b.Property<string>("MediaType").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("Name").IsRequired().HasColumnType("TEXT");

                    b.Property<long>("OriginalLength").HasColumnType("INTEGER");

                    b.Property<byte[]?>("Png").HasColumnType("BLOB");

                    b.Property<string?>("SnapshotPath").HasColumnType("TEXT");

                    b.Property<string?>("SourcePath").HasColumnType("TEXT");

                    b.Property<int>("Status").HasColumnType("INTEGER");

                    b.Property<string?>("UnavailableReason").HasColumnType("TEXT");

                    b.Property<int?>("Width").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("preview_records", (string?)null);
                });

            // Project rows hold mostly optional settings. WorkingDirectory is the one required
            // text column.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ProjectRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string?>("AgentName").HasColumnType("TEXT");

                    b.Property<bool>("Archived").HasColumnType("INTEGER");

                    b.Property<string?>("Color").HasColumnType("TEXT");

                    b.Property<string?>("DefaultModel").HasColumnType("TEXT");

                    b.Property<string?>("Directories").HasColumnType("TEXT");

                    b.Property<int?>("FilePermission").HasColumnType("INTEGER");

                    b.Property<string?>("Icon").HasColumnType("TEXT");

                    b.Property<string?>("Instructions").HasColumnType("TEXT");

                    b.Property<string?>("Name").HasColumnType("TEXT");

                    b.Property<long>("NextPromptSequence").HasColumnType("INTEGER");

                    b.Property<long>("Position").HasColumnType("INTEGER");

                    b.Property<long>("QueueRevision").HasColumnType("INTEGER");

                    // Revision is the concurrency token for projects, as it is for sessions,
                    // workers and conversation messages.
                    b.Property<long>("Revision").IsConcurrencyToken().HasColumnType("INTEGER");

                    b.Property<string>("WorkingDirectory").IsRequired().HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Archived");

                    // WorkingDirectory is indexed but not unique, so two projects may share a
                    // directory.
                    b.HasIndex("WorkingDirectory");

                    b.ToTable("projects", (string?)null);
                });

            // A queued prompt's key is PromptId, which the relationship pass ties to an input
            // delivery of the same owner.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.Property<Guid>("PromptId").HasColumnType("TEXT");

                    b.Property<Guid?>("ClaimId").HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.Property<long>("Sequence").HasColumnType("INTEGER");

                    b.Property<int>("State").HasColumnType("INTEGER");

                    b.HasKey("PromptId");

                    // Matches the three-column foreign key to InputDeliveryRow declared later.
                    b.HasIndex("OwnerKind", "OwnerId", "PromptId");

                    // Queue order is unique per owner: two prompts of one owner cannot hold the
                    // same Sequence.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("prompt_queue", (string?)null);
                });

            // Carries only its key (Kind, Id). The presence of a row is the whole record, and it
            // is removed by cascade when its owner row is deleted.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionResumeRow", b =>
                {
                    b.Property<int>("Kind").HasColumnType("INTEGER");

                    b.Property<Guid>("Id").HasColumnType("TEXT");

                    b.HasKey("Kind", "Id");

                    b.ToTable("session_resume", (string?)null);
                });

            // Sessions belong to one project.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<bool>("AllowRuntimeBackgroundWork").HasColumnType("INTEGER");

                    b.Property<bool>("Archived").HasColumnType("INTEGER");

                    b.Property<long>("Created").HasColumnType("INTEGER");

                    b.Property<string>("Focus").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("Grants").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("Mode").HasColumnType("INTEGER");

                    b.Property<string?>("Model").HasColumnType("TEXT");

                    b.Property<long>("NextPromptSequence").HasColumnType("INTEGER");

                    b.Property<long>("Position").HasColumnType("INTEGER");

                    b.Property<string?>("PrimaryDirectory").HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId").HasColumnType("TEXT");

                    b.Property<long>("QueueRevision").HasColumnType("INTEGER");

                    b.Property<long>("Revision").IsConcurrencyToken().HasColumnType("INTEGER");

                    b.Property<Guid?>("SourceSessionId").HasColumnType("TEXT");

                    b.Property<string>("Title").IsRequired().HasColumnType("TEXT");

                    b.Property<long>("Updated").HasColumnType("INTEGER");

                    b.Property<bool>("WorkspaceBlocked").HasColumnType("INTEGER");

                    b.Property<string?>("WorkspaceError").HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Ordering by ProjectId, Archived and then Updated lets one project's archived
                    // or unarchived sessions be read by update time.
                    b.HasIndex("ProjectId", "Archived", "Updated");

                    b.ToTable("sessions", (string?)null);
                });

            // Tool projections attach a tool result to a destination within an owner's execution
            // context.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string>("Destination").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId").HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.Property<string>("Payload").IsRequired().HasColumnType("TEXT");

                    b.Property<string>("RetryFingerprint").IsRequired().HasColumnType("TEXT");

                    b.Property<long>("Sequence").HasColumnType("INTEGER");

                    b.Property<Guid>("ToolResultId").HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique (ToolResultId, Sequence) gives each projection of one result its own
                    // position.
                    b.HasIndex("ToolResultId", "Sequence")
                        .IsUnique();

                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    // Unique (ToolResultId, Destination, RetryFingerprint). Recording the same
                    // result to the same destination with the same fingerprint twice is rejected.
                    b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                        .IsUnique();

                    b.ToTable("tool_projections", (string?)null);
                });

            // Payload rows hold only an id and the required payload text. Tool results refer to
            // them one-to-one.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<string>("Payload").IsRequired().HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("tool_result_payloads", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    b.Property<Guid>("Id").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<int>("Disposition").HasColumnType("INTEGER");

                    b.Property<string?>("Feature").HasColumnType("TEXT");

                    b.Property<string>("InvocationId").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid>("OriginId").HasColumnType("TEXT");

                    b.Property<int>("OriginKind").HasColumnType("INTEGER");

                    b.Property<Guid>("PayloadId").HasColumnType("TEXT");

                    b.Property<string>("RetryFingerprint").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid>("RunId").HasColumnType("TEXT");

                    b.Property<string>("ToolId").IsRequired().HasColumnType("TEXT");

                    b.HasKey("Id");

                    // PayloadId is unique, so a payload row belongs to at most one tool result.
                    b.HasIndex("PayloadId")
                        .IsUnique();

                    b.HasIndex("Feature", "ToolId");

                    // Unique (RunId, InvocationId). For example, a second result for run R and
                    // invocation "x" is rejected.
                    b.HasIndex("RunId", "InvocationId")
                        .IsUnique();

                    b.ToTable("tool_results", (string?)null);
                });

            // Usage operations are keyed by owner plus their own Id, so the same operation Id may
            // occur under different owners.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<Guid>("Id").HasColumnType("TEXT");

                    b.Property<bool>("Complete").HasColumnType("INTEGER");

                    b.Property<bool>("Conflict").HasColumnType("INTEGER");

                    b.Property<long>("CreatedTicks").HasColumnType("INTEGER");

                    b.Property<Guid?>("ExecutionContextId").HasColumnType("TEXT");

                    b.Property<bool>("Native").HasColumnType("INTEGER");

                    b.Property<Guid?>("ParentRunId").HasColumnType("TEXT");

                    b.Property<int>("Purpose").HasColumnType("INTEGER");

                    b.Property<string>("Route").IsRequired().HasColumnType("TEXT");

                    b.Property<bool>("Settled").HasColumnType("INTEGER");

                    b.Property<long>("UpdatedTicks").HasColumnType("INTEGER");

                    b.HasKey("OwnerKind", "OwnerId", "Id");

                    b.ToTable("usage_operations", (string?)null);
                });

            // Receipts are keyed by owner, operation and request, so one operation holds at most
            // one receipt per RequestId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.Property<Guid>("OwnerId").HasColumnType("TEXT");

                    b.Property<Guid>("OperationId").HasColumnType("TEXT");

                    // RequestId has no IsRequired call, yet as part of the primary key EF treats
                    // it as non-nullable.
                    b.Property<string>("RequestId").HasColumnType("TEXT");

                    b.Property<long?>("CacheWriteInputTokens").HasColumnType("INTEGER");

                    b.Property<long?>("CachedInputTokens").HasColumnType("INTEGER");

                    b.Property<long>("CreatedTicks").HasColumnType("INTEGER");

                    b.Property<long?>("InputTokens").HasColumnType("INTEGER");

                    b.Property<long?>("OutputTokens").HasColumnType("INTEGER");

                    b.Property<long?>("ReasoningOutputTokens").HasColumnType("INTEGER");

                    b.Property<string>("Route").IsRequired().HasColumnType("TEXT");

                    b.Property<int>("State").HasColumnType("INTEGER");

                    b.Property<long?>("TotalTokens").HasColumnType("INTEGER");

                    b.Property<long>("UpdatedTicks").HasColumnType("INTEGER");

                    b.HasKey("OwnerKind", "OwnerId", "OperationId", "RequestId");

                    b.ToTable("usage_receipts", (string?)null);
                });

            // This is the worker entity after State's removal. It keeps Sequence, Revision and the
            // owner and project links.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // Id has no ValueGeneratedOnAdd. It is also part of the foreign key to the
                    // conversation owner, so a worker takes the Id of its owner row rather than a
                    // fresh value.
                    b.Property<Guid>("Id").HasColumnType("TEXT");

                    b.Property<string>("Configuration").IsRequired().HasColumnType("TEXT");

                    b.Property<long>("Created").HasColumnType("INTEGER");

                    b.Property<bool>("HeldForResume").HasColumnType("INTEGER");

                    b.Property<long>("NextPromptSequence").HasColumnType("INTEGER");

                    b.Property<Guid>("OriginatingSessionId").HasColumnType("TEXT");

                    b.Property<int>("OwnerKind").HasColumnType("INTEGER");

                    b.Property<string>("OwnerPluginId").IsRequired().HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId").HasColumnType("TEXT");

                    b.Property<long>("QueueRevision").HasColumnType("INTEGER");

                    // Revision is the worker's concurrency token. It is the only property with
                    // that marking in this entity.
                    b.Property<long>("Revision").IsConcurrencyToken().HasColumnType("INTEGER");

                    b.Property<long>("Sequence").HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sequence is unique across all workers, not just within a project or session.
                    b.HasIndex("Sequence")
                        .IsUnique();

                    // Matches the foreign key to ConversationOwnerRow declared later.
                    b.HasIndex("OwnerKind", "Id");

                    b.HasIndex("ProjectId", "OriginatingSessionId");

                    // The check constraint lets only rows with OwnerKind equal to 1 into
                    // background_workers. With the owner foreign key, every worker therefore
                    // points at a conversation owner whose Kind is 1.
                    b.ToTable("background_workers", (string?)null, t =>
                                    t.HasCheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1"));
                });

            // Preview links for a worker turn, ordered by Position under the turn's ResponseId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnPreviewLinkRow", b =>
                {
                    b.Property<Guid>("ResponseId").HasColumnType("TEXT");

                    b.Property<int>("Position").HasColumnType("INTEGER");

                    b.Property<Guid>("PreviewId").HasColumnType("TEXT");

                    b.HasKey("ResponseId", "Position");

                    b.HasIndex("PreviewId");

                    b.ToTable("worker_turn_preview_links", (string?)null);
                });

            // Worker turns are keyed by ResponseId and numbered per worker. The unique (WorkerId,
            // Number) index keeps two turns of one worker from sharing a Number.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    b.Property<Guid>("ResponseId").ValueGeneratedOnAdd().HasColumnType("TEXT");

                    b.Property<long>("ActiveTicks").HasColumnType("INTEGER");

                    b.Property<string?>("CompletionDigest").HasColumnType("TEXT");

                    b.Property<long>("Created").HasColumnType("INTEGER");

                    b.Property<long?>("Ended").HasColumnType("INTEGER");

                    b.Property<long>("Number").HasColumnType("INTEGER");

                    b.Property<string?>("Outcome").HasColumnType("TEXT");

                    b.Property<string>("Prompt").IsRequired().HasColumnType("TEXT");

                    b.Property<long?>("Started").HasColumnType("INTEGER");

                    b.Property<Guid>("WorkerId").HasColumnType("TEXT");

                    b.HasKey("ResponseId");

                    b.HasIndex("WorkerId", "Number")
                        .IsUnique();

                    b.ToTable("background_worker_turns", (string?)null);
                });

            // The relationship pass starts here. Every foreign key below uses Restrict unless it
            // states Cascade. Under Restrict, a referenced row cannot be deleted while a dependent
            // still points at it.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    // A checkpoint must refer to an existing delta and execution context. Its head
                    // node is optional because HeadNodeId is nullable.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ContextDeltaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaEntryRow", b =>
                {
                    // One of only two cascading links in this model: deleting a delta also deletes
                    // its entries.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("DeltaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
                    // Self-reference with Restrict. A delta that still has children cannot be
                    // deleted until the children are removed or re-parented.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ParentDeltaId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    // The replacement's own execution context must exist.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // HasPrincipalKey makes (ExecutionContextId, Id) an alternate key on
                    // ContextCheckpointRow. Because the replacement's ExecutionContextId is part
                    // of the foreign key, an accepted checkpoint must belong to the same context
                    // as the replacement. A null AcceptedCheckpointId leaves the link unset.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "AcceptedCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The same same-context rule applies to the original checkpoint, which is
                    // required.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "OriginalCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    // An owner's head node is optional and refers to a history node.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The current context is matched on (Kind, Id, CurrentContextId) against an
                    // execution context's (OwnerKind, OwnerId, Id). An owner can therefore only
                    // select a context that it owns itself. For example, owner (1, A) cannot point
                    // at a context owned by (2, A).
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id", "CurrentContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    // Each execution context must belong to an existing conversation owner. The
                    // owner cannot be deleted while it has contexts.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", b =>
                {
                    // A fork boundary requires its delta. The head node is optional.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ContextDeltaId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", b =>
                {
                    // Anchor and ParentId both refer back to HistoryNodeRow. With Restrict, a node
                    // that is some other node's parent or anchor cannot be deleted first.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("Anchor")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Each node may link to a boundary, chat message, model response or tool
                    // result. Combined with the unique indexes above, these links are one-to-one.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", null)
                        .WithMany()
                        .HasForeignKey("BoundaryId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", null)
                        .WithMany()
                        .HasForeignKey("MessageId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("ParentId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", null)
                        .WithMany()
                        .HasForeignKey("ResponseId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("ToolResultId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryPreviewLinkRow", b =>
                {
                    // Both ends of a history preview link are required and restricted, so neither
                    // the node nor the preview can be deleted while the link exists.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("NodeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.PreviewRecordRow", null)
                        .WithMany()
                        .HasForeignKey("PreviewId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    // Attachments require their input delivery, and the delivery cannot be deleted
                    // before them.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    // Input deliveries must belong to an existing conversation owner.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    // Every model response requires a chat message. The unique MessageId index
                    // makes this one-to-one.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", null)
                        .WithMany()
                        .HasForeignKey("MessageId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    // Unlike the checkpoint in ContextCheckpointRow, the delta link here is
                    // optional because ContextDeltaId is nullable.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ContextDeltaId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PendingPreviewLinkRow", b =>
                {
                    // Pending preview links require both their input delivery and their preview
                    // record.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.PreviewRecordRow", null)
                        .WithMany()
                        .HasForeignKey("PreviewId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    // The queue row's PromptId, combined with its owner columns, must match an
                    // input delivery's (OwnerKind, OwnerId, Id). A prompt can only be queued by
                    // the owner that received the delivery.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "PromptId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionResumeRow", b =>
                {
                    // The second cascading link: deleting a conversation owner also deletes its
                    // resume row.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    // A session requires an existing project, and a project with sessions cannot
                    // be deleted.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ProjectRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    // A projection requires its tool result.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("ToolResultId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // A projection's execution context must be owned by the same owner that the
                    // projection names.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    // A tool result requires its payload row, which cannot be deleted while the
                    // result exists.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", null)
                        .WithMany()
                        .HasForeignKey("PayloadId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    // Usage operations must belong to an existing conversation owner.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    // The receipt's owner and OperationId must match the full primary key of a
                    // usage operation. A receipt cannot refer to another owner's operation.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "OperationId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // A worker's (OwnerKind, Id) must name a conversation owner row. With the
                    // check constraint that row's Kind is 1, and the worker shares its Id.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The originating session is matched on (ProjectId, Id). A worker can only
                    // come from a session in its own project. For example, a worker in project P
                    // cannot name a session of project Q.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId", "OriginatingSessionId")
                        .HasPrincipalKey("ProjectId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnPreviewLinkRow", b =>
                {
                    // Worker turn preview links require their preview and their turn.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.PreviewRecordRow", null)
                        .WithMany()
                        .HasForeignKey("PreviewId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", null)
                        .WithMany()
                        .HasForeignKey("ResponseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    // Turns require their worker. WithMany("Turns") exposes them as the worker's
                    // Turns collection, and Restrict keeps a worker with turns from being deleted.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.WorkerRow", null)
                        .WithMany("Turns")
                        .HasForeignKey("WorkerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // Registers Turns as a navigation on WorkerRow, the inverse of the
                    // relationship configured just above.
                    b.Navigation("Turns");
                });
        }
    }
}
