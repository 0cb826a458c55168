using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Taldenix.Search.Service.Storage.Migrations;

[DbContext(typeof(MemoryDbContext))]
[Migration("20261104221023_SessionHistoryStart")]
partial class SessionHistoryStart
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder
            .HasDefaultSchema("memory")
            .HasAnnotation("ProductVersion", "10.0.12")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "pg_trgm");
        NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        RelationalModelBuilderExtensions.HasSequence(modelBuilder, "worker_sequence")
            .StartsAt(0L)
            .HasMin(0L);

        modelBuilder.Entity("Taldenix.Search.Service.Storage.AttachmentGrantRow", b =>
        {
            b.Property<Guid>("SessionId")
                .HasColumnType("uuid")
                .HasColumnName("sessionid");

            b.Property<Guid>("PreviewId")
                .HasColumnType("uuid")
                .HasColumnName("previewid");

            b.Property<string>("Path")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("path");

            b.HasKey("SessionId", "PreviewId");

            b.HasIndex("PreviewId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "session_attachment_grants", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.AttachmentQueueRow", b =>
        {
            b.Property<Guid>("NodeId")
                .HasColumnType("uuid")
                .HasColumnName("nodeid");

            b.Property<int>("Position")
                .HasColumnType("integer")
                .HasColumnName("position");

            b.HasKey("NodeId", "Position");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "attachment_queue", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ChatMessageRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Message")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("message");

            b.Property<string>("MessageFormatKind")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("messageformatkind");

            b.Property<int>("MessageFormatVersion")
                .HasColumnType("integer")
                .HasColumnName("messageformatversion");

            b.Property<string>("PlainText")
                .HasColumnType("text")
                .HasColumnName("plaintext");

            b.HasKey("Id");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "chat_messages", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextCheckpointRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<Guid>("ContextDeltaId")
                .HasColumnType("uuid")
                .HasColumnName("contextdeltaid");

            b.Property<Guid>("ExecutionContextId")
                .HasColumnType("uuid")
                .HasColumnName("executioncontextid");

            b.Property<Guid?>("HeadNodeId")
                .HasColumnType("uuid")
                .HasColumnName("headnodeid");

            b.Property<long>("StoreVersion")
                .HasColumnType("bigint")
                .HasColumnName("storeversion");

            b.HasKey("Id");

            b.HasIndex("ContextDeltaId");

            b.HasIndex("HeadNodeId");

            b.HasIndex("ExecutionContextId", "StoreVersion")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "context_checkpoints", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextDeltaEntryRow", b =>
        {
            b.Property<Guid>("DeltaId")
                .HasColumnType("uuid")
                .HasColumnName("deltaid");

            b.Property<int>("Index")
                .HasColumnType("integer")
                .HasColumnName("index");

            b.Property<byte[]>("Data")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("data");

            b.Property<byte[]>("Hash")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("hash");

            b.HasKey("DeltaId", "Index");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "context_delta_entries", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextDeltaRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<int>("Depth")
                .HasColumnType("integer")
                .HasColumnName("depth");

            b.Property<int?>("EntriesOffset")
                .HasColumnType("integer")
                .HasColumnName("entriesoffset");

            b.Property<int>("EntryCount")
                .HasColumnType("integer")
                .HasColumnName("entrycount");

            b.Property<string>("FormatKind")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("formatkind");

            b.Property<int>("FormatVersion")
                .HasColumnType("integer")
                .HasColumnName("formatversion");

            b.Property<byte[]>("Header")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("header");

            b.Property<int>("KeptEntries")
                .HasColumnType("integer")
                .HasColumnName("keptentries");

            b.Property<int>("Length")
                .HasColumnType("integer")
                .HasColumnName("length");

            b.Property<Guid?>("ParentDeltaId")
                .HasColumnType("uuid")
                .HasColumnName("parentdeltaid");

            b.Property<byte[]>("Sha256")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("sha256");

            b.HasKey("Id");

            b.HasIndex("ParentDeltaId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "context_deltas", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextMediaRow", b =>
        {
            b.Property<Guid>("SourceId")
                .HasColumnType("uuid")
                .HasColumnName("sourceid");

            b.Property<int>("Index")
                .HasColumnType("integer")
                .HasColumnName("index");

            b.Property<byte[]>("Data")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("data");

            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.HasKey("SourceId", "Index");

            b.HasIndex("OwnerId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "context_media", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextPromptOriginalRow", b =>
        {
            b.Property<Guid>("UnitId")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("unitid");

            b.Property<byte[]>("Content")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("content");

            b.Property<string>("FormatKind")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("formatkind");

            b.Property<int>("FormatVersion")
                .HasColumnType("integer")
                .HasColumnName("formatversion");

            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.HasKey("UnitId");

            b.HasIndex("OwnerId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "context_prompt_originals", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextReplacementRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<Guid?>("AcceptedCheckpointId")
                .HasColumnType("uuid")
                .HasColumnName("acceptedcheckpointid");

            b.Property<string>("Configuration")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("configuration");

            b.Property<int>("ConfigurationFormatVersion")
                .HasColumnType("integer")
                .HasColumnName("configurationformatversion");

            b.Property<Guid>("ExecutionContextId")
                .HasColumnType("uuid")
                .HasColumnName("executioncontextid");

            b.Property<Guid>("OriginalCheckpointId")
                .HasColumnType("uuid")
                .HasColumnName("originalcheckpointid");

            b.Property<string>("PreContinuationMigrationProposal")
                .HasColumnType("text")
                .HasColumnName("precontinuationmigrationproposal");

            b.Property<string>("Proposal")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("proposal");

            b.Property<string>("ProposalFormatKind")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("proposalformatkind");

            b.Property<int>("ProposalFormatVersion")
                .HasColumnType("integer")
                .HasColumnName("proposalformatversion");

            b.Property<long>("SelectionRevision")
                .HasColumnType("bigint")
                .HasColumnName("selectionrevision");

            b.Property<int>("State")
                .HasColumnType("integer")
                .HasColumnName("state");

            b.HasKey("Id");

            b.HasIndex("OriginalCheckpointId")
                .IsUnique();

            b.HasIndex("ExecutionContextId", "AcceptedCheckpointId");

            b.HasIndex("ExecutionContextId", "OriginalCheckpointId");

            b.HasIndex("ExecutionContextId", "State");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "context_replacements", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ConversationMessageRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<long>("Created")
                .HasColumnType("bigint")
                .HasColumnName("created");

            b.Property<string>("CreatorPluginId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("creatorpluginid");

            b.Property<long?>("Deadline")
                .HasColumnType("bigint")
                .HasColumnName("deadline");

            b.Property<Guid>("InputId")
                .HasColumnType("uuid")
                .HasColumnName("inputid");

            b.Property<string>("InvocationId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("invocationid");

            b.Property<int>("Kind")
                .HasColumnType("integer")
                .HasColumnName("kind");

            b.Property<Guid?>("OutcomeInputId")
                .HasColumnType("uuid")
                .HasColumnName("outcomeinputid");

            b.Property<int?>("QuestionState")
                .HasColumnType("integer")
                .HasColumnName("questionstate");

            b.Property<Guid>("RecipientId")
                .HasColumnType("uuid")
                .HasColumnName("recipientid");

            b.Property<int>("RecipientKind")
                .HasColumnType("integer")
                .HasColumnName("recipientkind");

            b.Property<Guid?>("ReplyTo")
                .HasColumnType("uuid")
                .HasColumnName("replyto");

            b.Property<string>("Request")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("request");

            b.Property<long>("Revision")
                .HasColumnType("bigint")
                .HasColumnName("revision");

            b.Property<Guid>("RunId")
                .HasColumnType("uuid")
                .HasColumnName("runid");

            b.Property<Guid>("SenderId")
                .HasColumnType("uuid")
                .HasColumnName("senderid");

            b.Property<int>("SenderKind")
                .HasColumnType("integer")
                .HasColumnName("senderkind");

            b.Property<string>("Text")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("text");

            b.Property<bool>("WaitForReply")
                .HasColumnType("boolean")
                .HasColumnName("waitforreply");

            b.HasKey("Id");

            b.HasIndex("RecipientId");

            b.HasIndex("ReplyTo");

            b.HasIndex("QuestionState", "Deadline");

            b.HasIndex("SenderId", "QuestionState", "WaitForReply");

            b.HasIndex("SenderId", "RunId", "InvocationId")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "conversation_messages", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ExecutionContextRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Configuration")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("configuration");

            b.Property<int>("ConfigurationFormatVersion")
                .HasColumnType("integer")
                .HasColumnName("configurationformatversion");

            b.Property<string>("NativeHandle")
                .HasColumnType("text")
                .HasColumnName("nativehandle");

            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.Property<long>("Sequence")
                .HasColumnType("bigint")
                .HasColumnName("sequence");

            b.Property<Guid?>("SourceContextId")
                .HasColumnType("uuid")
                .HasColumnName("sourcecontextid");

            b.Property<long>("StoreVersion")
                .HasColumnType("bigint")
                .HasColumnName("storeversion");

            b.HasKey("Id");

            b.HasIndex("OwnerId", "Sequence")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "execution_contexts", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.FileCommitRow", b =>
        {
            b.Property<Guid>("FileId")
                .HasColumnType("uuid")
                .HasColumnName("fileid");

            b.Property<Guid>("BranchId")
                .HasColumnType("uuid")
                .HasColumnName("branchid");

            b.Property<string>("CommitId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("commitid");

            b.HasKey("FileId", "BranchId");

            b.HasIndex("BranchId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "file_commits", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.FileRow", b =>
        {
            b.Property<Guid>("RecordId")
                .HasColumnType("uuid")
                .HasColumnName("recordid");

            b.Property<long>("ByteLength")
                .HasColumnType("bigint")
                .HasColumnName("bytelength");

            b.Property<string>("GitMode")
                .HasColumnType("text")
                .HasColumnName("gitmode");

            b.Property<string>("GitObjectId")
                .HasColumnType("text")
                .HasColumnName("gitobjectid");

            b.Property<string>("MediaType")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("mediatype");

            b.Property<bool>("Missing")
                .ValueGeneratedOnAdd()
                .HasColumnType("boolean")
                .HasColumnName("missing")
                .HasDefaultValue(false);

            b.Property<long?>("ModifiedTicks")
                .HasColumnType("bigint")
                .HasColumnName("modifiedticks");

            b.Property<string>("Path")
                .HasColumnType("text")
                .HasColumnName("path");

            b.Property<string>("RelativePath")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("relativepath");

            b.Property<Guid?>("RepositoryId")
                .HasColumnType("uuid")
                .HasColumnName("repositoryid");

            b.Property<string>("Sha256")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("sha256");

            b.Property<Guid?>("SourceId")
                .HasColumnType("uuid")
                .HasColumnName("sourceid");

            b.Property<string>("Transcript")
                .HasColumnType("text")
                .HasColumnName("transcript");

            b.Property<Guid?>("WorktreeId")
                .HasColumnType("uuid")
                .HasColumnName("worktreeid");

            b.HasKey("RecordId");

            b.HasIndex("RepositoryId");

            b.HasIndex("SourceId");

            b.HasIndex("WorktreeId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "files", "memory", t =>
                {
                    t.HasCheckConstraint("CK_files_Location", "(GitObjectId IS NULL) OR (RepositoryId IS NOT NULL AND WorktreeId IS NULL AND Path IS NULL)");
                });
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ForkBoundaryRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Configuration")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("configuration");

            b.Property<int>("ConfigurationFormatVersion")
                .HasColumnType("integer")
                .HasColumnName("configurationformatversion");

            b.Property<Guid>("ContextDeltaId")
                .HasColumnType("uuid")
                .HasColumnName("contextdeltaid");

            b.Property<Guid?>("HeadNodeId")
                .HasColumnType("uuid")
                .HasColumnName("headnodeid");

            b.Property<Guid>("SourceContextId")
                .HasColumnType("uuid")
                .HasColumnName("sourcecontextid");

            b.HasKey("Id");

            b.HasIndex("ContextDeltaId");

            b.HasIndex("HeadNodeId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "fork_boundaries", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.GitBranchRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("CommitId")
                .HasColumnType("text")
                .HasColumnName("commitid");

            b.Property<string>("RefName")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("refname");

            b.Property<Guid>("RepositoryId")
                .HasColumnType("uuid")
                .HasColumnName("repositoryid");

            b.HasKey("Id");

            b.HasIndex("RepositoryId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "git_branches", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.GitRepositoryRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("CommonDirectory")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("commondirectory");

            b.Property<string>("ObjectFormat")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("objectformat");

            b.Property<Guid>("SourceId")
                .HasColumnType("uuid")
                .HasColumnName("sourceid");

            b.HasKey("Id");

            b.HasIndex("SourceId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "git_repositories", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.GitWorktreeRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<Guid?>("BranchId")
                .HasColumnType("uuid")
                .HasColumnName("branchid");

            b.Property<string>("CommitId")
                .HasColumnType("text")
                .HasColumnName("commitid");

            b.Property<string>("Path")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("path");

            b.Property<Guid>("RepositoryId")
                .HasColumnType("uuid")
                .HasColumnName("repositoryid");

            b.HasKey("Id");

            b.HasIndex("BranchId");

            b.HasIndex("RepositoryId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "git_worktrees", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.HistoryNodeRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<long?>("ActivitySequence")
                .HasColumnType("bigint")
                .HasColumnName("activitysequence");

            b.Property<Guid?>("Anchor")
                .HasColumnType("uuid")
                .HasColumnName("anchor");

            b.Property<Guid?>("BoundaryId")
                .HasColumnType("uuid")
                .HasColumnName("boundaryid");

            b.Property<Guid?>("MessageId")
                .HasColumnType("uuid")
                .HasColumnName("messageid");

            b.Property<Guid>("OriginId")
                .HasColumnType("uuid")
                .HasColumnName("originid");

            b.Property<int>("OriginKind")
                .HasColumnType("integer")
                .HasColumnName("originkind");

            b.Property<Guid?>("ParentId")
                .HasColumnType("uuid")
                .HasColumnName("parentid");

            b.Property<string>("Peer")
                .HasColumnType("text")
                .HasColumnName("peer");

            b.Property<int>("Position")
                .HasColumnType("integer")
                .HasColumnName("position");

            b.Property<string>("Provenance")
                .HasColumnType("text")
                .HasColumnName("provenance");

            b.Property<Guid?>("ResponseId")
                .HasColumnType("uuid")
                .HasColumnName("responseid");

            b.Property<string>("Role")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("role");

            b.Property<string>("Text")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("text");

            b.Property<Guid?>("ToolResultId")
                .HasColumnType("uuid")
                .HasColumnName("toolresultid");

            b.HasKey("Id");

            b.HasIndex("Anchor");

            b.HasIndex("BoundaryId")
                .IsUnique();

            b.HasIndex("MessageId")
                .IsUnique();

            b.HasIndex("OriginId");

            b.HasIndex("ParentId");

            b.HasIndex("ResponseId")
                .IsUnique();

            b.HasIndex("ToolResultId")
                .IsUnique();

            b.HasIndex("OriginKind", "OriginId", "ActivitySequence");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "history_nodes", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.HistoryPreviewLinkRow", b =>
        {
            b.Property<Guid>("NodeId")
                .HasColumnType("uuid")
                .HasColumnName("nodeid");

            b.Property<int>("Position")
                .HasColumnType("integer")
                .HasColumnName("position");

            b.Property<Guid>("PreviewId")
                .HasColumnType("uuid")
                .HasColumnName("previewid");

            b.HasKey("NodeId", "Position");

            b.HasIndex("PreviewId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "history_preview_links", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.HumanQuestionRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Answer")
                .HasColumnType("text")
                .HasColumnName("answer");

            b.Property<string>("AnswerDisplay")
                .HasColumnType("text")
                .HasColumnName("answerdisplay");

            b.Property<long?>("ClosedTicks")
                .HasColumnType("bigint")
                .HasColumnName("closedticks");

            b.Property<long>("CreatedTicks")
                .HasColumnType("bigint")
                .HasColumnName("createdticks");

            b.Property<string>("InvocationId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("invocationid");

            b.Property<string>("Payload")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("payload");

            b.Property<string>("PluginId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("pluginid");

            b.Property<Guid?>("RelatedQuestionId")
                .HasColumnType("uuid")
                .HasColumnName("relatedquestionid");

            b.Property<Guid>("RunId")
                .HasColumnType("uuid")
                .HasColumnName("runid");

            b.Property<Guid>("SessionId")
                .HasColumnType("uuid")
                .HasColumnName("sessionid");

            b.Property<int>("State")
                .HasColumnType("integer")
                .HasColumnName("state");

            b.HasKey("Id");

            b.HasIndex("SessionId", "State");

            b.HasIndex("State", "PluginId");

            b.HasIndex("SessionId", "RunId", "InvocationId")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "human_questions", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexChunkRow", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<int?>("ByteLength")
                .HasColumnType("integer")
                .HasColumnName("bytelength");

            b.Property<string>("Excerpt")
                .HasColumnType("text")
                .HasColumnName("excerpt");

            b.Property<long>("ItemId")
                .HasColumnType("bigint")
                .HasColumnName("itemid");

            b.Property<string>("Location")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("location");

            b.Property<int>("MatchKind")
                .HasColumnType("integer")
                .HasColumnName("matchkind");

            b.Property<long?>("StartByte")
                .HasColumnType("bigint")
                .HasColumnName("startbyte");

            b.HasKey("Id");

            b.HasIndex("ItemId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "index_chunks", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexItemRow", b =>
        {
            b.Property<long>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("id");

            NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

            b.Property<long?>("IndexedRevision")
                .HasColumnType("bigint")
                .HasColumnName("indexedrevision");

            b.Property<int>("Kind")
                .HasColumnType("integer")
                .HasColumnName("kind");

            b.Property<Guid?>("MessageId")
                .HasColumnType("uuid")
                .HasColumnName("messageid");

            b.Property<string>("Reason")
                .HasColumnType("text")
                .HasColumnName("reason");

            b.Property<Guid?>("RecordId")
                .HasColumnType("uuid")
                .HasColumnName("recordid");

            b.Property<Guid?>("SourceId")
                .HasColumnType("uuid")
                .HasColumnName("sourceid");

            b.Property<int>("State")
                .HasColumnType("integer")
                .HasColumnName("state");

            b.HasKey("Id");

            b.HasIndex("MessageId")
                .IsUnique()
                .HasFilter("MessageId IS NOT NULL");

            b.HasIndex("RecordId")
                .IsUnique()
                .HasFilter("RecordId IS NOT NULL");

            b.HasIndex("SourceId", "State");

            b.HasIndex("State", "Id");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "index_items", "memory", t =>
                {
                    t.HasCheckConstraint("CK_index_items_Target", "(MessageId IS NULL) <> (RecordId IS NULL)");
                });
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexNameRow", b =>
        {
            b.Property<long>("ItemId")
                .HasColumnType("bigint")
                .HasColumnName("itemid");

            b.Property<string>("SearchName")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("searchname");

            b.HasKey("ItemId");

            RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("SearchName"), "ix_index_names_trigram");

            NpgsqlIndexBuilderExtensions.HasMethod(b.HasIndex("SearchName"), "gin");

            NpgsqlIndexBuilderExtensions.HasOperators(b.HasIndex("SearchName"), new[] { "gin_trgm_ops" });

            RelationalEntityTypeBuilderExtensions.ToTable(b, "index_names", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexTermRow", b =>
        {
            b.Property<long>("ChunkId")
                .HasColumnType("bigint")
                .HasColumnName("chunkid");

            b.Property<NpgsqlTypes.NpgsqlTsVector>("Document")
                .IsRequired()
                .ValueGeneratedOnAddOrUpdate()
                .HasComputedColumnSql("to_tsvector('simple'::regconfig, searchtext)", true)
                .HasColumnType("tsvector")
                .HasColumnName("document");

            b.Property<string>("SearchText")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("searchtext");

            b.HasKey("ChunkId");

            RelationalIndexBuilderExtensions.HasDatabaseName(b.HasIndex("Document"), "ix_index_terms_document");

            NpgsqlIndexBuilderExtensions.HasMethod(b.HasIndex("Document"), "gin");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "index_terms", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexVectorRow", b =>
        {
            b.Property<long>("ChunkId")
                .HasColumnType("bigint")
                .HasColumnName("chunkid");

            b.Property<string>("Model")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("model");

            b.Property<byte[]>("Vector")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("vector");

            b.HasKey("ChunkId");

            b.HasIndex("Model");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "index_vectors", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.InputAttachmentRow", b =>
        {
            b.Property<Guid>("InputId")
                .HasColumnType("uuid")
                .HasColumnName("inputid");

            b.Property<int>("Index")
                .HasColumnType("integer")
                .HasColumnName("index");

            b.Property<byte[]>("Data")
                .IsRequired()
                .HasColumnType("bytea")
                .HasColumnName("data");

            b.Property<string>("FileName")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("filename");

            b.Property<int>("Kind")
                .HasColumnType("integer")
                .HasColumnName("kind");

            b.HasKey("InputId", "Index");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "input_attachments", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.InputDeliveryRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<long?>("ActivitySequence")
                .HasColumnType("bigint")
                .HasColumnName("activitysequence");

            b.Property<string>("Attempts")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("attempts");

            b.Property<string>("Diagnostic")
                .HasColumnType("text")
                .HasColumnName("diagnostic");

            b.Property<bool>("Discarded")
                .HasColumnType("boolean")
                .HasColumnName("discarded");

            b.Property<int>("Kind")
                .HasColumnType("integer")
                .HasColumnName("kind");

            b.Property<string>("OmittedAttachments")
                .HasColumnType("text")
                .HasColumnName("omittedattachments");

            b.Property<string>("OmittedAttachmentsFormatKind")
                .HasColumnType("text")
                .HasColumnName("omittedattachmentsformatkind");

            b.Property<int?>("OmittedAttachmentsFormatVersion")
                .HasColumnType("integer")
                .HasColumnName("omittedattachmentsformatversion");

            b.Property<string>("Origin")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("origin");

            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.Property<string>("Provenance")
                .HasColumnType("text")
                .HasColumnName("provenance");

            b.Property<long>("Sequence")
                .HasColumnType("bigint")
                .HasColumnName("sequence");

            b.Property<string>("Text")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("text");

            b.HasKey("Id");

            b.HasIndex("OwnerId", "Sequence")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "input_deliveries", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.MessageAttachmentRow", b =>
        {
            b.Property<Guid>("MessageId")
                .HasColumnType("uuid")
                .HasColumnName("messageid");

            b.Property<int>("Position")
                .HasColumnType("integer")
                .HasColumnName("position");

            b.Property<Guid>("FileId")
                .HasColumnType("uuid")
                .HasColumnName("fileid");

            b.Property<Guid>("PreviewId")
                .HasColumnType("uuid")
                .HasColumnName("previewid");

            b.HasKey("MessageId", "Position");

            b.HasIndex("FileId");

            b.HasIndex("PreviewId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "message_attachments", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ModelResponseRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Execution")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("execution");

            b.Property<Guid>("ExecutionContextId")
                .HasColumnType("uuid")
                .HasColumnName("executioncontextid");

            b.Property<Guid>("MessageId")
                .HasColumnType("uuid")
                .HasColumnName("messageid");

            b.Property<Guid>("OriginId")
                .HasColumnType("uuid")
                .HasColumnName("originid");

            b.Property<int>("OriginKind")
                .HasColumnType("integer")
                .HasColumnName("originkind");

            b.HasKey("Id");

            b.HasIndex("MessageId")
                .IsUnique();

            b.HasIndex("OriginKind", "OriginId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "model_responses", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.MutationOutcomeRow", b =>
        {
            b.Property<Guid>("MutationId")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("mutationid");

            b.Property<string>("RequestSha256")
                .HasColumnType("text")
                .HasColumnName("requestsha256");

            b.Property<string>("Result")
                .HasColumnType("text")
                .HasColumnName("result");

            b.Property<int>("State")
                .HasColumnType("integer")
                .HasColumnName("state");

            b.HasKey("MutationId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "mutation_outcomes", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.NativeContextCheckpointRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("BoundaryId")
                .HasColumnType("text")
                .HasColumnName("boundaryid");

            b.Property<string>("Configuration")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("configuration");

            b.Property<int>("ConfigurationFormatVersion")
                .HasColumnType("integer")
                .HasColumnName("configurationformatversion");

            b.Property<Guid?>("ContextDeltaId")
                .HasColumnType("uuid")
                .HasColumnName("contextdeltaid");

            b.Property<Guid>("ExecutionContextId")
                .HasColumnType("uuid")
                .HasColumnName("executioncontextid");

            b.Property<Guid?>("HeadNodeId")
                .HasColumnType("uuid")
                .HasColumnName("headnodeid");

            b.Property<string>("NativeHandle")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("nativehandle");

            b.Property<long>("StoreVersion")
                .HasColumnType("bigint")
                .HasColumnName("storeversion");

            b.HasKey("Id");

            b.HasIndex("ContextDeltaId");

            b.HasIndex("HeadNodeId");

            b.HasIndex("ExecutionContextId", "StoreVersion")
                .IsUnique();

            b.HasIndex("ExecutionContextId", "BoundaryId", "StoreVersion");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "native_context_checkpoints", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.PendingPreviewLinkRow", b =>
        {
            b.Property<Guid>("InputId")
                .HasColumnType("uuid")
                .HasColumnName("inputid");

            b.Property<int>("Position")
                .HasColumnType("integer")
                .HasColumnName("position");

            b.Property<Guid>("PreviewId")
                .HasColumnType("uuid")
                .HasColumnName("previewid");

            b.HasKey("InputId", "Position");

            b.HasIndex("PreviewId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "pending_preview_links", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.PreviewRecordRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<int>("Classification")
                .HasColumnType("integer")
                .HasColumnName("classification");

            b.Property<int?>("Height")
                .HasColumnType("integer")
                .HasColumnName("height");

            b.Property<string>("MediaType")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("mediatype");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("name");

            b.Property<long>("OriginalLength")
                .HasColumnType("bigint")
                .HasColumnName("originallength");

            b.Property<byte[]>("Png")
                .HasColumnType("bytea")
                .HasColumnName("png");

            b.Property<string>("SnapshotPath")
                .HasColumnType("text")
                .HasColumnName("snapshotpath");

            b.Property<string>("SourcePath")
                .HasColumnType("text")
                .HasColumnName("sourcepath");

            b.Property<int>("Status")
                .HasColumnType("integer")
                .HasColumnName("status");

            b.Property<string>("UnavailableReason")
                .HasColumnType("text")
                .HasColumnName("unavailablereason");

            b.Property<int?>("Width")
                .HasColumnType("integer")
                .HasColumnName("width");

            b.HasKey("Id");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "preview_records", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ProjectRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("AccountKey")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("accountkey");

            b.Property<string>("AgentName")
                .HasColumnType("text")
                .HasColumnName("agentname");

            b.Property<bool>("Archived")
                .HasColumnType("boolean")
                .HasColumnName("archived");

            b.Property<string>("Color")
                .HasColumnType("text")
                .HasColumnName("color");

            b.Property<string>("DefaultModel")
                .HasColumnType("text")
                .HasColumnName("defaultmodel");

            b.Property<string>("Directories")
                .HasColumnType("text")
                .HasColumnName("directories");

            b.Property<int?>("FilePermission")
                .HasColumnType("integer")
                .HasColumnName("filepermission");

            b.Property<string>("Icon")
                .HasColumnType("text")
                .HasColumnName("icon");

            b.Property<string>("Instructions")
                .HasColumnType("text")
                .HasColumnName("instructions");

            b.Property<string>("Name")
                .HasColumnType("text")
                .HasColumnName("name");

            b.Property<long>("Position")
                .HasColumnType("bigint")
                .HasColumnName("position");

            b.Property<long>("Revision")
                .HasColumnType("bigint")
                .HasColumnName("revision");

            b.Property<string>("WorkingDirectory")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("workingdirectory");

            b.HasKey("Id");

            b.HasIndex("Archived");

            b.HasIndex("AccountKey", "Archived", "Position");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "projects", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.PromptQueueRow", b =>
        {
            b.Property<Guid>("PromptId")
                .HasColumnType("uuid")
                .HasColumnName("promptid");

            b.Property<Guid?>("ClaimId")
                .HasColumnType("uuid")
                .HasColumnName("claimid");

            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.Property<long>("Sequence")
                .HasColumnType("bigint")
                .HasColumnName("sequence");

            b.Property<int>("State")
                .HasColumnType("integer")
                .HasColumnName("state");

            b.HasKey("PromptId");

            b.HasIndex("OwnerId", "PromptId");

            b.HasIndex("OwnerId", "Sequence")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "prompt_queue", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.RecordRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("AccountKey")
                .HasColumnType("text")
                .HasColumnName("accountkey");

            b.Property<long>("CreatedTicks")
                .HasColumnType("bigint")
                .HasColumnName("createdticks");

            b.Property<string>("Kind")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("kind");

            b.Property<Guid?>("MessageId")
                .HasColumnType("uuid")
                .HasColumnName("messageid");

            b.Property<Guid?>("ProjectId")
                .HasColumnType("uuid")
                .HasColumnName("projectid");

            b.Property<long>("Revision")
                .HasColumnType("bigint")
                .HasColumnName("revision");

            b.Property<Guid?>("SessionId")
                .HasColumnType("uuid")
                .HasColumnName("sessionid");

            b.Property<string>("Text")
                .HasColumnType("text")
                .HasColumnName("text");

            b.Property<string>("Title")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("title");

            b.Property<long>("UpdatedTicks")
                .HasColumnType("bigint")
                .HasColumnName("updatedticks");

            b.HasKey("Id");

            b.HasIndex("MessageId");

            b.HasIndex("ProjectId");

            b.HasIndex("SessionId");

            b.HasIndex("Kind", "AccountKey");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "records", "memory", t =>
                {
                    t.HasCheckConstraint("CK_records_Kind", "Kind IN ('memory','file')");
                });
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.SessionResumeRow", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.HasKey("Id");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "session_resume", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.SessionRow", b =>
        {
            b.Property<Guid>("Id")
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("AccountKey")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("accountkey");

            b.Property<long>("ActivitySequence")
                .HasColumnType("bigint")
                .HasColumnName("activitysequence");

            b.Property<bool>("AllowRuntimeBackgroundWork")
                .HasColumnType("boolean")
                .HasColumnName("allowruntimebackgroundwork");

            b.Property<bool>("Archived")
                .HasColumnType("boolean")
                .HasColumnName("archived");

            b.Property<long?>("ClearedContextSequence")
                .HasColumnType("bigint")
                .HasColumnName("clearedcontextsequence");

            b.Property<long>("ContextSelectionRevision")
                .HasColumnType("bigint")
                .HasColumnName("contextselectionrevision");

            b.Property<long>("Created")
                .HasColumnType("bigint")
                .HasColumnName("created");

            b.Property<string>("CreatedWorkspaces")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("text")
                .HasColumnName("createdworkspaces")
                .HasDefaultValue("[]");

            b.Property<Guid?>("CurrentContextId")
                .HasColumnType("uuid")
                .HasColumnName("currentcontextid");

            b.Property<string>("Focus")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("focus");

            b.Property<string>("Grants")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("grants");

            b.Property<bool>("HasUnmeasuredUsageHistory")
                .HasColumnType("boolean")
                .HasColumnName("hasunmeasuredusagehistory");

            b.Property<Guid?>("HeadNodeId")
                .HasColumnType("uuid")
                .HasColumnName("headnodeid");

            b.Property<int>("HistoryStart")
                .HasColumnType("integer")
                .HasColumnName("historystart");

            b.Property<int>("Kind")
                .HasColumnType("integer")
                .HasColumnName("kind");

            b.Property<long>("LifecycleRevision")
                .HasColumnType("bigint")
                .HasColumnName("lifecyclerevision");

            b.Property<int>("Mode")
                .HasColumnType("integer")
                .HasColumnName("mode");

            b.Property<string>("Model")
                .HasColumnType("text")
                .HasColumnName("model");

            b.Property<long>("NextPromptSequence")
                .HasColumnType("bigint")
                .HasColumnName("nextpromptsequence");

            b.Property<Guid?>("OriginatingSessionId")
                .HasColumnType("uuid")
                .HasColumnName("originatingsessionid");

            b.Property<string>("OwnerPluginId")
                .HasColumnType("text")
                .HasColumnName("ownerpluginid");

            b.Property<long>("Position")
                .HasColumnType("bigint")
                .HasColumnName("position");

            b.Property<string>("PrimaryDirectory")
                .HasColumnType("text")
                .HasColumnName("primarydirectory");

            b.Property<Guid>("ProjectId")
                .HasColumnType("uuid")
                .HasColumnName("projectid");

            b.Property<Guid?>("ProjectStopOwnerId")
                .HasColumnType("uuid")
                .HasColumnName("projectstopownerid");

            b.Property<long>("QueueRevision")
                .HasColumnType("bigint")
                .HasColumnName("queuerevision");

            b.Property<string>("ReadGrants")
                .IsRequired()
                .ValueGeneratedOnAdd()
                .HasColumnType("text")
                .HasColumnName("readgrants")
                .HasDefaultValue("[]");

            b.Property<long>("Revision")
                .HasColumnType("bigint")
                .HasColumnName("revision");

            b.Property<Guid?>("SourceSessionId")
                .HasColumnType("uuid")
                .HasColumnName("sourcesessionid");

            b.Property<int>("Status")
                .ValueGeneratedOnAdd()
                .HasColumnType("integer")
                .HasColumnName("status")
                .HasDefaultValue(1);

            b.Property<string>("Title")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("title");

            b.Property<long>("Updated")
                .HasColumnType("bigint")
                .HasColumnName("updated");

            b.Property<bool>("UsageHistoryInitialized")
                .HasColumnType("boolean")
                .HasColumnName("usagehistoryinitialized");

            b.Property<string>("WorkerConfiguration")
                .HasColumnType("text")
                .HasColumnName("workerconfiguration");

            b.Property<long?>("WorkerSequence")
                .HasColumnType("bigint")
                .HasColumnName("workersequence");

            b.Property<bool>("WorkspaceBlocked")
                .HasColumnType("boolean")
                .HasColumnName("workspaceblocked");

            b.Property<string>("WorkspaceError")
                .HasColumnType("text")
                .HasColumnName("workspaceerror");

            b.HasKey("Id");

            b.HasIndex("HeadNodeId");

            b.HasIndex("OriginatingSessionId");

            b.HasIndex("WorkerSequence")
                .IsUnique()
                .HasFilter("WorkerSequence IS NOT NULL");

            b.HasIndex("AccountKey", "ActivitySequence");

            b.HasIndex("AccountKey", "Archived");

            b.HasIndex("AccountKey", "ProjectId");

            b.HasIndex("Id", "CurrentContextId");

            b.HasIndex("ProjectId", "Archived", "Updated");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "sessions", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.SourceRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Application")
                .HasColumnType("text")
                .HasColumnName("application");

            b.Property<int>("Availability")
                .HasColumnType("integer")
                .HasColumnName("availability");

            b.Property<bool>("Draft")
                .HasColumnType("boolean")
                .HasColumnName("draft");

            b.Property<string>("Exclusions")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("exclusions");

            b.Property<long>("ItemCount")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("itemcount")
                .HasDefaultValue(0L);

            b.Property<int>("Kind")
                .HasColumnType("integer")
                .HasColumnName("kind");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("name");

            b.Property<long>("PendingCount")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("pendingcount")
                .HasDefaultValue(0L);

            b.Property<long>("Revision")
                .HasColumnType("bigint")
                .HasColumnName("revision");

            b.Property<string>("RootPath")
                .HasColumnType("text")
                .HasColumnName("rootpath");

            b.Property<long>("UnavailableCount")
                .ValueGeneratedOnAdd()
                .HasColumnType("bigint")
                .HasColumnName("unavailablecount")
                .HasDefaultValue(0L);

            b.Property<string>("UnavailableReason")
                .HasColumnType("text")
                .HasColumnName("unavailablereason");

            b.HasKey("Id");

            RelationalIndexBuilderExtensions.HasFilter(b.HasIndex("Application")
                .IsUnique(), "Kind = 1");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "sources", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.StoreIdentityRow", b =>
        {
            b.Property<int>("Singleton")
                .HasColumnType("integer")
                .HasColumnName("singleton");

            b.Property<string>("AttachmentsFolder")
                .HasColumnType("text")
                .HasColumnName("attachmentsfolder");

            b.Property<Guid?>("ImportOperationId")
                .HasColumnType("uuid")
                .HasColumnName("importoperationid");

            b.Property<string>("LastOpenAttemptId")
                .HasColumnType("text")
                .HasColumnName("lastopenattemptid");

            b.Property<string>("LastOpenOperationId")
                .HasColumnType("text")
                .HasColumnName("lastopenoperationid");

            b.Property<string>("LastOpenPackageFingerprint")
                .HasColumnType("text")
                .HasColumnName("lastopenpackagefingerprint");

            b.Property<string>("LastOpenPluginId")
                .HasColumnType("text")
                .HasColumnName("lastopenpluginid");

            b.Property<string>("LastOpenPluginVersion")
                .HasColumnType("text")
                .HasColumnName("lastopenpluginversion");

            b.Property<string>("LastOpenServiceBuildDigest")
                .HasColumnType("text")
                .HasColumnName("lastopenservicebuilddigest");

            b.Property<string>("OcrLanguages")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("ocrlanguages");

            b.Property<long>("ProcessingRevision")
                .HasColumnType("bigint")
                .HasColumnName("processingrevision");

            b.Property<string>("ReadableFrom")
                .HasColumnType("text")
                .HasColumnName("readablefrom");

            b.Property<string>("StoreId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("storeid");

            b.Property<Guid?>("TranscriptSourceId")
                .HasColumnType("uuid")
                .HasColumnName("transcriptsourceid");

            b.HasKey("Singleton");

            b.HasIndex("TranscriptSourceId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "store_identity", "memory", t =>
                {
                    t.HasCheckConstraint("CK_store_identity_Singleton", "Singleton = 1");
                });
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ToolProjectionRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Destination")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("destination");

            b.Property<Guid>("ExecutionContextId")
                .HasColumnType("uuid")
                .HasColumnName("executioncontextid");

            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.Property<string>("Payload")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("payload");

            b.Property<string>("RetryFingerprint")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("retryfingerprint");

            b.Property<long>("Sequence")
                .HasColumnType("bigint")
                .HasColumnName("sequence");

            b.Property<Guid>("ToolResultId")
                .HasColumnType("uuid")
                .HasColumnName("toolresultid");

            b.HasKey("Id");

            b.HasIndex("OwnerId", "ExecutionContextId");

            b.HasIndex("ToolResultId", "Sequence")
                .IsUnique();

            b.HasIndex("ToolResultId", "Destination", "RetryFingerprint")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "tool_projections", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ToolResultPayloadRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<string>("Payload")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("payload");

            b.Property<string>("PlainText")
                .HasColumnType("text")
                .HasColumnName("plaintext");

            b.HasKey("Id");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "tool_result_payloads", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ToolResultRow", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<int>("Disposition")
                .HasColumnType("integer")
                .HasColumnName("disposition");

            b.Property<string>("Feature")
                .HasColumnType("text")
                .HasColumnName("feature");

            b.Property<string>("InvocationId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("invocationid");

            b.Property<Guid>("OriginId")
                .HasColumnType("uuid")
                .HasColumnName("originid");

            b.Property<int>("OriginKind")
                .HasColumnType("integer")
                .HasColumnName("originkind");

            b.Property<Guid>("PayloadId")
                .HasColumnType("uuid")
                .HasColumnName("payloadid");

            b.Property<string>("RetryFingerprint")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("retryfingerprint");

            b.Property<Guid>("RunId")
                .HasColumnType("uuid")
                .HasColumnName("runid");

            b.Property<string>("ToolId")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("toolid");

            b.HasKey("Id");

            b.HasIndex("PayloadId")
                .IsUnique();

            b.HasIndex("Feature", "ToolId");

            b.HasIndex("RunId", "InvocationId")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "tool_results", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.UsageOperationRow", b =>
        {
            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.Property<Guid>("Id")
                .HasColumnType("uuid")
                .HasColumnName("id");

            b.Property<bool>("Complete")
                .HasColumnType("boolean")
                .HasColumnName("complete");

            b.Property<bool>("Conflict")
                .HasColumnType("boolean")
                .HasColumnName("conflict");

            b.Property<long>("CreatedTicks")
                .HasColumnType("bigint")
                .HasColumnName("createdticks");

            b.Property<Guid?>("ExecutionContextId")
                .HasColumnType("uuid")
                .HasColumnName("executioncontextid");

            b.Property<bool>("Native")
                .HasColumnType("boolean")
                .HasColumnName("native");

            b.Property<Guid?>("ParentRunId")
                .HasColumnType("uuid")
                .HasColumnName("parentrunid");

            b.Property<int>("Purpose")
                .HasColumnType("integer")
                .HasColumnName("purpose");

            b.Property<string>("Route")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("route");

            b.Property<bool>("Settled")
                .HasColumnType("boolean")
                .HasColumnName("settled");

            b.Property<long>("UpdatedTicks")
                .HasColumnType("bigint")
                .HasColumnName("updatedticks");

            b.HasKey("OwnerId", "Id");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "usage_operations", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.UsageReceiptRow", b =>
        {
            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.Property<Guid>("OperationId")
                .HasColumnType("uuid")
                .HasColumnName("operationid");

            b.Property<string>("RequestId")
                .HasColumnType("text")
                .HasColumnName("requestid");

            b.Property<long?>("CacheWriteInputTokens")
                .HasColumnType("bigint")
                .HasColumnName("cachewriteinputtokens");

            b.Property<long?>("CachedInputTokens")
                .HasColumnType("bigint")
                .HasColumnName("cachedinputtokens");

            b.Property<long>("CreatedTicks")
                .HasColumnType("bigint")
                .HasColumnName("createdticks");

            b.Property<long?>("InputTokens")
                .HasColumnType("bigint")
                .HasColumnName("inputtokens");

            b.Property<long?>("OutputTokens")
                .HasColumnType("bigint")
                .HasColumnName("outputtokens");

            b.Property<long?>("ReasoningOutputTokens")
                .HasColumnType("bigint")
                .HasColumnName("reasoningoutputtokens");

            b.Property<string>("Route")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("route");

            b.Property<int>("State")
                .HasColumnType("integer")
                .HasColumnName("state");

            b.Property<long?>("TotalTokens")
                .HasColumnType("bigint")
                .HasColumnName("totaltokens");

            b.Property<long>("UpdatedTicks")
                .HasColumnType("bigint")
                .HasColumnName("updatedticks");

            b.HasKey("OwnerId", "OperationId", "RequestId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "usage_receipts", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.UsageSummaryRow", b =>
        {
            b.Property<Guid>("OwnerId")
                .HasColumnType("uuid")
                .HasColumnName("ownerid");

            b.Property<long?>("CacheWriteInputTokens")
                .HasColumnType("bigint")
                .HasColumnName("cachewriteinputtokens");

            b.Property<long?>("CachedInputTokens")
                .HasColumnType("bigint")
                .HasColumnName("cachedinputtokens");

            b.Property<int>("Coverage")
                .HasColumnType("integer")
                .HasColumnName("coverage");

            b.Property<bool>("HasUnmeasuredHistory")
                .HasColumnType("boolean")
                .HasColumnName("hasunmeasuredhistory");

            b.Property<long?>("InputTokens")
                .HasColumnType("bigint")
                .HasColumnName("inputtokens");

            b.Property<long?>("KnownInputTokens")
                .HasColumnType("bigint")
                .HasColumnName("knowninputtokens");

            b.Property<long?>("KnownOutputTokens")
                .HasColumnType("bigint")
                .HasColumnName("knownoutputtokens");

            b.Property<long?>("KnownTotalTokens")
                .HasColumnType("bigint")
                .HasColumnName("knowntotaltokens");

            b.Property<long?>("OutputTokens")
                .HasColumnType("bigint")
                .HasColumnName("outputtokens");

            b.Property<long?>("ReasoningOutputTokens")
                .HasColumnType("bigint")
                .HasColumnName("reasoningoutputtokens");

            b.Property<long?>("TotalTokens")
                .HasColumnType("bigint")
                .HasColumnName("totaltokens");

            b.HasKey("OwnerId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "usage_summaries", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.WorkerTurnPreviewLinkRow", b =>
        {
            b.Property<Guid>("ResponseId")
                .HasColumnType("uuid")
                .HasColumnName("responseid");

            b.Property<int>("Position")
                .HasColumnType("integer")
                .HasColumnName("position");

            b.Property<Guid>("PreviewId")
                .HasColumnType("uuid")
                .HasColumnName("previewid");

            b.HasKey("ResponseId", "Position");

            b.HasIndex("PreviewId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "worker_turn_preview_links", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.WorkerTurnRow", b =>
        {
            b.Property<Guid>("ResponseId")
                .ValueGeneratedOnAdd()
                .HasColumnType("uuid")
                .HasColumnName("responseid");

            b.Property<long>("ActiveTicks")
                .HasColumnType("bigint")
                .HasColumnName("activeticks");

            b.Property<string>("CompletionDigest")
                .HasColumnType("text")
                .HasColumnName("completiondigest");

            b.Property<long>("Created")
                .HasColumnType("bigint")
                .HasColumnName("created");

            b.Property<long?>("Ended")
                .HasColumnType("bigint")
                .HasColumnName("ended");

            b.Property<long>("Number")
                .HasColumnType("bigint")
                .HasColumnName("number");

            b.Property<string>("Outcome")
                .HasColumnType("text")
                .HasColumnName("outcome");

            b.Property<string>("Prompt")
                .IsRequired()
                .HasColumnType("text")
                .HasColumnName("prompt");

            b.Property<long?>("Started")
                .HasColumnType("bigint")
                .HasColumnName("started");

            b.Property<Guid>("WorkerId")
                .HasColumnType("uuid")
                .HasColumnName("workerid");

            b.HasKey("ResponseId");

            b.HasIndex("WorkerId", "Number")
                .IsUnique();

            RelationalEntityTypeBuilderExtensions.ToTable(b, "background_worker_turns", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.WorktreeFileRow", b =>
        {
            b.Property<Guid>("WorktreeId")
                .HasColumnType("uuid")
                .HasColumnName("worktreeid");

            b.Property<Guid>("FileId")
                .HasColumnType("uuid")
                .HasColumnName("fileid");

            b.HasKey("WorktreeId", "FileId");

            b.HasIndex("FileId");

            RelationalEntityTypeBuilderExtensions.ToTable(b, "worktree_files", "memory");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.AttachmentGrantRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.PreviewRecordRow", null)
                .WithMany()
                .HasForeignKey("PreviewId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("SessionId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.AttachmentQueueRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("NodeId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextCheckpointRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ContextDeltaRow", null)
                .WithMany()
                .HasForeignKey("ContextDeltaId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.ExecutionContextRow", null)
                .WithMany()
                .HasForeignKey("ExecutionContextId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("HeadNodeId")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextDeltaEntryRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ContextDeltaRow", null)
                .WithMany()
                .HasForeignKey("DeltaId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextDeltaRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ContextDeltaRow", null)
                .WithMany()
                .HasForeignKey("ParentDeltaId")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ContextReplacementRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ExecutionContextRow", null)
                .WithMany()
                .HasForeignKey("ExecutionContextId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.ContextCheckpointRow", null)
                .WithMany()
                .HasForeignKey("ExecutionContextId", "AcceptedCheckpointId")
                .HasPrincipalKey("ExecutionContextId", "Id")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.ContextCheckpointRow", null)
                .WithMany()
                .HasForeignKey("ExecutionContextId", "OriginalCheckpointId")
                .HasPrincipalKey("ExecutionContextId", "Id")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired()
                .HasConstraintName("FK_context_replacements_context_checkpoints_executioncontexti~1");
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ExecutionContextRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("OwnerId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.FileCommitRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.GitBranchRow", null)
                .WithMany()
                .HasForeignKey("BranchId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.FileRow", null)
                .WithMany()
                .HasForeignKey("FileId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.FileRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.RecordRow", null)
                .WithMany()
                .HasForeignKey("RecordId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.GitRepositoryRow", null)
                .WithMany()
                .HasForeignKey("RepositoryId")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("Taldenix.Search.Service.Storage.SourceRow", null)
                .WithMany()
                .HasForeignKey("SourceId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("Taldenix.Search.Service.Storage.GitWorktreeRow", null)
                .WithMany()
                .HasForeignKey("WorktreeId")
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ForkBoundaryRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ContextDeltaRow", null)
                .WithMany()
                .HasForeignKey("ContextDeltaId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("HeadNodeId")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.GitBranchRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.GitRepositoryRow", null)
                .WithMany()
                .HasForeignKey("RepositoryId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.GitRepositoryRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SourceRow", null)
                .WithMany()
                .HasForeignKey("SourceId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.GitWorktreeRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.GitBranchRow", null)
                .WithMany()
                .HasForeignKey("BranchId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("Taldenix.Search.Service.Storage.GitRepositoryRow", null)
                .WithMany()
                .HasForeignKey("RepositoryId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.HistoryNodeRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("Anchor")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.ForkBoundaryRow", null)
                .WithMany()
                .HasForeignKey("BoundaryId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.ChatMessageRow", null)
                .WithMany()
                .HasForeignKey("MessageId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("OriginId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("ParentId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.ModelResponseRow", null)
                .WithMany()
                .HasForeignKey("ResponseId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.ToolResultRow", null)
                .WithMany()
                .HasForeignKey("ToolResultId")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.HistoryPreviewLinkRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("NodeId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.PreviewRecordRow", null)
                .WithMany()
                .HasForeignKey("PreviewId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexChunkRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.IndexItemRow", null)
                .WithMany()
                .HasForeignKey("ItemId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexItemRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("MessageId")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("Taldenix.Search.Service.Storage.RecordRow", null)
                .WithMany()
                .HasForeignKey("RecordId")
                .OnDelete(DeleteBehavior.Cascade);

            b.HasOne("Taldenix.Search.Service.Storage.SourceRow", null)
                .WithMany()
                .HasForeignKey("SourceId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexNameRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.IndexItemRow", null)
                .WithOne()
                .HasForeignKey("Taldenix.Search.Service.Storage.IndexNameRow", "ItemId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexTermRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.IndexChunkRow", null)
                .WithOne()
                .HasForeignKey("Taldenix.Search.Service.Storage.IndexTermRow", "ChunkId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.IndexVectorRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.IndexChunkRow", null)
                .WithMany()
                .HasForeignKey("ChunkId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.InputAttachmentRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.InputDeliveryRow", null)
                .WithMany()
                .HasForeignKey("InputId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.InputDeliveryRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("OwnerId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.MessageAttachmentRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.FileRow", null)
                .WithMany()
                .HasForeignKey("FileId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("MessageId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.PreviewRecordRow", null)
                .WithMany()
                .HasForeignKey("PreviewId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ModelResponseRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ChatMessageRow", null)
                .WithMany()
                .HasForeignKey("MessageId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.NativeContextCheckpointRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ContextDeltaRow", null)
                .WithMany()
                .HasForeignKey("ContextDeltaId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.ExecutionContextRow", null)
                .WithMany()
                .HasForeignKey("ExecutionContextId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("HeadNodeId")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.PendingPreviewLinkRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.InputDeliveryRow", null)
                .WithMany()
                .HasForeignKey("InputId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.PreviewRecordRow", null)
                .WithMany()
                .HasForeignKey("PreviewId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.PromptQueueRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.InputDeliveryRow", null)
                .WithMany()
                .HasForeignKey("OwnerId", "PromptId")
                .HasPrincipalKey("OwnerId", "Id")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.RecordRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("MessageId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("Taldenix.Search.Service.Storage.ProjectRow", null)
                .WithMany()
                .HasForeignKey("ProjectId")
                .OnDelete(DeleteBehavior.SetNull);

            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("SessionId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.SessionResumeRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("Id")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.SessionRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.HistoryNodeRow", null)
                .WithMany()
                .HasForeignKey("HeadNodeId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("OriginatingSessionId")
                .OnDelete(DeleteBehavior.Restrict);

            b.HasOne("Taldenix.Search.Service.Storage.ProjectRow", null)
                .WithMany()
                .HasForeignKey("ProjectId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.ExecutionContextRow", null)
                .WithMany()
                .HasForeignKey("Id", "CurrentContextId")
                .HasPrincipalKey("OwnerId", "Id")
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.StoreIdentityRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SourceRow", null)
                .WithMany()
                .HasForeignKey("TranscriptSourceId")
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ToolProjectionRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ToolResultRow", null)
                .WithMany()
                .HasForeignKey("ToolResultId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.ExecutionContextRow", null)
                .WithMany()
                .HasForeignKey("OwnerId", "ExecutionContextId")
                .HasPrincipalKey("OwnerId", "Id")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.ToolResultRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.ToolResultPayloadRow", null)
                .WithMany()
                .HasForeignKey("PayloadId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.UsageOperationRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("OwnerId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.UsageReceiptRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.UsageOperationRow", null)
                .WithMany()
                .HasForeignKey("OwnerId", "OperationId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.UsageSummaryRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("OwnerId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.WorkerTurnPreviewLinkRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.PreviewRecordRow", null)
                .WithMany()
                .HasForeignKey("PreviewId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.WorkerTurnRow", null)
                .WithMany()
                .HasForeignKey("ResponseId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.WorkerTurnRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.SessionRow", null)
                .WithMany()
                .HasForeignKey("WorkerId")
                .OnDelete(DeleteBehavior.Restrict)
                .IsRequired();
        });

        modelBuilder.Entity("Taldenix.Search.Service.Storage.WorktreeFileRow", b =>
        {
            b.HasOne("Taldenix.Search.Service.Storage.FileRow", null)
                .WithMany()
                .HasForeignKey("FileId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();

            b.HasOne("Taldenix.Search.Service.Storage.GitWorktreeRow", null)
                .WithMany()
                .HasForeignKey("WorktreeId")
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired();
        });
#pragma warning restore 612, 618
    }
}
