using Taldenix.Agent.Host.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Taldenix.Agent.Host.Infrastructure.Migrations
{
    [DbContext(typeof(AgentDbContext))]
    [Migration("20260926230809_ToolResultOrigin")]
    partial class ToolResultOrigin
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Context")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("DisplayTurnsToKeep")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("LastResponseSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("LastToolSequence")
                        .HasColumnType("INTEGER");

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.ToTable("context_checkpoints", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("AcceptedCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ExecutionContextId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OriginalCheckpointId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Proposal")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    b.ToTable("context_replacements", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", b =>
                {
                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<long>("ContextSelectionRevision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("CurrentContextId")
                        .HasColumnType("TEXT");

                    b.HasKey("Kind", "Id");

                    b.HasIndex("Kind", "Id", "CurrentContextId");

                    b.ToTable("conversation_owners", (string)null);
                });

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

                    b.HasIndex("OwnerKind", "OwnerId", "Seq")
                        .IsUnique();

                    b.HasIndex("OwnerKind", "OwnerId", "ToolResultId");

                    b.ToTable("conversation_turns", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NativeHandle")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<long>("StoreVersion")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("execution_contexts", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.InputAttachmentRow", b =>
                {
                    b.Property<System.Guid>("InputId")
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

                    b.Property<string>("OmittedAttachments")
                        .IsRequired()
                        .HasColumnType("TEXT");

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

                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("input_deliveries", (string)null);
                });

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

                    b.Property<System.Guid>("OwnerId")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("OwnerKind", "OwnerId", "Sequence")
                        .IsUnique();

                    b.ToTable("model_responses", (string)null);
                });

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

                    b.Property<long>("StoreVersion")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ExecutionContextId", "StoreVersion")
                        .IsUnique();

                    b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

                    b.ToTable("native_context_checkpoints", (string)null);
                });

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

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.Property<System.Guid>("PromptId")
                        .HasColumnType("TEXT");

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

                    b.HasIndex("SessionId", "Sequence")
                        .IsUnique();

                    b.ToTable("prompt_queue", (string)null);
                });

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

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Updated")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId", "Archived", "Updated");

                    b.ToTable("sessions", (string)null);
                });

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

                    b.HasIndex("ToolResultId", "Sequence")
                        .IsUnique();

                    b.HasIndex("OwnerKind", "OwnerId", "ExecutionContextId");

                    b.HasIndex("OwnerKind", "OwnerId", "ToolResultId");

                    b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                        .IsUnique();

                    b.ToTable("tool_projections", (string)null);
                });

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

                    b.HasIndex("OwnerKind", "OwnerId", "RunId", "InvocationId")
                        .IsUnique();

                    b.ToTable("tool_results", (string)null);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    b.Property<System.Guid>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("CompletionDigest")
                        .HasColumnType("TEXT");

                    b.Property<string>("Configuration")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("Created")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("Ended")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HeldForResume")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("OriginatingSessionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .HasColumnType("TEXT");

                    b.Property<int>("OwnerKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OwnerPluginId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ResponseMessageId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Revision")
                        .IsConcurrencyToken()
                        .HasColumnType("INTEGER");

                    b.Property<long>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("Started")
                        .HasColumnType("INTEGER");

                    b.Property<int>("State")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ResponseMessageId")
                        .IsUnique();

                    b.HasIndex("Sequence")
                        .IsUnique();

                    b.HasIndex("OriginatingSessionId", "State");

                    b.HasIndex("OwnerKind", "Id");

                    b.HasIndex("OwnerPluginId", "State");

                    b.HasIndex("ProjectId", "OriginatingSessionId");

                    b.HasIndex("State", "Sequence");

                    b.ToTable("background_workers", null, t =>
                        {
                            t.HasCheckConstraint("CK_background_workers_owner", "\"OwnerKind\" = 1");
                        });
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ContextReplacementRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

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
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("Kind", "Id", "CurrentContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ConversationTurnRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ContextCheckpointRow", null)
                        .WithMany()
                        .HasForeignKey("ForkCheckpointId")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ResponseId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ToolResultId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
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
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ModelResponseRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.NativeContextCheckpointRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("ExecutionContextId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.PromptQueueRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.InputDeliveryRow", null)
                        .WithMany()
                        .HasForeignKey("SessionId", "PromptId")
                        .HasPrincipalKey("SessionId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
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
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ExecutionContextRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ExecutionContextId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ToolResultRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId", "ToolResultId")
                        .HasPrincipalKey("OwnerKind", "OwnerId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.ToolResultRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "OwnerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Taldenix.Agent.Host.Infrastructure.WorkerRow", b =>
                {
                    b.HasOne("Taldenix.Agent.Host.Infrastructure.ConversationOwnerRow", null)
                        .WithMany()
                        .HasForeignKey("OwnerKind", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Taldenix.Agent.Host.Infrastructure.SessionRow", null)
                        .WithMany()
                        .HasForeignKey("ProjectId", "OriginatingSessionId")
                        .HasPrincipalKey("ProjectId", "Id")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
