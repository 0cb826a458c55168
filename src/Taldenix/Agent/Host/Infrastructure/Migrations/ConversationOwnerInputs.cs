/*
 * Moves input_deliveries and prompt_queue from being keyed per session to being keyed per
 * conversation owner, which is identified by an OwnerKind and OwnerId pair. It also gives
 * background_workers the three queue fields that sessions already carry. Up drops every key and
 * index built on SessionId, renames that column to OwnerId and adds OwnerKind with a default of 0.
 * It then rebuilds the uniqueness rules and adds a foreign key into conversation_owners. Down
 * reverses these steps, dropping each new object before the columns it covers and restoring the
 * session keys last.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AgentDbContext))]
    [Migration("20261004191302_ConversationOwnerInputs")]
    public class ConversationOwnerInputs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old key tied every delivery to a sessions row. It has to go before SessionId is
            // renamed, because the column will then hold conversation owner ids, which the
            // sessions table no longer governs.
            migrationBuilder.DropForeignKey(
                name: "FK_input_deliveries_sessions_SessionId",
                table: "input_deliveries");

            // This composite key pointed at the (SessionId, Id) alternate key of input_deliveries.
            // It must be dropped before that alternate key is removed further down, because a
            // database refuses to remove a unique constraint that a foreign key still references.
            // Up adds no replacement key from prompt_queue to input_deliveries, and the target
            // model below declares none.
            migrationBuilder.DropForeignKey(
                name: "FK_prompt_queue_input_deliveries_SessionId_PromptId",
                table: "prompt_queue");

            // This index backed the foreign key just dropped and is not rebuilt in Up.
            migrationBuilder.DropIndex(
                name: "IX_prompt_queue_SessionId_PromptId",
                table: "prompt_queue");

            // Uniqueness of Sequence per session goes here. It is restored below as uniqueness per
            // (OwnerKind, OwnerId, Sequence), once OwnerKind exists.
            migrationBuilder.DropIndex(
                name: "IX_prompt_queue_SessionId_Sequence",
                table: "prompt_queue");

            // This can only run after the prompt_queue foreign key above is dropped, since that
            // key referenced this constraint; swapping the two calls would make this one fail.
            migrationBuilder.DropUniqueConstraint(
                name: "AK_input_deliveries_SessionId_Id",
                table: "input_deliveries");

            // This is dropped for the same reason as the prompt_queue sequence index: it is
            // rebuilt below with OwnerKind leading.
            migrationBuilder.DropIndex(
                name: "IX_input_deliveries_SessionId_Sequence",
                table: "input_deliveries");

            // A rename keeps every stored value, so each queued prompt keeps the id it had, now
            // read as an owner id rather than a session id.
            migrationBuilder.RenameColumn(
                name: "SessionId",
                table: "prompt_queue",
                newName: "OwnerId");

            // This is the same rename for deliveries. For example, a row with SessionId S and
            // Sequence 5 becomes OwnerId S, Sequence 5, and then gets OwnerKind 0 from the next
            // steps.
            migrationBuilder.RenameColumn(
                name: "SessionId",
                table: "input_deliveries",
                newName: "OwnerId");

            // The column is non-null, so rows already present need a value. The default fills
            // every existing queued prompt with 0.
            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "prompt_queue",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // This is the same backfill for deliveries. The foreign key added at the end of Up
            // then needs conversation_owners to hold a row with Kind 0 and an Id equal to each
            // former session id; otherwise those rows have no matching principal.
            migrationBuilder.AddColumn<int>(
                name: "OwnerKind",
                table: "input_deliveries",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Workers gain the three queue fields that SessionRow has in the target model.
            // Existing workers start at NextPromptSequence 0, not paused, and QueueRevision 0.
            migrationBuilder.AddColumn<long>(
                name: "NextPromptSequence",
                table: "background_workers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // The bool is stored as an INTEGER column, so false is written as 0 for existing
            // workers.
            migrationBuilder.AddColumn<bool>(
                name: "QueuePaused",
                table: "background_workers",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // QueueRevision starts at 0 for every existing worker. The target model does not mark
            // it as a concurrency token, unlike Revision on the same table.
            migrationBuilder.AddColumn<long>(
                name: "QueueRevision",
                table: "background_workers",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // The alternate key is rebuilt with OwnerKind leading, so (OwnerKind, OwnerId, Id)
            // becomes a unique triple that a composite foreign key can target. The dropped
            // (SessionId, Id) key was used that way by prompt_queue.
            migrationBuilder.AddUniqueConstraint(
                name: "AK_input_deliveries_OwnerKind_OwnerId_Id",
                table: "input_deliveries",
                columns: new[] { "OwnerKind", "OwnerId", "Id" });

            // Sequence now counts per owner instead of per session. Rows (0, S, 5) and (k, S, 5)
            // for some other kind k can both exist, but a second (0, S, 5) is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_OwnerKind_OwnerId_Sequence",
                table: "prompt_queue",
                columns: new[] { "OwnerKind", "OwnerId", "Sequence" },
                unique: true);

            // This gives delivery sequences the same per-owner uniqueness, matching the unique
            // HasIndex on InputDeliveryRow in the target model.
            migrationBuilder.CreateIndex(
                name: "IX_input_deliveries_OwnerKind_OwnerId_Sequence",
                table: "input_deliveries",
                columns: new[] { "OwnerKind", "OwnerId", "Sequence" },
                unique: true);

            // This is added last, after OwnerKind exists and has been filled. Restrict means a
            // conversation_owners row cannot be deleted while any delivery still names it; its
            // deliveries have to be removed first.
            migrationBuilder.AddForeignKey(
                name: "FK_input_deliveries_conversation_owners_OwnerKind_OwnerId",
                table: "input_deliveries",
                columns: new[] { "OwnerKind", "OwnerId" },
                principalTable: "conversation_owners",
                principalColumns: new[] { "Kind", "Id" },
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This key spans OwnerKind and OwnerId, so it is removed first, before those columns
            // are dropped or renamed below.
            migrationBuilder.DropForeignKey(
                name: "FK_input_deliveries_conversation_owners_OwnerKind_OwnerId",
                table: "input_deliveries");

            // Indexes and keys that include OwnerKind are dropped before the column itself,
            // because a column still covered by an index or constraint cannot be dropped.
            migrationBuilder.DropIndex(
                name: "IX_prompt_queue_OwnerKind_OwnerId_Sequence",
                table: "prompt_queue");

            // This must come before OwnerKind is dropped from input_deliveries, since the key
            // includes that column.
            migrationBuilder.DropUniqueConstraint(
                name: "AK_input_deliveries_OwnerKind_OwnerId_Id",
                table: "input_deliveries");

            migrationBuilder.DropIndex(
                name: "IX_input_deliveries_OwnerKind_OwnerId_Sequence",
                table: "input_deliveries");

            // Dropping OwnerKind discards which kind of owner each row had. After this, rows are
            // told apart only by OwnerId.
            migrationBuilder.DropColumn(
                name: "OwnerKind",
                table: "prompt_queue");

            migrationBuilder.DropColumn(
                name: "OwnerKind",
                table: "input_deliveries");

            // The three worker queue fields are dropped together with their values. Running Up
            // again restarts them at 0, false and 0.
            migrationBuilder.DropColumn(
                name: "NextPromptSequence",
                table: "background_workers");

            migrationBuilder.DropColumn(
                name: "QueuePaused",
                table: "background_workers");

            migrationBuilder.DropColumn(
                name: "QueueRevision",
                table: "background_workers");

            // This renames the column back without changing values, so each OwnerId becomes a
            // SessionId again.
            migrationBuilder.RenameColumn(
                name: "OwnerId",
                table: "prompt_queue",
                newName: "SessionId");

            migrationBuilder.RenameColumn(
                name: "OwnerId",
                table: "input_deliveries",
                newName: "SessionId");

            // This is recreated before the prompt_queue foreign key at the end of Down, which
            // targets it. In the reverse order the key would have no unique constraint to
            // reference.
            migrationBuilder.AddUniqueConstraint(
                name: "AK_input_deliveries_SessionId_Id",
                table: "input_deliveries",
                columns: new[] { "SessionId", "Id" });

            // This recreates the plain index that backs the prompt_queue foreign key added last.
            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_SessionId_PromptId",
                table: "prompt_queue",
                columns: new[] { "SessionId", "PromptId" });

            // This unique index needs every (OwnerId, Sequence) pair to be distinct once OwnerKind
            // is gone. Two rows of different kinds that share an id and a sequence would make its
            // creation fail.
            migrationBuilder.CreateIndex(
                name: "IX_prompt_queue_SessionId_Sequence",
                table: "prompt_queue",
                columns: new[] { "SessionId", "Sequence" },
                unique: true);

            // The delivery version of the same rule needs the same condition: no two deliveries
            // may share OwnerId and Sequence after OwnerKind is dropped.
            migrationBuilder.CreateIndex(
                name: "IX_input_deliveries_SessionId_Sequence",
                table: "input_deliveries",
                columns: new[] { "SessionId", "Sequence" },
                unique: true);

            // The restored key allows no owner other than a session. Every delivery's OwnerId must
            // therefore match an Id in sessions.
            migrationBuilder.AddForeignKey(
                name: "FK_input_deliveries_sessions_SessionId",
                table: "input_deliveries",
                column: "SessionId",
                principalTable: "sessions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // This ties each queued prompt to a delivery of the same session: PromptId must equal
            // a delivery Id whose SessionId matches the prompt's SessionId.
            migrationBuilder.AddForeignKey(
                name: "FK_prompt_queue_input_deliveries_SessionId_PromptId",
                table: "prompt_queue",
                columns: new[] { "SessionId", "PromptId" },
                principalTable: "input_deliveries",
                principalColumns: new[] { "SessionId", "Id" },
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation records which EF Core release produced the snapshot. It adds nothing
            // to the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Entities are named here by string rather than by CLR type, so this model does not
            // depend on the row classes compiling in their current shape. A chat message stores
            // its text with a format kind and version pair, and both ModelResponseRow and
            // HistoryNodeRow point at it through MessageId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key lets EF Core create the id when an entity
                    // is added with an empty Guid. The value is stored as TEXT, as every Guid in
                    // this model is.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MessageFormatVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The null second argument leaves the schema unset, so only the table name is
                    // given. Every table in this model uses the same form.
                    b.ToTable("chat_messages", (string)null);
                });

            // A checkpoint links an execution context at one StoreVersion to a required context
            // delta and an optional head history node. ContextReplacementRow refers to it by
            // (ExecutionContextId, Id), so EF Core also treats that pair as a key of this table.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ContextDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    // There can be at most one checkpoint per execution context and StoreVersion.
                    // A second insert for the same pair fails on this index.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.ToTable("context_checkpoints", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaEntryRow", b =>
                {
                    b.Property<Guid>("DeltaId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Index")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<byte[]>("Hash")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // Entries are keyed by delta and position, so an Index value is unique only
                    // within one delta. Both Data and Hash are required blobs.
                    b.HasKey("DeltaId", "Index");

                    b.ToTable("context_delta_entries", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Depth")
                        .HasColumnType("INTEGER");

                    // EntriesOffset is nullable while EntryCount is not; the model states no rule
                    // linking the two.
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

                    // ParentDeltaId links deltas into chains, and null marks a delta with no
                    // parent. The Restrict relationship below stops a parent from being deleted
                    // while a child still points at it.
                    b.Property<Guid?>("ParentDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Sha256")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.HasKey("Id");

                    b.HasIndex("ParentDeltaId");

                    b.ToTable("context_deltas", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextMediaRow", b =>
                {
                    b.Property<Guid>("SourceId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Index")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    // Media rows are keyed by source and position, with Index unique only within
                    // one SourceId.
                    b.HasKey("SourceId", "Index");

                    // This index on the owner pair serves lookups by owner. The model declares no
                    // foreign key from context_media to conversation_owners, so the database does
                    // not check that the owner exists.
                    b.HasIndex("OwnerKind", "OwnerId");

                    b.ToTable("context_media", (string)null);
                });

            // Each row keeps original prompt content as a required blob with its format kind and
            // version. UnitId is both the key and the generated id.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextPromptOriginalRow", b =>
                {
                    b.Property<Guid>("UnitId")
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

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.HasKey("UnitId");

                    // This indexes the owner pair as context_media does; no relationship ties
                    // these columns to conversation_owners.
                    b.HasIndex("OwnerKind", "OwnerId");

                    b.ToTable("context_prompt_originals", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AcceptedCheckpointId is nullable. When it is null, the composite foreign key
                    // on (ExecutionContextId, AcceptedCheckpointId) is not checked, because a
                    // foreign key with any null column is treated as satisfied.
                    b.Property<Guid?>("AcceptedCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OriginalCheckpointId")
                        .HasColumnType("TEXT");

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

                    // As a concurrency token, the State value EF Core last read is added to the
                    // WHERE clause of each update or delete. If another writer changed State
                    // first, no row matches and SaveChanges throws DbUpdateConcurrencyException.
                    b.Property<int>("State")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique index allows at most one replacement per original checkpoint,
                    // across all execution contexts.
                    b.HasIndex("OriginalCheckpointId")
                        .IsUnique();

                    // These three indexes lead with ExecutionContextId. The first two back the
                    // composite foreign keys to context_checkpoints, and the last one serves
                    // lookups by State within a context.
                    b.HasIndex("ExecutionContextId", "AcceptedCheckpointId");

                    b.HasIndex("ExecutionContextId", "OriginalCheckpointId");

                    b.HasIndex("ExecutionContextId", "State");

                    b.ToTable("context_replacements", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    // Owners are keyed by (Kind, Id), and neither part is generated, so callers
                    // supply both. The same Id may appear once for each Kind.
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    // ContextSelectionRevision is checked on every update, in the same way as the
                    // State token on replacements, so two writers switching the current context
                    // cannot both succeed from the same read.
                    b.Property<long>("ContextSelectionRevision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // CurrentContextId is nullable, which sets the insert order.
                    // ExecutionContextRow requires an existing owner, so the owner is saved first
                    // with null here and pointed at its context afterwards.
                    b.Property<Guid?>("CurrentContextId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasUnmeasuredUsageHistory")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("UsageHistoryInitialized")
                        .HasColumnType("INTEGER");

                    b.HasKey("Kind", "Id");

                    b.HasIndex("HeadNodeId");

                    // This index backs the foreign key on (Kind, Id, CurrentContextId). That key
                    // only accepts a context whose own OwnerKind and OwnerId equal this owner's
                    // Kind and Id.
                    b.HasIndex("Kind", "Id", "CurrentContextId");

                    b.ToTable("conversation_owners", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NativeHandle")
                        .HasColumnType("TEXT");

                    // Every execution context belongs to one conversation owner through
                    // (OwnerKind, OwnerId), a required Restrict relationship, so an owner with
                    // contexts cannot be deleted.
                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("SourceContextId")
                        .HasColumnType("TEXT");

                    // StoreVersion is a concurrency token. An update based on a stale StoreVersion
                    // matches no row and SaveChanges throws.
                    b.Property<long>("StoreVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sequence is unique per owner, so contexts of one owner have distinct
                    // sequence numbers. Other tables reference contexts by (OwnerKind, OwnerId,
                    // Id), which EF Core therefore also treats as a key.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("execution_contexts", (string)null);
                });

            // A fork boundary needs a context delta and may name a head history node.
            // HistoryNodeRow in turn may name a boundary, and both links are optional, so either
            // row can be saved first.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ContextDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SourceContextId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    b.ToTable("fork_boundaries", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // ActivitySequence is nullable here but non-null on ConversationOwnerRow.
                    // Nodes are indexed by origin and this value for ordered reads within one
                    // origin.
                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("Anchor")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BoundaryId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("MessageId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OriginId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OriginKind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ParentId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Provenance")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ResponseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ToolResultId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Anchor and ParentId both point back into history_nodes with Restrict. A node
                    // cannot be deleted while another node uses it as parent or anchor.
                    b.HasIndex("Anchor");

                    // Unique indexes on these nullable links mean each boundary, chat message,
                    // model response and tool result is attached to at most one node. Many nodes
                    // may leave a link null.
                    b.HasIndex("BoundaryId")
                        .IsUnique();

                    b.HasIndex("MessageId")
                        .IsUnique();

                    b.HasIndex("ParentId");

                    b.HasIndex("ResponseId")
                        .IsUnique();

                    b.HasIndex("ToolResultId")
                        .IsUnique();

                    // This index serves queries for one origin, ordered by ActivitySequence.
                    b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

                    b.ToTable("history_nodes", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    b.Property<Guid>("InputId")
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

                    // Attachments are keyed by input and position. The required Restrict link to
                    // input_deliveries means a delivery with attachments cannot be deleted until
                    // its attachments are.
                    b.HasKey("InputId", "Index");

                    b.ToTable("input_attachments", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    // Attempts is a required string, while Diagnostic, Provenance and the three
                    // omitted-attachment columns may be null.
                    b.Property<string>("Attempts")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Diagnostic")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Discarded")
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

                    b.Property<Guid>("OwnerId")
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

                    // This alternate key matches AK_input_deliveries_OwnerKind_OwnerId_Id, which
                    // Up creates.
                    b.HasAlternateKey("OwnerKind", "OwnerId", "Id");

                    // The unique per-owner sequence index matches the one Up creates for
                    // input_deliveries.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("input_deliveries", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOperationRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Each journal row records one attempt for a cohort. The unique index below
                    // allows only one row per (Cohort, Attempt), and State is stored as text and
                    // indexed on its own.
                    b.Property<int>("Attempt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Cohort")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // ConnectionsExisted is a nullable bool, so null, false and true are three
                    // distinct stored states.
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

                    b.HasIndex("State");

                    b.HasIndex("Cohort", "Attempt")
                        .IsUnique();

                    b.ToTable("migration_journal", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOriginalRow", b =>
                {
                    b.Property<Guid>("OperationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Column")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RowId")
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

                    // Originals are keyed by operation, column name and row id. Column is part of
                    // the key, so it is required even though it is not marked IsRequired.
                    b.HasKey("OperationId", "Column", "RowId");

                    // The required Restrict link to migration_journal means an operation with
                    // recorded originals cannot be deleted before them.
                    b.ToTable("migration_journal_originals", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Execution")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("MessageId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OriginId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OriginKind")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // MessageId is required and unique, so each chat message has at most one model
                    // response. ExecutionContextId on this entity has no foreign key in the model.
                    b.HasIndex("MessageId")
                        .IsUnique();

                    b.HasIndex("OriginKind", "OriginId");

                    b.ToTable("model_responses", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // BoundaryId here is a string with no relationship, unlike the Guid BoundaryId
                    // on HistoryNodeRow.
                    b.Property<string>("BoundaryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ContextDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeHandle")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    // As with ContextCheckpointRow, there can be at most one native checkpoint per
                    // execution context and StoreVersion.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    // This non-unique index lets a reader find native checkpoints of one context
                    // and boundary, ordered by StoreVersion.
                    b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

                    b.ToTable("native_context_checkpoints", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ProjectRow", b =>
                {
                    b.Property<Guid>("Id")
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

                    // Revision is a concurrency token, so an update from a stale read of a project
                    // fails. SessionRow and WorkerRow use the same rule.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkingDirectory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Archived");

                    // WorkingDirectory is required and indexed but not unique, so several projects
                    // may share a directory.
                    b.HasIndex("WorkingDirectory");

                    b.ToTable("projects", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    // PromptId is the only key. ClaimId is nullable, so a prompt may have no
                    // claim.
                    b.Property<Guid>("PromptId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClaimId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("PromptId");

                    // This index matches IX_prompt_queue_OwnerKind_OwnerId_Sequence from Up. No
                    // foreign key is declared for prompt_queue in this model.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("prompt_queue", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    b.Property<Guid>("Id")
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

                    // NextPromptSequence, QueuePaused and QueueRevision are the three fields Up
                    // adds to background_workers, so sessions and workers each carry the same
                    // queue state.
                    b.Property<long>("NextPromptSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrimaryDirectory")
                        .HasColumnType("TEXT");

                    // ProjectId is required and restricted to existing projects. WorkerRow refers
                    // to sessions by (ProjectId, Id), so EF Core also treats that pair as a key of
                    // sessions.
                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("QueuePaused")
                        .HasColumnType("INTEGER");

                    b.Property<long>("QueueRevision")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("SourceSessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Updated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // This composite index serves listing a project's sessions filtered by
                    // Archived and ordered by Updated.
                    b.HasIndex("ProjectId", "Archived", "Updated");

                    b.ToTable("sessions", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Destination")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId")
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

                    b.Property<Guid>("ToolResultId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The two unique indexes allow only one projection per (ToolResultId,
                    // Sequence), and only one per (ToolResultId, Destination, RetryFingerprint). A
                    // repeated write with the same fingerprint to the same destination fails.
                    b.HasIndex("ToolResultId", "Sequence")
                        .IsUnique();

                    // This index backs the foreign key to execution_contexts on (OwnerKind,
                    // OwnerId, ExecutionContextId). A projection can only name a context that
                    // belongs to the same owner.
                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                        .IsUnique();

                    b.ToTable("tool_projections", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Payloads live in their own table. A tool result points at exactly one
                    // through its required, unique PayloadId.
                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("tool_result_payloads", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    b.Property<Guid>("Id")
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

                    b.Property<Guid>("OriginId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OriginKind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("PayloadId")
                        .HasColumnType("TEXT");

                    // Request timing is stored as nullable tick counts, and RequestState as an
                    // integer. The model sets no check tying these columns together.
                    b.Property<long?>("RequestCreatedTicks")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RequestDeadlineTicks")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RequestState")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RetryFingerprint")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RunId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToolId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("UserRequest")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PayloadId")
                        .IsUnique();

                    b.HasIndex("Feature", "ToolId");

                    // InvocationId is unique within a RunId, so recording the same invocation of a
                    // run twice fails on this index.
                    b.HasIndex("RunId", "InvocationId")
                        .IsUnique();

                    b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

                    b.ToTable("tool_results", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Complete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Conflict")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedTicks")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Native")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ParentRunId")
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

                    // Usage operations are keyed by owner pair plus Id, so the same Id may be used
                    // under different owners. The required link to conversation_owners means an
                    // owner with operations cannot be deleted.
                    b.HasKey("OwnerKind", "OwnerId", "Id");

                    b.ToTable("usage_operations", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperationId")
                        .HasColumnType("TEXT");

                    // RequestId is part of the key, so it is required even without IsRequired. The
                    // token counts are nullable, which lets a receipt store only the figures that
                    // were reported.
                    b.Property<string>("RequestId")
                        .HasColumnType("TEXT");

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

                    // A receipt key extends its operation key with RequestId, and the foreign key
                    // below uses the first three columns. Each receipt must therefore belong to an
                    // operation of the same owner.
                    b.HasKey("OwnerKind", "OwnerId", "OperationId", "RequestId");

                    b.ToTable("usage_receipts", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // Worker Id has no value generation. It is also the Id half of the worker's
                    // conversation owner key, so it must match an existing conversation_owners
                    // row.
                    b.Property<Guid>("Id")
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

                    b.Property<Guid>("OriginatingSessionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OwnerPluginId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("QueuePaused")
                        .HasColumnType("INTEGER");

                    b.Property<long>("QueueRevision")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sequence is unique across all workers, not only within one project or
                    // session.
                    b.HasIndex("Sequence")
                        .IsUnique();

                    b.HasIndex("OriginatingSessionId", "State");

                    // This index backs the foreign key on (OwnerKind, Id) into conversation_owners
                    // declared further down.
                    b.HasIndex("OwnerKind", "Id");

                    b.HasIndex("OwnerPluginId", "State");

                    b.HasIndex("ProjectId", "OriginatingSessionId");

                    b.HasIndex("State", "Sequence");

                    b.ToTable("background_workers", (string)null, t =>
                        {
                            // The check constraint requires OwnerKind to equal 1 on every worker
                            // row. With the foreign key on (OwnerKind, Id), each worker therefore
                            // needs a conversation_owners row of Kind 1 whose Id is the worker's
                            // own Id.
                            t.HasCheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1");
                        });
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    // Turns are keyed by ResponseId. ValueGeneratedOnAdd lets EF Core create it
                    // when left empty.
                    b.Property<Guid>("ResponseId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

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

                    b.Property<Guid>("WorkerId")
                        .HasColumnType("TEXT");

                    b.HasKey("ResponseId");

                    // Number is unique within one worker, so turn numbers are distinct per worker.
                    b.HasIndex("WorkerId", "Number")
                        .IsUnique();

                    b.ToTable("background_worker_turns", (string)null);
                });

            // Relationships are declared in a second pass after all entities exist. Every one uses
            // Restrict except delta entries, so deletes must go from dependents to principals.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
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
                    // This is the only Cascade relationship in the model: deleting a context delta
                    // also deletes its entries.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("DeltaId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
                    // This self-reference is optional. A delta with children cannot be deleted
                    // until the children are deleted or re-parented.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("ParentDeltaId")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The principal key is (ExecutionContextId, Id) rather than Id alone. An
                    // accepted or original checkpoint must belong to the same execution context as
                    // the replacement.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "AcceptedCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "OriginalCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("HeadNodeId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Through this key, a current context must belong to this owner. For example,
                    // owner (Kind 2, Id A) can point only to a context whose OwnerKind is 2 and
                    // OwnerId is A.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id", "CurrentContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    // This is the required side of the owner and context cycle. A context can't
                    // exist without its owner row.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", b =>
                {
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
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("Anchor")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Each of these optional links uses Restrict, so a boundary, message, response
                    // or tool result cannot be deleted while a node still refers to it.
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

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    // This relationship in the model matches
                    // FK_input_deliveries_conversation_owners_OwnerKind_OwnerId, which Up adds.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOriginalRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.MigrationOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OperationId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", null)
                        .WithMany()
                        .HasForeignKey("MessageId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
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

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ProjectRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("ToolResultId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The triple key ties each projection's execution context to the projection's
                    // own owner, as the current context does for ConversationOwnerRow.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", null)
                        .WithMany()
                        .HasForeignKey("PayloadId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    // The principal side is the full (OwnerKind, OwnerId, Id) primary key of
                    // usage_operations, so no HasPrincipalKey call is needed.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "OperationId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // The worker's own Id doubles as the owner Id. Deleting that
                    // conversation_owners row is blocked while the worker exists.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // This uses the (ProjectId, Id) key of sessions. The originating session must
                    // belong to the worker's project, otherwise the insert fails.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId", "OriginatingSessionId")
                        .HasPrincipalKey("ProjectId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    // WithMany("Turns") names the collection navigation on WorkerRow, which the
                    // next block declares.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.WorkerRow", null)
                        .WithMany("Turns")
                        .HasForeignKey("WorkerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // This registers Turns as a navigation on WorkerRow, the inverse of the
                    // WorkerId relationship above.
                    b.Navigation("Turns");
                });
#pragma warning restore 612, 618
        }
    }
}
