#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Taldenix.Agent.Host.Infrastructure.AgentDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261005113516_AttachmentPreviews")]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Compiler", "CA1861:Avoid constant arrays as arguments", Justification = "Generated code.")]
    partial class AttachmentPreviews
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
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

                    b.ToTable("chat_messages", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ContextDeltaId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("HeadNodeId")
                        .HasColumnType("TEXT");

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.ToTable("context_checkpoints", (string?)null);
                });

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

                    b.HasKey("DeltaId", "Index");

                    b.ToTable("context_delta_entries", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Depth")
                        .HasColumnType("INTEGER");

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

                    b.Property<byte[]>("Sha256")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.HasKey("Id");

                    b.HasIndex("ParentDeltaId");

                    b.ToTable("context_deltas", (string?)null);
                });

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

                    b.HasIndex("OwnerKind", "OwnerId");

                    b.ToTable("context_media", (string?)null);
                });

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

                    b.ToTable("context_prompt_originals", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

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

                    b.Property<int>("State")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("OriginalCheckpointId")
                        .IsUnique();

                    b.HasIndex("ExecutionContextId", "AcceptedCheckpointId");

                    b.HasIndex("ExecutionContextId", "OriginalCheckpointId");

                    b.HasIndex("ExecutionContextId", "State");

                    b.ToTable("context_replacements", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("ActivitySequence")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ContextSelectionRevision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("Kind", "Id", "CurrentContextId");

                    b.ToTable("conversation_owners", (string?)null);
                });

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

                    b.Property<long>("StoreVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("execution_contexts", (string?)null);
                });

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

                    b.Property<global::System.Guid>("SourceContextId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ContextDeltaId");

                    b.HasIndex("HeadNodeId");

                    b.ToTable("fork_boundaries", (string?)null);
                });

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

                    b.HasIndex("BoundaryId")
                        .IsUnique();

                    b.HasIndex("MessageId")
                        .IsUnique();

                    b.HasIndex("ParentId");

                    b.HasIndex("ResponseId")
                        .IsUnique();

                    b.HasIndex("ToolResultId")
                        .IsUnique();

                    b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

                    b.ToTable("history_nodes", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryPreviewLinkRow", b =>
                {
                    b.Property<global::System.Guid>("NodeId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("PreviewId")
                        .HasColumnType("TEXT");

                    b.HasKey("NodeId", "Position");

                    b.HasIndex("PreviewId");

                    b.ToTable("history_preview_links", (string?)null);
                });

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

                    b.HasKey("InputId", "Index");

                    b.ToTable("input_attachments", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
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

                    b.Property<string>("Provenance")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Text")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("input_deliveries", (string?)null);
                });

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

                    b.ToTable("migration_journal", (string?)null);
                });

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

                    b.HasKey("OperationId", "Column", "RowId");

                    b.ToTable("migration_journal_originals", (string?)null);
                });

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

                    b.HasIndex("OriginKind", "OriginId");

                    b.ToTable("model_responses", (string?)null);
                });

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

                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

                    b.ToTable("native_context_checkpoints", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PendingPreviewLinkRow", b =>
                {
                    b.Property<global::System.Guid>("InputId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("PreviewId")
                        .HasColumnType("TEXT");

                    b.HasKey("InputId", "Position");

                    b.HasIndex("PreviewId");

                    b.ToTable("pending_preview_links", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PreviewRecordRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Classification")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Height")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MediaType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("OriginalLength")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Png")
                        .HasColumnType("BLOB");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<string>("UnavailableReason")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Width")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("preview_records", (string?)null);
                });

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

                    b.HasIndex("Archived");

                    b.HasIndex("WorkingDirectory");

                    b.ToTable("projects", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.Property<global::System.Guid>("PromptId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("ClaimId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("PromptId");

                    b.HasIndex("SessionId", "PromptId");

                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("prompt_queue", (string?)null);
                });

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

                    b.Property<global::System.Guid?>("SourceSessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Updated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId", "Archived", "Updated");

                    b.ToTable("sessions", (string?)null);
                });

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

                    b.HasIndex("ToolResultId", "Sequence")
                        .IsUnique();

                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                        .IsUnique();

                    b.ToTable("tool_projections", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("tool_result_payloads", (string?)null);
                });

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

                    b.HasIndex("PayloadId")
                        .IsUnique();

                    b.HasIndex("Feature", "ToolId");

                    b.HasIndex("RunId", "InvocationId")
                        .IsUnique();

                    b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

                    b.ToTable("tool_results", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("TEXT");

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

                    b.ToTable("usage_operations", (string?)null);
                });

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

                    b.HasKey("OwnerKind", "OwnerId", "OperationId", "RequestId");

                    b.ToTable("usage_receipts", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HeldForResume")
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

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Sequence")
                        .IsUnique();

                    b.HasIndex("OriginatingSessionId", "State");

                    b.HasIndex("OwnerKind", "Id");

                    b.HasIndex("OwnerPluginId", "State");

                    b.HasIndex("ProjectId", "OriginatingSessionId");

                    b.HasIndex("State", "Sequence");

                    b.ToTable("background_workers", (string?)null, t =>
                        {
                            t.HasCheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1");
                        });
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    b.Property<global::System.Guid>("ResponseId")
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

                    b.Property<global::System.Guid>("WorkerId")
                        .HasColumnType("TEXT");

                    b.HasKey("ResponseId");

                    b.HasIndex("WorkerId", "Number")
                        .IsUnique();

                    b.ToTable("background_worker_turns", (string?)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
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
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", null)
                        .WithMany()
                        .HasForeignKey("DeltaId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextDeltaRow", b =>
                {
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

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id", "CurrentContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ForkBoundaryRow", b =>
                {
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
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("Anchor")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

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

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.HistoryPreviewLinkRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.HistoryNodeRow", null)
                        .WithMany()
                        .HasForeignKey("NodeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.PreviewRecordRow", null)
                        .WithMany()
                        .HasForeignKey("PreviewId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.MigrationOriginalRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.MigrationOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OperationId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ChatMessageRow", null)
                        .WithMany()
                        .HasForeignKey("MessageId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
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

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PendingPreviewLinkRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("InputId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.PreviewRecordRow", null)
                        .WithMany()
                        .HasForeignKey("PreviewId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId", "PromptId")
                        .HasPrincipalKey("SessionId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.SessionRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ProjectRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolProjectionRow", b =>
                {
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
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultPayloadRow", null)
                        .WithMany()
                        .HasForeignKey("PayloadId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.UsageReceiptRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.UsageOperationRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "OperationId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId", "OriginatingSessionId")
                        .HasPrincipalKey("ProjectId", "Id")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerTurnRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.WorkerRow", null)
                        .WithMany("Turns")
                        .HasForeignKey("WorkerId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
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
