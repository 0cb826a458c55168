using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>The cohesive database that holds every durable row: there is no second storage
/// mechanism, so any table added here is ORM-native and participates in the single
/// transaction/migration model below.</summary>
public sealed class AgentDbContext : DbContext
{
    // The host may dispose the store more than once and concurrently (shutdown, application
    // disposal, the host's IAsyncDisposable pass), so the end is reported only once.
    private int ended;

    public AgentDbContext(DbContextOptions<AgentDbContext> options) : base(options)
    {
        // SQLite has no SHA-256 of its own, and the ContextDeltas migration hashes the contexts it
        // copies; the connection adds the function each time it opens.
        if (Database.GetDbConnection() is Microsoft.Data.Sqlite.SqliteConnection connection)
            connection.CreateFunction("sha256", (byte[] value) => System.Security.Cryptography.SHA256.HashData(value), isDeterministic: true);
    }

    /// <summary>Runs exactly when the context truly ends on disk — after the owning
    /// connection closes — and never on a disposal path that threw first.</summary>
    internal Action? Ended { get; init; }

    // Instants are stored as UTC ticks and read back at a zero offset.
    private static readonly System.Linq.Expressions.Expression<Func<DateTimeOffset, long>> Moment =
        moment => moment.UtcTicks;

    /// <summary>
    /// Example: ticks read back as 638000000000000000 give that instant at offset +00:00, whatever
    /// offset it was written with.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<Func<long, DateTimeOffset>> Back =
        ticks => new DateTimeOffset(ticks, TimeSpan.Zero);

    public override void Dispose()
    {
        // The base disposal runs first, so if it throws, End is skipped and Ended never fires on a
        // failed path.
        base.Dispose();
        End();
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync().ConfigureAwait(false);
        End();
    }

    private void End()
    {
        // Exchange lets exactly one of any number of concurrent or repeated disposals report the
        // end; every later call sees 1 and does nothing.
        if (Interlocked.Exchange(ref ended, 1) == 0)
            Ended?.Invoke();
    }

    // The attachment each row references is a folder the repository owns, so it must leave
    // only once the transaction carrying the delete is durable: one that rolls back — or
    // whose outcome never arrived — still holds the rows, and their payloads must survive.
    private readonly List<string> releasedSnapshots = [];

    /// <summary>
    /// Called with the folders of rows being deleted; an empty collection is a no-op, and paths are
    /// held until the open transaction's outcome is known.
    /// </summary>
    internal void ReleaseSnapshots(IReadOnlyCollection<string> snapshotPaths)
    {
        if (snapshotPaths.Count == 0)
            return;

        // SaveChanges runs its own short transaction when none is open; in that case it has
        // already committed by the time it returns, so the folders go now.
        if (Database.CurrentTransaction is null)
        {
            DeleteSnapshotFolders(snapshotPaths);
            return;
        }

        // Locked because disposal and transaction completion may touch the list from different
        // threads.
        lock (this.releasedSnapshots)
            this.releasedSnapshots.AddRange(snapshotPaths);
    }

    /// <summary>
    /// Always empties the pending list, so a rolled-back transaction's paths are dropped and can
    /// never be deleted by a later commit.
    /// </summary>
    internal void EndSnapshotTransaction(bool committed)
    {
        string[] released;

        lock (this.releasedSnapshots)
        {
            // The list is copied under the lock so the slow folder deletion runs outside it.
            released = [.. this.releasedSnapshots];
            this.releasedSnapshots.Clear();
        }

        if (committed)
            DeleteSnapshotFolders(released);
    }

    /// <summary>
    /// A path with no folder is skipped; one that already vanished is fine, and an IO or permission
    /// failure is logged rather than thrown, so the remaining folders are still tried.
    /// </summary>
    private static void DeleteSnapshotFolders(IEnumerable<string> snapshotPaths)
    {
        foreach (var path in snapshotPaths)
        {
            var folder = UserAttachmentSnapshots.FolderOf(path);

            if (folder is null)
                continue;

            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Log.Warning(error, "The attachment snapshot folder {Folder} could not be deleted", folder);
            }
        }
    }

    // ── store-owned usage domain (see UsageRows) ─────────────────────────────

    public DbSet<UsageOperationRow> UsageOperations => Set<UsageOperationRow>();

    public DbSet<UsageReceiptRow> UsageReceipts => Set<UsageReceiptRow>();

    // ── store-owned chat, prompt-queue and attachment domains (see their Rows classes) ──

    public DbSet<ContextMediaRow> ContextMedia => Set<ContextMediaRow>();

    public DbSet<ContextPromptOriginalRow> ContextPromptOriginals =>
        Set<ContextPromptOriginalRow>();

    public DbSet<PreviewRecordRow> PreviewRecords => Set<PreviewRecordRow>();

    public DbSet<PendingPreviewLinkRow> PendingPreviewLinks => Set<PendingPreviewLinkRow>();

    public DbSet<HistoryPreviewLinkRow> HistoryPreviewLinks => Set<HistoryPreviewLinkRow>();
    public DbSet<ProjectRow> Projects => Set<ProjectRow>();

    public DbSet<SessionRow> Sessions => Set<SessionRow>();

    public DbSet<WorkerTurnRow> WorkerTurns => Set<WorkerTurnRow>();

    // A worker turn's preview provenance.
    public DbSet<WorkerTurnPreviewLinkRow> WorkerTurnPreviewLinks =>
        Set<WorkerTurnPreviewLinkRow>();

    // The immutable ordered spine: one node per active-chat item and per fork boundary.
    public DbSet<HistoryNodeRow> HistoryNodes => Set<HistoryNodeRow>();

    public DbSet<ForkBoundaryRow> ForkBoundaries => Set<ForkBoundaryRow>();

    // The live execution context: one transactional revision row, the ordered items it
    // owns with their fork lineage, and the complete chats of each replayed replacement pass.
    public DbSet<ExecutionContextRow> ExecutionContexts => Set<ExecutionContextRow>();

    public DbSet<ContextCheckpointRow> ContextCheckpoints => Set<ContextCheckpointRow>();

    public DbSet<NativeContextCheckpointRow> NativeContextCheckpoints =>
        Set<NativeContextCheckpointRow>();

    public DbSet<ContextReplacementRow> ContextReplacements => Set<ContextReplacementRow>();

    public DbSet<ModelResponseRow> ModelResponses => Set<ModelResponseRow>();

    public DbSet<ChatMessageRow> ChatMessages => Set<ChatMessageRow>();

    public DbSet<ToolResultRow> ToolResults => Set<ToolResultRow>();

    public DbSet<ToolResultPayloadRow> ToolResultPayloads => Set<ToolResultPayloadRow>();

    // The immutable differences of branch-aware items; context materializes delta → root.
    public DbSet<ContextDeltaRow> ContextDeltas => Set<ContextDeltaRow>();

    public DbSet<ContextDeltaEntryRow> ContextDeltaEntries => Set<ContextDeltaEntryRow>();

    // Alternate node projections.
    public DbSet<ToolProjectionRow> ToolProjections => Set<ToolProjectionRow>();

    public DbSet<InputDeliveryRow> InputDeliveries => Set<InputDeliveryRow>();

    public DbSet<InputAttachmentRow> InputAttachments => Set<InputAttachmentRow>();

    public DbSet<ConversationMessageRow> ConversationMessages => Set<ConversationMessageRow>();

    public DbSet<HumanQuestionRow> HumanQuestions => Set<HumanQuestionRow>();

    public DbSet<PromptQueueRow> PromptQueue => Set<PromptQueueRow>();

    public DbSet<SessionResumeRow> SessionResumes => Set<SessionResumeRow>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);
        base.OnModelCreating(modelBuilder);

        // The session mapping is configured before the inline Projects and Sessions blocks below,
        // which add to the same entity types.
        SessionRowModel.Configure(modelBuilder);
        UsageRows.Configure(modelBuilder);
        ExecutionContextRows.Configure(modelBuilder);

        modelBuilder.Entity<SessionResumeRow>().ToTable("session_resume");
        ContextReplacementRows.Configure(modelBuilder);
        ContextDeltaRows.Configure(modelBuilder);
        HistoryNodeRows.Configure(modelBuilder);
        ToolResultRows.Configure(modelBuilder);
        ContextMediaRows.Configure(modelBuilder);
        AttachmentPreviewRows.Configure(modelBuilder);
        PromptQueueRows.Configure(modelBuilder);
        ConversationMessageRows.Configure(modelBuilder);
        HumanQuestionRows.Configure(modelBuilder);
        WorkerRows.Configure(modelBuilder);

        modelBuilder.Entity<ProjectRow>(project =>
        {
            project.ToTable("projects");
            // Each update checks the revision it read, so a stale project write fails instead of
            // overwriting.
            project.Property(row => row.Revision).IsConcurrencyToken();
            // A project made without a model keeps the selection's own "null" text.
            project.Property(row => row.DefaultModel).HasConversion(
                new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<ModelSelection, string>(
                    model => SessionRowCodec.WriteSelection(model),
                    json => SessionRowCodec.ReadSelection(json), convertsNulls: true));
            project.HasIndex(row => row.WorkingDirectory);
            project.HasIndex(row => row.Archived);
        });

        modelBuilder.Entity<SessionRow>(session =>
        {
            session.ToTable("sessions");
            // The optimistic-concurrency token: raising it must be ordered against a competing
            // writer's same-instance SaveChanges rather than overwritten by it.
            session.Property(row => row.Revision).IsConcurrencyToken();
            // Context selection and lifecycle each carry their own token, so a conflicting write
            // to either is detected on its own.
            session.Property(row => row.ContextSelectionRevision).IsConcurrencyToken();
            session.Property(row => row.LifecycleRevision).IsConcurrencyToken();
            // Empty JSON arrays as defaults so rows written without these columns still parse as
            // empty lists.
            session.Property(row => row.CreatedWorkspaces).HasDefaultValue("[]");
            session.Property(row => row.ReadGrants).HasDefaultValue("[]");
            // Unknown is the sentinel, so an unset Status lets the database default apply instead
            // of writing the CLR value.
            session.Property(row => row.Status)
                .HasDefaultValue(SessionStatus.Unknown)
                .HasSentinel(SessionStatus.Unknown);
            // Filtered so only sessions that carry a worker sequence occupy the index.
            session.HasIndex(row => row.WorkerSequence).HasFilter("WorkerSequence IS NOT NULL");

            // A session's turns load together with it.
            session.Navigation(row => row.Turns).AutoInclude();

            // A selection becomes exactly the text the projection columns hold, and reads
            // back as that value — the store, not each mapper, is what keeps the two in step.
            // A session made without a model (CreateSessionAsync's model is optional) keeps the
            // selection's own "null" text.
            session.Property(row => row.Model).HasConversion(
                new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<ModelSelection, string>(
                    model => SessionRowCodec.WriteSelection(model),
                    json => SessionRowCodec.ReadSelection(json), convertsNulls: true));

            // Instants go to the table as a plain order-preserving integer, so only one UTC
            // convention exists here — and ordering and time arithmetic can be expressed in
            // SQL by anyone who queries it directly, outside this application.
            session.Property(row => row.Created).HasConversion(Moment, Back);
            session.Property(row => row.Updated).HasConversion(Moment, Back);

            // Most-recently-updated per project (the composite covers both the filter and
            // the ordering), and the cross-project archive scan.
            session.HasIndex(row => new { row.ProjectId, row.Archived, row.Updated });
            session.HasIndex(row => row.Archived);
        });
    }
}
