/*
 * Folds each migration journal row, which holds one RoleId plus a From and a To candidate, into a
 * single Cohort column holding a JSON list of such entries; Down unfolds it again. Up drops the
 * indexes that name the old columns, adds Cohort with a temporary empty default, fills it with one
 * SQLite UPDATE, drops the source columns and builds the new indexes. Down runs the same steps in
 * reverse and restores only the first list entry. BuildTargetModel records the whole model EF Core
 * expects after this step, and the next migration is compared against it. Both UPDATE statements
 * rely on SQLite's JSON functions and the -> operator.
 */
using System;
using Taldenix.Agent.Host.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260930144957_MigrationJournalCohorts")]
    public class MigrationJournalCohorts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old indexes name RoleId, FromCandidate and ToCandidate. They are dropped first
            // because those columns are removed further down, and SQLite will not drop a column
            // that an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_migration_journal_RoleId_FromCandidate_ToCandidate_Attempt",
                table: "migration_journal");

            migrationBuilder.DropIndex(
                name: "IX_migration_journal_RoleId_State",
                table: "migration_journal");

            // Existing rows need a value for a NOT NULL column, so the empty default fills them
            // until the UPDATE below writes the real list. No row keeps the empty string once that
            // UPDATE succeeds.
            migrationBuilder.AddColumn<string>(
                name: "Cohort",
                table: "migration_journal",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Each existing row becomes a one-element list, e.g. RoleId 'r1', FromCandidate
            // '{"a":1}', ToCandidate '"x"' gives '[{"RoleId":"r1","From":{"a":1},"To":"x"}]'.
            // json() parses the stored candidate text so it nests as JSON instead of a quoted
            // string. Any candidate text that is not valid JSON makes json() raise, and the
            // migration stops.
            migrationBuilder.Sql(
                "UPDATE migration_journal SET Cohort = json_array(json_object('RoleId', RoleId, 'From', json(FromCandidate), 'To', json(ToCandidate)));",
                suppressTransaction: false);

            // Source columns are dropped only after the UPDATE has copied them into Cohort. Moving
            // these drops above the Sql step would lose the data.
            migrationBuilder.DropColumn(
                name: "FromCandidate",
                table: "migration_journal");

            // After this drop the role exists only as the RoleId member inside each Cohort entry,
            // so any lookup by role has to read the JSON rather than a column.
            migrationBuilder.DropColumn(
                name: "RoleId",
                table: "migration_journal");

            // json() writes candidates back in compact form. Take two old rows with equal RoleId,
            // ToCandidate and Attempt whose FromCandidate texts were '{"a":1}' and '{ "a": 1 }'.
            // The old index allowed both, but they now yield the same Cohort text, and the unique
            // index created next fails on them.
            migrationBuilder.DropColumn(
                name: "ToCandidate",
                table: "migration_journal");

            // Uniqueness now compares the Cohort text exactly. Lists built by json_array are
            // stored compact, so rows produced here compare consistently. Text written elsewhere
            // with different spacing or member order counts as a different cohort.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_Cohort_Attempt",
                table: "migration_journal",
                columns: new[] { "Cohort", "Attempt" },
                unique: true);

            // Replaces the RoleId/State index, since RoleId no longer exists as a column.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_State",
                table: "migration_journal",
                column: "State");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Mirror of Up in reverse: indexes on Cohort go first so Cohort can be dropped later.
            migrationBuilder.DropIndex(
                name: "IX_migration_journal_Cohort_Attempt",
                table: "migration_journal");

            // State survives in both directions; only its index is swapped. Down recreates the
            // older two-column index on RoleId and State at the end.
            migrationBuilder.DropIndex(
                name: "IX_migration_journal_State",
                table: "migration_journal");

            // The three columns are added as NOT NULL with empty defaults so existing rows are
            // valid before the UPDATE fills them.
            migrationBuilder.AddColumn<string>(
                name: "RoleId",
                table: "migration_journal",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // The UPDATE below reads FromCandidate from $[0].From as JSON text and falls back to
            // the text 'null' when the first entry has no From member. For the Cohort
            // '[{"RoleId":"r1","From":{"a":1},"To":"x"}]' it writes RoleId r1, FromCandidate
            // {"a":1} and ToCandidate "x" with its quotes. These are the same three values Up
            // read.
            migrationBuilder.AddColumn<string>(
                name: "FromCandidate",
                table: "migration_journal",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // ToCandidate has no fallback in the UPDATE, so it relies on each first entry carrying
            // a To member, as every list Up writes does. A missing member gives NULL, which this
            // NOT NULL column rejects, and the migration stops. A Cohort holding an empty list
            // likewise gives NULL for RoleId and stops it the same way.
            migrationBuilder.AddColumn<string>(
                name: "ToCandidate",
                table: "migration_journal",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Only the first element of each list is read back. Entries after $[0] are not carried
            // into the restored columns. The -> operator returns each candidate as JSON text, so a
            // string keeps its quotes and a null From comes back as the text 'null', which is what
            // Up's json('null') consumed.
            migrationBuilder.Sql(
                "UPDATE migration_journal SET RoleId = json_extract(Cohort, '$[0].RoleId'), FromCandidate = COALESCE(Cohort -> '$[0].From', 'null'), ToCandidate = Cohort -> '$[0].To';",
                suppressTransaction: false);

            // Cohort is dropped only after its first entry has been copied out.
            migrationBuilder.DropColumn(
                name: "Cohort",
                table: "migration_journal");

            // Recreated last, once the restored columns hold their values. Uniqueness is checked
            // against the copied data at this point.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_RoleId_FromCandidate_ToCandidate_Attempt",
                table: "migration_journal",
                columns: new[] { "RoleId", "FromCandidate", "ToCandidate", "Attempt" },
                unique: true);

            // Non-unique, so it cannot fail on the restored data. The unique index just before it
            // can fail. Two rows whose cohorts share the same first entry and Attempt, but differ
            // only in later entries, become identical once the later entries are discarded.
            migrationBuilder.CreateIndex(
                name: "IX_migration_journal_RoleId_State",
                table: "migration_journal",
                columns: new[] { "RoleId", "State" });
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This is the model snapshot after this migration. EF Core compares the next migration
            // against it, so it must match the entity configuration exactly.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Maps context_checkpoints, which store serialized context text with its format kind
            // and version for an execution context and store version. Replacement rows point at
            // these checkpoints through the pair (ExecutionContextId, Id), so a replacement can
            // only reference checkpoints of its own context.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key lets EF Core fill in the Id when a row is
                    // added with the default Guid. Keys without it, such as the composite keys and
                    // WorkerRow.Id, must be set by the caller before saving.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Context and its format kind and version are all required here.
                    // native_context_checkpoints holds the same three as nullable and requires
                    // NativeHandle instead.
                    b.Property<string>("Context")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ContextFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ContextFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DisplayTurnsToKeep")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastResponseSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("LastToolSequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PreContinuationMigrationContext")
                        .HasColumnType("TEXT");

                    // Unlike ExecutionContextRow.StoreVersion, this is not a concurrency token.
                    // Paired with ExecutionContextId in the unique index below, it allows at most
                    // one checkpoint per store version of a context.
                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.ToTable("context_checkpoints", (string)null);
                });

            // Maps context_replacements. Each row holds a Proposal with its format kind and
            // version plus a Configuration. It is tied to an execution context, to an original
            // checkpoint and, once set, to an accepted checkpoint, with State and
            // SelectionRevision kept alongside.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Nullable. While it is NULL, the composite foreign key on
                    // (ExecutionContextId, AcceptedCheckpointId) is not checked, because SQL skips
                    // a foreign key whose columns include a NULL.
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

                    // State is a concurrency token. An update made while another writer changed
                    // State fails instead of overwriting it.
                    b.Property<int>("State")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("OriginalCheckpointId")
                        .IsUnique();

                    // These three indexes all lead with ExecutionContextId. Lookups inside one
                    // context by accepted checkpoint, original checkpoint or State can each use an
                    // index, and the first two also back the composite checkpoint foreign keys.
                    b.HasIndex("ExecutionContextId", "AcceptedCheckpointId");

                    b.HasIndex("ExecutionContextId", "OriginalCheckpointId");

                    b.HasIndex("ExecutionContextId", "State");

                    b.ToTable("context_replacements", (string)null);
                });

            // Maps conversation_owners. Neither Kind nor Id is generated, so callers set both. The
            // pair (Kind, Id) is what execution contexts, turns, tool results, usage operations
            // and workers point at through their owner foreign keys.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    // A concurrency token, so two writers cannot both change the context selection
                    // from the same revision.
                    b.Property<long>("ContextSelectionRevision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("CurrentContextId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasUnmeasuredUsageHistory")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("UsageHistoryInitialized")
                        .HasColumnType("INTEGER");

                    // Owners are identified by kind plus id, so the same Guid may appear under
                    // different kinds.
                    b.HasKey("Kind", "Id");

                    // Backs the three-column foreign key from (Kind, Id, CurrentContextId) to
                    // execution_contexts, since EF Core indexes the columns of each foreign key.
                    b.HasIndex("Kind", "Id", "CurrentContextId");

                    b.ToTable("conversation_owners", (string)null);
                });

            // Maps conversation_turns, which hold text turns with a Role, ordered by Seq within
            // one owner. Each turn may also link to a model response, a tool result and a fork
            // checkpoint.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationTurnRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ForkCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ResponseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Seq is an int, while the other ordering columns in this model are longs.
                    b.Property<int>("Seq")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ToolResultId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // This index and the two owner-scoped ones below back the turn's foreign keys
                    // to checkpoints, model responses and tool results.
                    b.HasIndex("ForkCheckpointId");

                    b.HasIndex("OwnerKind", "OwnerId", "ResponseId");

                    // Seq is unique per owner, giving each owner's turns a single order.
                    b.HasIndex("OwnerKind", "OwnerId", "Seq")
                        .IsUnique();

                    b.HasIndex("OwnerKind", "OwnerId", "ToolResultId");

                    b.ToTable("conversation_turns", (string)null);
                });

            // Maps execution_contexts, each owned by one conversation owner and numbered by
            // Sequence within it. Other tables reach a context in one of two ways. The triple
            // (OwnerKind, OwnerId, Id) also proves the owner matches; Id alone, as the checkpoint
            // tables use it, does not.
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

                    // NativeHandle is optional here, whereas native_context_checkpoints requires
                    // one.
                    b.Property<string>("NativeHandle")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    // StoreVersion guards concurrent updates of the same context.
                    b.Property<long>("StoreVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sequence numbers contexts within one owner without duplicates.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("execution_contexts", (string)null);
                });

            // Maps input_attachments: one binary Data blob with a FileName and Kind for each
            // attachment of an input delivery. InputId must match an input_deliveries Id. The
            // writer assigns both key columns, since neither is generated.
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

                    // Attachments are keyed by their position within one input. Index orders them
                    // and cannot repeat.
                    b.HasKey("InputId", "Index");

                    b.ToTable("input_attachments", (string)null);
                });

            // Maps input_deliveries, one row per delivered input in a session, with its Text,
            // Origin and Attempts. Its Id is the target for input_attachments. Paired with
            // SessionId, it is also the target for prompt_queue, so a queued prompt cannot point
            // at a delivery from a different session.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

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

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Sequence is unique per session, giving deliveries a single order.
                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("input_deliveries", (string)null);
                });

            // Maps migration_journal in the shape Up leaves behind. Cohort replaces RoleId,
            // FromCandidate and ToCandidate, and the other columns keep the types MigrationJournal
            // created.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOperationRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Attempt")
                        .HasColumnType("INTEGER");

                    // Required, matching the NOT NULL column that Up adds. The model records no
                    // default for it, because the empty default only fills rows that exist while
                    // Up runs.
                    b.Property<string>("Cohort")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    // Matches IX_migration_journal_State, which Up creates in place of the RoleId
                    // and State index.
                    b.HasIndex("State");

                    // This index is the one Up creates; the snapshot has to list it to match the
                    // database.
                    b.HasIndex("Cohort", "Attempt")
                        .IsUnique();

                    b.ToTable("migration_journal", (string)null);
                });

            // Maps migration_journal_originals with the columns and key MigrationJournal created;
            // this step leaves the table untouched.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOriginalRow", b =>
                {
                    b.Property<Guid>("OperationId")
                        .HasColumnType("TEXT");

                    // Column has no IsRequired call, yet as part of the primary key EF Core treats
                    // it as required, and the column is NOT NULL.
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

                    // One saved original per operation, column and row. Recording the same cell
                    // twice for one operation violates the key.
                    b.HasKey("OperationId", "Column", "RowId");

                    b.ToTable("migration_journal_originals", (string)null);
                });

            // Maps model_responses: one serialized Message per response with its format kind and
            // version and an Execution text. Responses are numbered by Sequence within an owner
            // and tied to an execution context of that same owner.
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

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MessageFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PreContinuationMigrationMessage")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Backs the owner-scoped foreign key to execution_contexts.
                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    // Sequence is unique per owner across all of that owner's contexts, not per
                    // execution context.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("model_responses", (string)null);
                });

            // Maps native_context_checkpoints. The table is shaped like context_checkpoints but
            // has a required NativeHandle, an optional BoundaryId and nullable Context fields. Its
            // only foreign key is ExecutionContextId alone.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BoundaryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ConfigurationFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Context")
                        .HasColumnType("TEXT");

                    b.Property<string>("ContextFormatKind")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ContextFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DisplayTurnsToKeep")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastResponseSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("LastToolSequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NativeHandle")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("PreContinuationMigrationContext")
                        .HasColumnType("TEXT");

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // At most one checkpoint per execution context and store version.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    // Not unique: one BoundaryId may appear at several store versions, and rows
                    // with a NULL BoundaryId share that value in the index.
                    b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

                    b.ToTable("native_context_checkpoints", (string)null);
                });

            // Maps projects: a Name, a WorkingDirectory, Directories text and optional display,
            // model and instruction settings. Sessions reference a project with Restrict, so a
            // project cannot be deleted while it still has sessions.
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
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("FilePermission")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Icon")
                        .HasColumnType("TEXT");

                    b.Property<string>("Instructions")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Position")
                        .HasColumnType("INTEGER");

                    // As a concurrency token, its original value goes into the WHERE clause of
                    // every UPDATE and DELETE that EF Core issues for the row. If another writer
                    // changed Revision in the meantime, no row matches and SaveChanges throws
                    // DbUpdateConcurrencyException.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkingDirectory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Archived");

                    // Both project indexes are non-unique, so several projects may share a
                    // WorkingDirectory.
                    b.HasIndex("WorkingDirectory");

                    b.ToTable("projects", (string)null);
                });

            // Maps prompt_queue: one entry per queued input delivery, keyed by PromptId and
            // ordered by Sequence within its session, with a State and an optional ClaimId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.Property<Guid>("PromptId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClaimId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("PromptId");

                    // Backs the composite foreign key (SessionId, PromptId) to input_deliveries.
                    b.HasIndex("SessionId", "PromptId");

                    // Queue order per session is strict: no two prompts may share a Sequence.
                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("prompt_queue", (string)null);
                });

            // Maps sessions, each belonging to one project. Workers reference a session through
            // (ProjectId, Id), which ties a worker's originating session to the worker's own
            // project. Input deliveries reference a session through Id alone.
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

                    b.Property<long>("NextPromptSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrimaryDirectory")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("QueuePaused")
                        .HasColumnType("INTEGER");

                    b.Property<long>("QueueRevision")
                        .HasColumnType("INTEGER");

                    // Same concurrency rule as ProjectRow.Revision: an update based on a stale
                    // Revision affects no row and fails.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // No relationship is configured for SourceSessionId, so the database does not
                    // check that it names an existing session.
                    b.Property<Guid?>("SourceSessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Updated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Lets a query filter one project's sessions by Archived and read them in
                    // Updated order from the index.
                    b.HasIndex("ProjectId", "Archived", "Updated");

                    b.ToTable("sessions", (string)null);
                });

            // Maps tool_projections: Payload rows for a tool result, each with a Destination, a
            // RetryFingerprint and a Sequence. Each row is tied to an execution context and a tool
            // result of one owner.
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

                    // Sequence is unique per tool result.
                    b.HasIndex("ToolResultId", "Sequence")
                        .IsUnique();

                    // This index and the next back the owner-scoped foreign keys to
                    // execution_contexts and tool_results.
                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("OwnerKind", "OwnerId", "ToolResultId");

                    // A retry with the same destination and fingerprint cannot add a second
                    // projection for the same tool result.
                    b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                        .IsUnique();

                    b.ToTable("tool_projections", (string)null);
                });

            // Maps tool_results: the Payload and Disposition of one tool invocation, numbered by
            // Sequence within an owner. Optional columns hold a Feature, a user request, and
            // request timing in ticks; RequestState is always present.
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

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Payload")
                        .IsRequired()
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

                    b.Property<Guid>("RunId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ToolId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("UserRequest")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    // Non-unique: an owner can have many results for the same Feature and ToolId,
                    // and rows with a NULL Feature still sit in the index.
                    b.HasIndex("OwnerKind", "OwnerId", "Feature", "ToolId");

                    // A run may record each invocation once per owner.
                    b.HasIndex("OwnerKind", "OwnerId", "RunId", "InvocationId")
                        .IsUnique();

                    b.ToTable("tool_results", (string)null);
                });

            // Maps usage_operations, one per operation Id within an owner. Each holds a Route, a
            // Purpose, the Native, Complete, Conflict and Settled flags, and created and updated
            // tick counts. Its key is the target of usage_receipts.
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

                    // Neither ExecutionContextId nor ParentRunId has a relationship configured, so
                    // the database does not check them against other tables.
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

                    // Operation ids are scoped to their owner through the composite key.
                    b.HasKey("OwnerKind", "OwnerId", "Id");

                    b.ToTable("usage_operations", (string)null);
                });

            // Maps usage_receipts: token counts and a State for one request within a usage
            // operation, with their own Route and tick counts.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperationId")
                        .HasColumnType("TEXT");

                    // RequestId has no IsRequired call, but as a key column it is NOT NULL, so
                    // every receipt must carry one.
                    b.Property<string>("RequestId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTicks")
                        .HasColumnType("INTEGER");

                    // InputTokens, OutputTokens and TotalTokens are each nullable and independent.
                    // Nothing in the model ties TotalTokens to the sum of the other two.
                    b.Property<long?>("InputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("OutputTokens")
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

                    // RequestId is part of the key, so one operation can hold several receipts,
                    // one per request.
                    b.HasKey("OwnerKind", "OwnerId", "OperationId", "RequestId");

                    b.ToTable("usage_receipts", (string)null);
                });

            // Maps background_workers: a worker's Configuration, State and Sequence, the plugin in
            // OwnerPluginId, and the project and session it came from. Each worker row is also a
            // conversation owner, linked through (OwnerKind, Id).
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // Not generated. The caller sets Id, and the conversation_owners row with Kind
                    // 1 and this Id must already exist, or be added in the same SaveChanges,
                    // before the worker row can be written.
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HeldForResume")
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

                    // Concurrency token, with the same stale-update behavior as
                    // ProjectRow.Revision.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Worker Sequence is unique across all workers, not per project or session.
                    b.HasIndex("Sequence")
                        .IsUnique();

                    // Lets one session's workers be filtered by State.
                    b.HasIndex("OriginatingSessionId", "State");

                    // This index and the one on (ProjectId, OriginatingSessionId) back the
                    // worker's two composite foreign keys.
                    b.HasIndex("OwnerKind", "Id");

                    // Lets one plugin's workers be filtered by State.
                    b.HasIndex("OwnerPluginId", "State");

                    b.HasIndex("ProjectId", "OriginatingSessionId");

                    // Lets workers in one State be read in Sequence order.
                    b.HasIndex("State", "Sequence");

                    b.ToTable("background_workers", (string)null, t =>
                        {
                            // Every worker row must have OwnerKind 1. Together with the foreign
                            // key on (OwnerKind, Id), this ties each worker to an owner row of
                            // that kind.
                            t.HasCheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1");
                        });
                });

            // Maps background_worker_turns: each turn's Prompt and Number for one worker, with
            // optional Started and Ended times, Outcome and CompletionDigest, keyed by ResponseId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    // ResponseId is this table's own generated key; no relationship in this model
                    // ties it to model_responses.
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

                    // Turn numbers are unique within a worker.
                    b.HasIndex("WorkerId", "Number")
                        .IsUnique();

                    b.ToTable("background_worker_turns", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    // Restrict delete is used throughout: dependent rows must be removed before
                    // the row they point to, or the delete fails.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    // All three relationships of a replacement share ExecutionContextId. The
                    // context, the original checkpoint and any accepted checkpoint therefore
                    // always belong to the same context.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The accepted checkpoint, when set, must lie in the same execution context as
                    // the replacement.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "AcceptedCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The original checkpoint is required and must share the replacement's
                    // execution context. The unique index on OriginalCheckpointId allows one
                    // replacement per checkpoint.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "OriginalCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    // The current context must be an execution context of this same owner. The
                    // triple key (OwnerKind, OwnerId, Id) on execution_contexts is what enforces
                    // that. A null CurrentContextId means no context is selected.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id", "CurrentContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationTurnRow", b =>
                {
                    // Unlike the response and tool result links, the fork checkpoint is matched by
                    // Id alone, so it need not sit in an execution context of the turn's owner.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ForkCheckpointId")
                        .OnDelete(DeleteBehavior.Restrict);

                    // Required: a turn cannot be saved without an existing owner row, and that
                    // owner cannot be deleted while the turn remains.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The response must belong to the same owner as the turn. This is matched
                    // through the owner-scoped key on model_responses.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ResponseId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    // The tool result must belong to the same owner as the turn. A null
                    // ToolResultId leaves the turn unlinked.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ToolResultId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    // Every context needs an existing owner row, and the owner row cannot be
                    // deleted while any of its contexts remain.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    // An attachment needs an existing delivery, so attachments have to be deleted
                    // before their delivery.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    // A delivery needs an existing session. Removing a session therefore means
                    // first removing its queue entries, its attachments and then its deliveries.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOriginalRow", b =>
                {
                    // Every original needs its journal row, matching the foreign key
                    // MigrationJournal created.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.MigrationOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OperationId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    // A response can reference only an execution context of its own owner.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    // Matched by ExecutionContextId alone, as context_checkpoints are, not through
                    // the owner-scoped key.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    // A queued prompt is an input delivery of the same session. PromptId is both
                    // this row's key and the delivery Id it points to.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId", "PromptId")
                        .HasPrincipalKey("SessionId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    // Each session needs an existing project.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ProjectRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    // Projections must point to a context and a tool result of the same owner.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The same owner-scoped match applies to the tool result.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ToolResultId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    // Tool results and usage operations each require an existing owner row with
                    // the same kind and id.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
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
                    // Receipts hang off a usage operation of the same owner. The key is
                    // (OwnerKind, OwnerId, Id) on usage_operations.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "OperationId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // A worker is its own conversation owner. Its Id doubles as the owner Id, and
                    // the check constraint pins its kind to 1.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // The originating session must belong to the same project as the worker. The
                    // foreign key matches on (ProjectId, Id) of sessions.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId", "OriginatingSessionId")
                        .HasPrincipalKey("ProjectId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    // This is the only relationship with a navigation. Worker rows expose their
                    // turns through Turns.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.WorkerRow", null)
                        .WithMany("Turns")
                        .HasForeignKey("WorkerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    b.Navigation("Turns");
                });
#pragma warning restore 612, 618
        }
    }
}
