/*
 * Adds a format-kind and format-version column pair beside stored payloads in five tables, fills
 * those columns for rows that already exist, and describes the database model as it stands
 * afterwards. Up first adds all ten columns and then runs five UPDATE statements that write a
 * fixed kind string and version number. The order matters because the UPDATE statements name the
 * new columns and would fail if they ran before them. Down drops the same ten columns, which
 * discards whatever they held. BuildTargetModel declares every entity, key, index and relationship
 * after Up, and its format properties match the nullability of the columns Up creates.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(AgentDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260930111821_InferencePayloadFormats")]
    public class InferencePayloadFormats : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The native checkpoint pair is added as nullable with no default, so every existing
            // row starts with NULL in both columns. The later UPDATE on this table fills only rows
            // that hold a Context, and the target model declares both properties as optional to
            // match.
            migrationBuilder.AddColumn<string>(
                name: "ContextFormatKind",
                table: "native_context_checkpoints",
                type: "TEXT",
                nullable: true);

            // The version is a nullable integer here, unlike the other four tables, so kind and
            // version can both stay NULL together for a checkpoint row whose Context is NULL.
            migrationBuilder.AddColumn<int>(
                name: "ContextFormatVersion",
                table: "native_context_checkpoints",
                type: "INTEGER",
                nullable: true);

            // A NOT NULL column added to a table that may already hold rows needs a value for
            // those rows, which defaultValue supplies. The UPDATE on model_responses later in Up
            // then overwrites it on every row, because that statement has no WHERE clause.
            migrationBuilder.AddColumn<string>(
                name: "MessageFormatKind",
                table: "model_responses",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // A worked case: a model_responses row that exists before this migration reads 0 in
            // MessageFormatVersion right after this call and 2 once the UPDATE further down has
            // run.
            migrationBuilder.AddColumn<int>(
                name: "MessageFormatVersion",
                table: "model_responses",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // input_deliveries gets the same non-null pair with defaults. Its later UPDATE writes
            // version 1 rather than the 2 used by the other tables.
            migrationBuilder.AddColumn<string>(
                name: "OmittedAttachmentsFormatKind",
                table: "input_deliveries",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "OmittedAttachmentsFormatVersion",
                table: "input_deliveries",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // This pair describes the Proposal column of context_replacements, which the target
            // model marks as required, so the pair is non-null as well.
            migrationBuilder.AddColumn<string>(
                name: "ProposalFormatKind",
                table: "context_replacements",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "ProposalFormatVersion",
                table: "context_replacements",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Unlike native_context_checkpoints, this table's Context column is required in the
            // target model, so every row has a payload and the kind and version can be NOT NULL.
            migrationBuilder.AddColumn<string>(
                name: "ContextFormatKind",
                table: "context_checkpoints",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "ContextFormatVersion",
                table: "context_checkpoints",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Runs only after all ten AddColumn calls, since it names columns that exist only from
            // that point. With no WHERE clause, every model_responses row present at migration
            // time is set to the same kind and version.
            migrationBuilder.Sql("""
                UPDATE model_responses
                SET MessageFormatKind = 'inference.chat-message',
                    MessageFormatVersion = 2;
                """);
            // Sets the same kind string and version 2 as the native checkpoint and replacement
            // updates, so three tables carry an identical format pair after Up.
            migrationBuilder.Sql("""
                UPDATE context_checkpoints
                SET ContextFormatKind = 'inference.agent-context',
                    ContextFormatVersion = 2;
                """);
            // The WHERE clause leaves kind and version NULL wherever Context is NULL. For example,
            // a row with Context NULL keeps NULL in both new columns, while a row with any stored
            // Context gets 'inference.agent-context' and 2. After Up, a non-null kind in this
            // table therefore always sits next to a non-null Context.
            migrationBuilder.Sql("""
                UPDATE native_context_checkpoints
                SET ContextFormatKind = 'inference.agent-context',
                    ContextFormatVersion = 2
                WHERE Context IS NOT NULL;
                """);
            // Proposal is required in the target model, so no row can lack a payload, and the
            // statement stamps every row without a filter.
            migrationBuilder.Sql("""
                UPDATE context_replacements
                SET ProposalFormatKind = 'inference.agent-context',
                    ProposalFormatVersion = 2;
                """);
            // This is the only backfill that writes version 1. The other four statements write 2.
            migrationBuilder.Sql("""
                UPDATE input_deliveries
                SET OmittedAttachmentsFormatKind = 'inference.omitted-attachments',
                    OmittedAttachmentsFormatVersion = 1;
                """);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Down removes exactly the ten columns Up added, table by table. Going down and then
            // up again drops any values written in the meantime and resets every row to the fixed
            // kind and version pairs in Up's UPDATE statements.
            migrationBuilder.DropColumn(
                name: "ContextFormatKind",
                table: "native_context_checkpoints");

            migrationBuilder.DropColumn(
                name: "ContextFormatVersion",
                table: "native_context_checkpoints");

            migrationBuilder.DropColumn(
                name: "MessageFormatKind",
                table: "model_responses");

            migrationBuilder.DropColumn(
                name: "MessageFormatVersion",
                table: "model_responses");

            migrationBuilder.DropColumn(
                name: "OmittedAttachmentsFormatKind",
                table: "input_deliveries");

            migrationBuilder.DropColumn(
                name: "OmittedAttachmentsFormatVersion",
                table: "input_deliveries");

            migrationBuilder.DropColumn(
                name: "ProposalFormatKind",
                table: "context_replacements");

            migrationBuilder.DropColumn(
                name: "ProposalFormatVersion",
                table: "context_replacements");

            migrationBuilder.DropColumn(
                name: "ContextFormatKind",
                table: "context_checkpoints");

            migrationBuilder.DropColumn(
                name: "ContextFormatVersion",
                table: "context_checkpoints");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core product version as a model annotation. EF reads it, and no
            // mapping depends on it.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            // Every entity is declared twice in this method: once here with its properties, keys,
            // indexes and table, and again in the relationship section further down with its
            // foreign keys. Guid keys are stored as TEXT, and ValueGeneratedOnAdd lets EF assign
            // the Guid on insert when none is set.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Context is required in this table, which is why the format pair added by Up
                    // is non-null here, while the native checkpoint table allows both to be
                    // absent.
                    b.Property<string>("Context")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // IsRequired here corresponds to nullable: false in Up's AddColumn for
                    // context_checkpoints. The non-nullable int version corresponds in the same
                    // way.
                    b.Property<string>("ContextFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ContextFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DisplayTurnsToKeep")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastResponseSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("LastToolSequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PreContinuationMigrationContext")
                        .HasColumnType("TEXT");

                    // StoreVersion is a plain column here. On execution_contexts a column with the
                    // same name is a concurrency token.
                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique pair means an execution context can hold at most one checkpoint
                    // per StoreVersion. Inserting a second checkpoint with the same context and
                    // version fails with a constraint error rather than creating a duplicate.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    // The null schema argument keeps the table in the database's default schema.
                    // The same holds for every ToTable call in this model.
                    b.ToTable("context_checkpoints", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AcceptedCheckpointId is nullable, and the relationship that uses it is not
                    // marked required. A replacement row can exist without an accepted checkpoint,
                    // and the composite foreign key built on this column is then not enforced for
                    // that row.
                    b.Property<System.Guid?>("AcceptedCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OriginalCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PreContinuationMigrationProposal")
                        .HasColumnType("TEXT");

                    b.Property<string>("Proposal")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Required, like Proposal itself, matching the non-null column that Up adds to
                    // context_replacements.
                    b.Property<string>("ProposalFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("ProposalFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SelectionRevision")
                        .HasColumnType("INTEGER");

                    // As a concurrency token, the State value EF loaded is added to the WHERE
                    // clause of its UPDATE and DELETE. If two writers load the same State and the
                    // first saves a new one, the second writer's statement matches no row, and
                    // SaveChanges throws DbUpdateConcurrencyException instead of overwriting.
                    b.Property<int>("State")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Unique on OriginalCheckpointId alone, so across the whole table at most one
                    // replacement can name a given original checkpoint. This is stricter than the
                    // non-unique (ExecutionContextId, OriginalCheckpointId) index below.
                    b.HasIndex("OriginalCheckpointId")
                        .IsUnique();

                    // These composite indexes start with ExecutionContextId and cover the columns
                    // of the composite foreign keys declared later, as well as lookups by context
                    // and state.
                    b.HasIndex("ExecutionContextId", "AcceptedCheckpointId");

                    b.HasIndex("ExecutionContextId", "OriginalCheckpointId");

                    b.HasIndex("ExecutionContextId", "State");

                    b.ToTable("context_replacements", (string)null);
                });

            // The key is the pair (Kind, Id), so the same Guid may appear under different Kind
            // values as separate owners. Every table that points to an owner therefore carries
            // both columns.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    // A concurrency token: an update made from a stale ContextSelectionRevision
                    // matches no row and fails with a concurrency exception.
                    b.Property<long>("ContextSelectionRevision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    // CurrentContextId is nullable, which matters for the cycle in the
                    // relationship section. An execution context requires an existing owner, and
                    // an owner may point back to one of its contexts through this column.
                    b.Property<System.Guid?>("CurrentContextId")
                        .HasColumnType("TEXT");

                    // Boolean flags are stored as INTEGER columns, as they are in every other
                    // table of this model.
                    b.Property<bool>("HasUnmeasuredUsageHistory")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("UsageHistoryInitialized")
                        .HasColumnType("INTEGER");

                    b.HasKey("Kind", "Id");

                    // Covers the three columns of the owner-to-current-context foreign key, in the
                    // same order.
                    b.HasIndex("Kind", "Id", "CurrentContextId");

                    b.ToTable("conversation_owners", (string)null);
                });

            // A conversation turn belongs to one owner and may also point to a fork checkpoint, a
            // model response and a tool result. All three references are nullable, and nothing in
            // the schema forces exactly one of them to be set.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationTurnRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("ForkCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("ResponseId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Seq is an int here, while most other sequence columns in this model are
                    // long. Its uniqueness is per owner, not global.
                    b.Property<int>("Seq")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ToolResultId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ForkCheckpointId");

                    b.HasIndex("OwnerKind", "OwnerId", "ResponseId");

                    // Unique on (OwnerKind, OwnerId, Seq), so an owner's turns cannot share a Seq.
                    // Inserting a turn with an existing Seq for the same owner fails, while
                    // another owner may reuse the number.
                    b.HasIndex("OwnerKind", "OwnerId", "Seq")
                        .IsUnique();

                    b.HasIndex("OwnerKind", "OwnerId", "ToolResultId");

                    b.ToTable("conversation_turns", (string)null);
                });

            // Each execution context belongs to one owner. Its Id is used both as a plain key and,
            // together with OwnerKind and OwnerId, as the principal of several composite foreign
            // keys.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // NativeHandle is optional on the context itself but required on
                    // native_context_checkpoints rows.
                    b.Property<string>("NativeHandle")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    // StoreVersion is a concurrency token here. A write based on a stale value
                    // affects no row and raises a concurrency exception.
                    b.Property<long>("StoreVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sequence numbers are unique within one owner: two contexts of the same owner
                    // cannot share a Sequence.
                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("execution_contexts", (string)null);
                });

            // This entity has no generated key. The caller must supply both InputId and Index, and
            // the pair (InputId, Index) gives each attachment slot of an input exactly one row.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    b.Property<System.Guid>("InputId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Index")
                        .HasColumnType("INTEGER");

                    // The attachment bytes are stored inline as a required BLOB.
                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("FileName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.HasKey("InputId", "Index");

                    b.ToTable("input_attachments", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    // OmittedAttachments is required, so each delivery has a payload for the
                    // format pair added by Up to describe.
                    b.Property<string>("OmittedAttachments")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Required, with a non-null int version, matching the non-null columns with
                    // defaults that Up adds to input_deliveries.
                    b.Property<string>("OmittedAttachmentsFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("OmittedAttachmentsFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Origin")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique per session, so a session's deliveries are strictly ordered by
                    // Sequence. The prompt queue's foreign key also targets deliveries through the
                    // (SessionId, Id) pair.
                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("input_deliveries", (string)null);
                });

            // A model response belongs to an owner and to one of that owner's execution contexts,
            // enforced by the composite foreign key in the relationship section.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Execution")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Required, paired with the required Message column, matching Up's non-null
                    // column with a default.
                    b.Property<string>("MessageFormatKind")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("MessageFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PreContinuationMigrationMessage")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Covers the columns of the composite foreign key to execution_contexts in the
                    // same order.
                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("model_responses", (string)null);
                });

            // The native checkpoint differs from ContextCheckpointRow: Context is optional and
            // NativeHandle is required.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BoundaryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Context")
                        .HasColumnType("TEXT");

                    // Neither property is required, and the version is int?, matching the nullable
                    // columns Up adds to this table.
                    b.Property<string>("ContextFormatKind")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ContextFormatVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("DisplayTurnsToKeep")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("ExecutionContextId")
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

                    // Same uniqueness rule as context_checkpoints: one row per StoreVersion within
                    // an execution context.
                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    // A non-unique index beginning with ExecutionContextId and BoundaryId.
                    // BoundaryId is nullable, so rows without one are included too.
                    b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

                    b.ToTable("native_context_checkpoints", (string)null);
                });

            // Projects have no foreign keys of their own, and sessions point to them through
            // ProjectId.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ProjectRow", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    // Revision is a concurrency token. Saving a project loaded at an older
                    // Revision affects no row and fails.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("WorkingDirectory")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Archived");

                    b.HasIndex("WorkingDirectory");

                    b.ToTable("projects", (string)null);
                });

            // PromptId is the key but is not generated. The foreign key below requires it to equal
            // the Id of an input delivery in the same session, so a queue entry can only be
            // created after its delivery row.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.Property<System.Guid>("PromptId")
                        .HasColumnType("TEXT");

                    // Nullable: a queue entry may have no ClaimId value.
                    b.Property<System.Guid?>("ClaimId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("PromptId");

                    b.HasIndex("SessionId", "PromptId");

                    // Unique per session, so two queue entries in one session cannot share a
                    // Sequence value.
                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("prompt_queue", (string)null);
                });

            // Sessions belong to one project through a required foreign key. The (ProjectId, Id)
            // pair also serves as the principal for the background worker's composite foreign key.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("QueuePaused")
                        .HasColumnType("INTEGER");

                    b.Property<long>("QueueRevision")
                        .HasColumnType("INTEGER");

                    // Revision is the concurrency token for session updates. NextPromptSequence
                    // and QueueRevision are plain columns and are not checked on save.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("SourceSessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Updated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The index order is ProjectId, then Archived, then Updated.
                    b.HasIndex("ProjectId", "Archived", "Updated");

                    b.ToTable("sessions", (string)null);
                });

            // A tool projection points to both an execution context and a tool result, and both
            // references include the owner columns, so all three rows must share one owner.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Destination")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OwnerId")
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

                    b.Property<System.Guid>("ToolResultId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique on (ToolResultId, Sequence): a tool result cannot have two
                    // projections with the same Sequence.
                    b.HasIndex("ToolResultId", "Sequence")
                        .IsUnique();

                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("OwnerKind", "OwnerId", "ToolResultId");

                    // A second insert with the same tool result, Destination and RetryFingerprint
                    // fails on this unique index rather than creating a duplicate projection.
                    b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                        .IsUnique();

                    b.ToTable("tool_projections", (string)null);
                });

            // Tool results belong to an owner, and other tables reference them through the
            // (OwnerKind, OwnerId, Id) triple, not Id alone.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // Both tick columns are nullable longs.
                    b.Property<long?>("RequestCreatedTicks")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("RequestDeadlineTicks")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RequestState")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RetryFingerprint")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("RunId")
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

                    b.HasIndex("OwnerKind", "OwnerId", "Feature", "ToolId");

                    // Unique on owner plus RunId and InvocationId, so one invocation within a run
                    // can be recorded only once per owner.
                    b.HasIndex("OwnerKind", "OwnerId", "RunId", "InvocationId")
                        .IsUnique();

                    b.ToTable("tool_results", (string)null);
                });

            // The key (OwnerKind, OwnerId, Id) has no generated part. The caller supplies Id,
            // which only has to be unique within its owner.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Complete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Conflict")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CreatedTicks")
                        .HasColumnType("INTEGER");

                    // Nullable, and no relationship in this model uses ExecutionContextId on usage
                    // operations.
                    b.Property<System.Guid?>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Native")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("ParentRunId")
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

                    b.ToTable("usage_operations", (string)null);
                });

            // Receipts are keyed by owner, operation and RequestId. Each request within an
            // operation therefore has at most one receipt, and the first three key columns form
            // the foreign key to usage_operations.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OperationId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequestId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CreatedTicks")
                        .HasColumnType("INTEGER");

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

                    b.HasKey("OwnerKind", "OwnerId", "OperationId", "RequestId");

                    b.ToTable("usage_receipts", (string)null);
                });

            // Id is not generated, because it doubles as the Id of a conversation owner through
            // the foreign key on (OwnerKind, Id) declared below.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HeldForResume")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("OriginatingSessionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OwnerPluginId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    // Revision is the concurrency token, so stale worker updates fail instead of
                    // overwriting.
                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Sequence is unique across all workers, not per project or session.
                    b.HasIndex("Sequence")
                        .IsUnique();

                    b.HasIndex("OriginatingSessionId", "State");

                    b.HasIndex("OwnerKind", "Id");

                    b.HasIndex("OwnerPluginId", "State");

                    b.HasIndex("ProjectId", "OriginatingSessionId");

                    b.HasIndex("State", "Sequence");

                    // The check constraint makes the database reject any worker row whose
                    // OwnerKind is not 1. Together with the foreign key to conversation_owners on
                    // (OwnerKind, Id), each worker must match an owner row of that one kind with
                    // the same Guid.
                    b.ToTable("background_workers", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1");
                        });
                });

            // Worker turns are keyed by ResponseId, which EF can assign on insert. Each worker's
            // turns are numbered uniquely through the (WorkerId, Number) index.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    b.Property<System.Guid>("ResponseId")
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

                    b.Property<System.Guid>("WorkerId")
                        .HasColumnType("TEXT");

                    b.HasKey("ResponseId");

                    // Unique on (WorkerId, Number), so a worker cannot have two turns with the
                    // same Number.
                    b.HasIndex("WorkerId", "Number")
                        .IsUnique();

                    b.ToTable("background_worker_turns", (string)null);
                });

            // From here on each entity's relationships are declared. Every relationship in this
            // model uses DeleteBehavior.Restrict, so deleting a principal that still has
            // dependents fails, and deletes must run dependents first.
            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // HasPrincipalKey makes (ExecutionContextId, Id) an alternate key on
                    // context_checkpoints. Because the foreign key reuses the replacement's own
                    // ExecutionContextId, the accepted checkpoint must belong to the same
                    // execution context. For example, a replacement in context A cannot accept a
                    // checkpoint whose ExecutionContextId is B, even if that checkpoint's Id
                    // exists.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "AcceptedCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // Same rule for the original checkpoint, but required: a replacement cannot be
                    // saved without an original checkpoint in its own execution context.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId", "OriginalCheckpointId")
                        .HasPrincipalKey("ExecutionContextId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    // Optional, so an owner can exist with a NULL CurrentContextId. Since an
                    // execution context in turn requires its owner, a new owner must be saved
                    // first without a current context, then its context, and only then can
                    // CurrentContextId be set. Including Kind and Id in the key means the current
                    // context must belong to this same owner.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id", "CurrentContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationTurnRow", b =>
                {
                    // A simple optional reference by checkpoint Id alone, with no
                    // execution-context or owner column in the key.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ForkCheckpointId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // Required: every turn must belong to an existing owner row with the same Kind
                    // and Id.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // The owner columns are part of the key, so a turn can reference only a model
                    // response of its own owner. When ResponseId is NULL the reference is absent.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ResponseId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // Same owner-scoped rule for tool results: a turn cannot point at another
                    // owner's tool result.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ToolResultId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    // Required link from each execution context to its owner, the other half of
                    // the cycle with CurrentContextId above.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    // Required, with Restrict: a delivery's attachments have to be deleted before
                    // the delivery itself can be.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    // Every input delivery must belong to an existing session, and a session with
                    // deliveries cannot be deleted.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    // The response's execution context must belong to the same owner as the
                    // response, because OwnerKind and OwnerId appear on both sides of the key.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    // A plain required reference by ExecutionContextId alone, with no owner
                    // columns.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    // Maps (SessionId, PromptId) onto a delivery's (SessionId, Id), so a queue
                    // entry's PromptId must name a delivery of the same session. A PromptId from
                    // another session is rejected.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId", "PromptId")
                        .HasPrincipalKey("SessionId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    // Required: a session cannot exist without its project, and a project with
                    // sessions cannot be deleted.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ProjectRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
                    // Both projection references are required and owner-scoped, so the projection,
                    // its execution context and its tool result must share OwnerKind and OwnerId.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ToolResultId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    // Required owner link: a tool result cannot be saved for an owner row that
                    // does not exist.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    // Each usage operation must belong to an existing owner, matched on Kind and
                    // Id.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    // No principal key is named, so this targets the primary key (OwnerKind,
                    // OwnerId, Id) of usage_operations, and a receipt requires its operation under
                    // the same owner.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "OperationId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // The worker's own Id is the owner Id in this key, so the matching
                    // conversation_owners row with the same Kind and Id has to be inserted before
                    // the worker.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Maps (ProjectId, OriginatingSessionId) onto a session's (ProjectId, Id), so
                    // the originating session must belong to the worker's project. A session from
                    // another project is rejected.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId", "OriginatingSessionId")
                        .HasPrincipalKey("ProjectId", "Id")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    // This is the only relationship in the model with a navigation name. Every
                    // other relationship passes null and an empty WithMany, so those links exist
                    // only as foreign keys.
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.WorkerRow", null)
                        .WithMany("Turns")
                        .HasForeignKey("WorkerId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    // Registers Turns as the navigation on WorkerRow, matching the
                    // WithMany("Turns") on the worker-turn relationship.
                    b.Navigation("Turns");
                });
#pragma warning restore 612, 618
        }
    }
}
