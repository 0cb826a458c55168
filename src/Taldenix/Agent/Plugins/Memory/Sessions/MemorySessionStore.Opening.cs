/*
 * Reads attachment grants and previews, rebuilds chat messages from a turn window, and creates,
 * lists, saves and reads projects and sessions through remote "sessions.*" calls, while also
 * driving the core-managed opening of the search-backed store. The opening needs BindOpening to
 * supply the prepare and resolve delegates before PrepareOpeningAsync runs. PrepareOpeningAsync
 * then checks the account, validates the expected store location, runs the prepare delegate,
 * initializes, and turns search evidence into core evidence. Any other failure goes through
 * OpeningFailureAsync, which resolves the failure once and caches the result. openingStateGate
 * guards the receipt, the committed flag and the pending model-change flag shared by
 * PublishCommittedOpening, ObserveModelFilesChange and OpeningReceipt.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;

namespace Taldenix.Agent.Plugins.Memory.Sessions;

public sealed partial class MemorySessionStore : ISessionStore, IUsageStore, ICoreDataStoreOpening, ICoreDataStore,
    IAsyncDisposable, IDataStoreHolder, ISessionHistoryClearing
{
    /// <summary>
    /// Reads the attachment capability manifests known to this store.
    /// </summary>
    public async Task<IReadOnlyList<AttachmentGrant>> ReadAttachmentGrantsAsync(
        ConversationOwner owner,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        GrantList result = await CallAsync<OwnerArguments, GrantList>(
            "sessions.ReadAttachmentGrants", new(owner.Id), cancellationToken).ConfigureAwait(false);
        // The remote call receives only the owner id, and Grants converts the returned grant rows
        // into the public list.
        return Grants(result.Grants);
    }

    /// <summary>
    /// Reads a bounded attachment preview.
    /// </summary>
    public async Task<AttachmentPreview?> ReadAttachmentPreviewAsync(
        ConversationOwner owner,
        Guid holderId,
        Guid previewId,
        CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateOwner(owner);
        SessionRowCodec.ValidateId(holderId);
        SessionRowCodec.ValidateId(previewId);
        PreviewResult result = await CallAsync<PreviewArguments, PreviewResult>(
            "sessions.ReadAttachmentPreview", new(owner.Id, holderId, previewId), cancellationToken).ConfigureAwait(false);
        // A preview the service does not return comes back as null to the caller rather than as an
        // exception.
        if (result.Preview is null)
        {
            return null;
        }

        // The record is built from the positional fields, and SourcePath and SnapshotPath are then
        // set in the object initializer.
        PreviewRecordRow preview = Row<PreviewRecordRow>(result.Preview);
        return new(
            preview.Id,
            preview.Name,
            preview.Classification,
            preview.MediaType,
            preview.OriginalLength,
            preview.Status,
            preview.Width,
            preview.Height,
            preview.Png,
            preview.UnavailableReason)
        {
            SourcePath = preview.SourcePath,
            SnapshotPath = preview.SnapshotPath
        };
    }

    /// <summary>
    /// Builds id lookups for tool results and payloads and then walks the nodes in window order, so
    /// the message order follows the window. A node gets a tool result only when its ToolResultId
    /// is found among the results. The payload is then fetched with the indexer, so a result whose
    /// PayloadId is absent throws KeyNotFoundException. ToDictionary throws if the window repeats a
    /// result or payload id.
    /// </summary>
    private static ReadOnlyCollection<ChatMessage> MessagesOf(TurnWindow window)
    {
        Dictionary<Guid, ToolResultRow> results = window.Results
            .Select(Row<ToolResultRow>)
            .ToDictionary(row => row.Id);
        Dictionary<Guid, ToolResultPayloadRow> payloads = window.Payloads
            .Select(Row<ToolResultPayloadRow>)
            .ToDictionary(row => row.Id);
        (Dictionary<(Guid, string), HumanQuestionView> human, Dictionary<(Guid, string), PeerQuestionView> peer) =
            QuestionViews(window.HumanQuestions, window.PeerQuestions);
        List<ChatMessage> messages = [];
        foreach (HistoryNodeRow node in window.Nodes.Select(Row<HistoryNodeRow>))
        {
            (ToolResultRow Metadata, string Payload)? result = node.ToolResultId is { } toolResultId &&
                results.TryGetValue(toolResultId, out ToolResultRow? metadata)
                    ? (metadata, payloads[metadata.PayloadId].Payload)
                    : null;
            // The with expression copies the decoded message and sets Previews to the entries
            // DescribeHolder finds for this node's id.
            messages.Add(SessionRowCodec.ToMessage(node, result, human, peer) with
            { Previews = DescribeHolder(window.Previews, node.Id) });
        }

        return messages.AsReadOnly();
    }

    /// <summary>
    /// Both maps are keyed by (RunId, InvocationId). TryAdd keeps the first entry for a repeated
    /// key and drops later ones. A missing peer QuestionState becomes the enum's zero value through
    /// GetValueOrDefault.
    /// </summary>
    private static (Dictionary<(Guid, string), HumanQuestionView> Human,
        Dictionary<(Guid, string), PeerQuestionView> Peer) QuestionViews(
        IReadOnlyList<HumanQuestionStateDto> human, IReadOnlyList<PeerQuestionStateDto> peer)
    {
        Dictionary<(Guid, string), HumanQuestionView> humanViews = [];
        foreach (HumanQuestionStateDto item in human)
        {
            humanViews.TryAdd((item.RunId, item.InvocationId), new((HumanQuestionState)item.State, item.AnswerDisplay));
        }

        Dictionary<(Guid, string), PeerQuestionView> peerViews = [];
        foreach (PeerQuestionStateDto item in peer)
        {
            peerViews.TryAdd((item.RunId, item.InvocationId), new(
                (ConversationQuestionState)item.QuestionState.GetValueOrDefault(), item.Reply));
        }

        return (humanViews, peerViews);
    }

    /// <summary>
    /// Binds the core-owned selection and open transactions for one active generation.
    /// </summary>
    internal void BindOpening(
        Func<CoreStoreOpeningContext, CancellationToken, Task<SearchStoreOpening>> prepare,
        Func<CoreStoreOpeningContext, SearchStoreOpening?, Exception, CancellationToken, Task<CoreStoreOpeningEvidence>> resolve)
    {
        // Binding is allowed once: a second call throws because prepareOpening is already set.
        if (prepareOpening is not null)
        {
            throw new InvalidOperationException("The Memory opening is already bound.");
        }

        prepareOpening = prepare ?? throw new ArgumentNullException(nameof(prepare));
        resolveOpening = resolve ?? throw new ArgumentNullException(nameof(resolve));
    }

    /// <summary>
    /// Exposes the committed monotonic writer receipt observed by the search client.
    /// </summary>
    public CoreStoreOpeningReceipt? OpeningReceipt
    {
        get
        {
            // The lock pairs this read with the writes in PublishCommittedOpening, so callers
            // never see a torn receipt update.
            lock (openingStateGate)
            {
                return openingReceipt;
            }
        }
    }

    /// <summary>
    /// Holds the initialization semaphore so the account check does not interleave with
    /// initialization. The disposed check runs inside the semaphore. The first call captures the
    /// account scope from the broker's current account, and every later call requires the current
    /// account to match that scope.
    /// </summary>
    internal async Task CheckCurrentAccountAsync(CancellationToken token)
    {
        await initialization.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            BrokerAccountView current = await currentAccount(token).ConfigureAwait(false);
            if (account is null)
            {
                account = SessionAccountScope.From(current);
            }
            else
            {
                account.RequireCurrent(current);
            }
        }
        finally
        {
            initialization.Release();
        }
    }

    /// <summary>
    /// Records a model-files change and returns true only once an opening has committed, clearing
    /// the flag because the caller handles it. Before a commit it returns false and leaves the flag
    /// set, so PublishCommittedOpening reports it later. For example, a change seen before the
    /// commit returns false here, and the next publish returns true.
    /// </summary>
    internal bool ObserveModelFilesChange()
    {
        lock (openingStateGate)
        {
            pendingModelChange = true;
            if (!committedOpening)
            {
                return false;
            }

            pendingModelChange = false;
            return true;
        }
    }

    /// <summary>
    /// Stores the receipt and marks the opening committed in one locked step. It returns, and
    /// clears, any model change observed while the opening was uncommitted.
    /// </summary>
    private bool PublishCommittedOpening(CoreStoreOpeningReceipt receipt)
    {
        lock (openingStateGate)
        {
            openingReceipt = receipt;
            committedOpening = true;
            bool changed = pendingModelChange;
            pendingModelChange = false;
            return changed;
        }
    }

    /// <summary>
    /// Prepares the single core transaction in which remote selection and opening occur before
    /// the fresh generation may activate.
    /// </summary>
    public async ValueTask<CoreStoreOpeningEvidence> PrepareOpeningAsync(
        CoreStoreOpeningContext context,
        CancellationToken cancellationToken = default)
    {
        // A null context or an unbound opening throws before openingContext is assigned, so
        // neither failure uses up the generation's single opening.
        ArgumentNullException.ThrowIfNull(context);
        if (prepareOpening is null)
        {
            throw new InvalidOperationException("The core-managed Memory opening is not bound.");
        }

        if (openingContext is not null)
        {
            // A session generation receives exactly one authorization and cleanup scope.
            throw new InvalidOperationException("The Memory generation already has an opening.");
        }

        // The context is stored before the try block because OpeningFailureAsync reads it. It
        // stays set after a failure, so a second call on the same instance throws instead of
        // retrying.
        openingContext = context;
        try
        {
            // The steps run in a fixed order: account check, expected-store check (which throws on
            // a mismatch), the prepare delegate, and then initialization. The fingerprint check in
            // EvidenceFrom therefore compares the prepared evidence with its own ImageFingerprint.
            await CheckCurrentAccountAsync(cancellationToken).ConfigureAwait(false);
            ExpectedStoreId(context.ExpectedStore);
            preparedOpening = await prepareOpening(context, cancellationToken).ConfigureAwait(false);
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            return EvidenceFrom(preparedOpening.Evidence, context, preparedOpening.Evidence.ImageFingerprint);
        }
        catch (Exception error) when (error is not CoreStoreOpeningException)
        {
            throw await OpeningFailureAsync(error).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only the first failure calls the resolve delegate. It passes CancellationToken.None so a
    /// cancelled start still resolves what happened remotely, and later failures reuse the cached
    /// failedOpening. A Committed result that has a receipt is published, and the prepared opening
    /// is then disposed. An exception from resolution or from disposal replaces the evidence with
    /// Unknown evidence that carries the currently published receipt.
    /// </summary>
    private async Task<CoreStoreOpeningException> OpeningFailureAsync(Exception error)
    {
        if (failedOpening is null)
        {
            try
            {
                CoreStoreOpeningReceipt? committed = null;
                failedOpening = await resolveOpening!(openingContext!, preparedOpening, error, CancellationToken.None)
                    .ConfigureAwait(false);
                committed = failedOpening.Receipt;
                if (committed is not null && failedOpening.Kind == CoreStoreEvidenceKind.Committed)
                {
                    // A lost open response may still be recovered locally by the same start.
                    PublishCommittedOpening(committed);
                }

                if (preparedOpening is not null)
                {
                    await preparedOpening.DisposeAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                failedOpening = new(
                    CoreStoreEvidenceKind.Unknown,
                    openingContext?.ExpectedStore,
                    null,
                    null,
                    null,
                    OpeningReceipt,
                    "OpeningResolutionFailed",
                    "The selected Memory opening could not be verified.",
                    null);
            }
        }

        return new(failedOpening);
    }

    /// <summary>
    /// Accepts only locations of the form "search:{guid in D format}/{AccountKey}", the same shape
    /// ReceiptFrom and EvidenceFrom produce. The slash is searched for after the prefix. The guid
    /// text between prefix and slash must parse exactly, and the tail must equal AccountKey. A null
    /// selection returns null, which means no store constraint.
    /// </summary>
    internal Guid? ExpectedStoreId(CoreDataStoreState? selected)
    {
        if (selected is null)
        {
            return null;
        }

        const string prefix = "search:";
        string location = selected.Location;
        int slash = location.IndexOf('/', prefix.Length);
        if (!location.StartsWith(prefix, StringComparison.Ordinal) || slash < 0 ||
            !Guid.TryParseExact(location[prefix.Length..slash], "D", out Guid storeId) ||
            location[(slash + 1)..] != AccountKey)
        {
            throw new InvalidOperationException("The selected Memory store or account does not match.");
        }

        return storeId;
    }

    /// <summary>
    /// The location string uses the same "search:{id}/{AccountKey}" layout that ExpectedStoreId
    /// parses, so a published receipt matches a later expected-store check.
    /// </summary>
    private CoreStoreOpeningReceipt ReceiptFrom(SearchStoreOpenReceipt receipt) => new(
        new(
            $"search:{receipt.StoreId:D}/{AccountKey}",
            FormatVersion.ToString(CultureInfo.InvariantCulture)),
        new(
            receipt.OwnerPluginId.AsSpan().ToString(),
            receipt.OwnerVersion.AsSpan().ToString(),
            receipt.OwnerFingerprint.AsSpan().ToString()),
        receipt.ServiceBuildDigest.AsSpan().ToString(),
        receipt.OperationId,
        receipt.AttemptId);
    /// <summary>
    /// Decides the evidence kind in two branches. With no recorded commit, the result is
    /// StoreIdentityBeforeWrite only when the identity matches and the image kind is Known;
    /// otherwise it is Unknown. With a commit, the result is PreviousImageVerified when the writer
    /// equals context.Previous, differs from context.Candidate, and the identity matches; otherwise
    /// it is Committed.
    /// </summary>
    internal CoreStoreOpeningEvidence EvidenceFrom(
        SearchStoreEvidence observed,
        CoreStoreOpeningContext context,
        string? before = null)
    {
        CoreStoreOpeningReceipt? committed = observed.RecordedCommit is { } value ? ReceiptFrom(value) : null;
        bool liveGeneration = committed is not null &&
            committed.Writer == context.Previous &&
            committed.Writer != context.Candidate;
        CoreStoreStructureEvidence? structure = observed.Structure is { } schema
            ? new(
                schema.Engine.AsSpan().ToString(),
                schema.ReaderBuildDigest.AsSpan().ToString(),
                [.. schema.AppliedMigrations.Select(id => id.AsSpan().ToString())],
                [.. schema.KnownMigrations.Select(id => id.AsSpan().ToString())],
                schema.ReadableFrom?.AsSpan().ToString())
            : null;
        Guid? expectedStoreId = ExpectedStoreId(context.ExpectedStore);
        // The identity matches only when all of these hold: before is set and equals the observed
        // fingerprint, a store id was observed and equals the expected id if there is one, a
        // structure is present, and the kind is Known or Supported. For example, with no commit
        // and kind Supported, every check can pass and the result is still Unknown.
        bool identityMatches = before is not null &&
            observed.ImageFingerprint == before &&
            observed.StoreId is { } observedStore &&
            (!expectedStoreId.HasValue || observedStore == expectedStoreId.Value) &&
            structure is not null &&
            observed.Kind is SearchStoreImageKind.Known or SearchStoreImageKind.Supported;
        CoreStoreEvidenceKind kind = committed is null
            ? identityMatches && observed.Kind == SearchStoreImageKind.Known
                ? CoreStoreEvidenceKind.StoreIdentityBeforeWrite
                : CoreStoreEvidenceKind.Unknown
            : liveGeneration && identityMatches
                ? CoreStoreEvidenceKind.PreviousImageVerified
                : CoreStoreEvidenceKind.Committed;
        // The reported store comes from the observed id when there is one, and falls back to the
        // context's expected store otherwise.
        return new(
            kind,
            observed.StoreId is { } id
                ? new CoreDataStoreState($"search:{id:D}/{AccountKey}", FormatVersion.ToString(CultureInfo.InvariantCulture))
                : context.ExpectedStore,
            before,
            observed.ImageFingerprint,
            structure,
            committed,
            observed.ErrorCode,
            observed.Message,
            observed.OutputPath);
    }

    /// <summary>
    /// Creates a project with a new id together with an initial Project-kind session carrying
    /// revision 0. The returned project is read back with the locally generated session id, because
    /// the service response carries only the project row.
    /// </summary>
    public async Task<StoredProject> CreateProjectAsync(string workingDirectory, string sessionTitle, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionTitle);
        ProjectRow project = new() { Id = Guid.NewGuid(), WorkingDirectory = workingDirectory };
        DateTimeOffset now = timeProvider.GetUtcNow();
        SessionRow session = SessionRowCodec.WriteSession(new StoredSession(
            Guid.NewGuid(), project.Id, ConversationKind.Project, SessionStatus.Active, 0,
            sessionTitle, now, now, Archived: false, Model: null!,
            Mode: PermissionMode.ReadWrite, Revision: 0));
        ProjectRowDto persisted = await CallAsync<CreateProjectArguments, ProjectRowDto>(
            "sessions.CreateProject", new(Dto<ProjectRowDto>(project), Dto<SessionRowDto>(session)), cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadProject(Row<ProjectRow>(persisted), session.Id);
    }

    public async Task<IReadOnlyList<StoredProject>> ListProjectsAsync(bool showArchived = false, CancellationToken cancellationToken = default)
    {
        ProjectList result = await CallAsync<ListProjectsArguments, ProjectList>(
            "sessions.ListProjects", new(showArchived), cancellationToken).ConfigureAwait(false);
        // The result is a read-only array and keeps the service's order.
        return Array.AsReadOnly([.. result.Projects.Select(item => SessionRowCodec.ReadProject(
            Row<ProjectRow>(item.Project), item.SessionId))]);
    }

    /// <summary>
    /// Only the id, working directory and non-negative revision are sent, and the session id comes
    /// from the service's response.
    /// </summary>
    public async Task<StoredProject> SaveProjectAsync(StoredProject project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentOutOfRangeException.ThrowIfNegative(project.Revision);
        if (project.Id == Guid.Empty)
        {
            throw new ArgumentException("A project identity cannot be empty.", nameof(project));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(project.WorkingDirectory);
        ProjectWithSession result = await CallAsync<SaveArguments<ProjectRowDto>, ProjectWithSession>(
            "sessions.SaveProject", new(Dto<ProjectRowDto>(new ProjectRow
            {
                Id = project.Id,
                WorkingDirectory = project.WorkingDirectory,
                Revision = project.Revision
            })), cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadProject(Row<ProjectRow>(result.Project), result.SessionId);
    }

    /// <summary>
    /// The model is validated before the row is built, and WorkspaceBlocked is set through the
    /// initializer on the new Active session at revision 0.
    /// </summary>
    public async Task<StoredSession> CreateSessionAsync(Guid projectId, string title, ModelSelection? model = null, bool workspaceBlocked = false, CancellationToken cancellationToken = default)
    {
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A project identity cannot be empty.", nameof(projectId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ModelSelectionRules.Validate(model);
        DateTimeOffset now = timeProvider.GetUtcNow();
        SessionRow row = SessionRowCodec.WriteSession(new StoredSession(
            Guid.NewGuid(), projectId, ConversationKind.Session, SessionStatus.Active, 0,
            title, now, now, Archived: false, model!,
            Mode: PermissionMode.ReadWrite, Revision: 0) { WorkspaceBlocked = workspaceBlocked });
        StoredSessionDto persisted = await CallAsync<CreateSessionArguments, StoredSessionDto>(
            "sessions.CreateSession", new(projectId, Dto<SessionRowDto>(row)), cancellationToken).ConfigureAwait(false);
        return ReadStored(persisted);
    }

    public async Task<StoredSession?> ReadSessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        SessionRowCodec.ValidateId(sessionId);
        // The account requirement runs before the read is sent.
        await RequireAccountAsync(cancellationToken).ConfigureAwait(false);
        SessionWithProject? result = await SendAsync<IdArguments, SessionWithProject?>(
            "sessions.ReadSession", new(sessionId), null, cancellationToken).ConfigureAwait(false);
        return ReadSessionOf(result);
    }

    /// <summary>
    /// Issues the same read as ReadSessionAsync, but inside a caller-supplied transaction rather
    /// than as a standalone call.
    /// </summary>
    private static async Task<StoredSession?> ReadSessionCoreAsync(
        SessionTransaction tx, Guid sessionId, CancellationToken token)
    {
        SessionWithProject? result = await tx.CallAsync<IdArguments, SessionWithProject?>(
            "sessions.ReadSession", new(sessionId), token).ConfigureAwait(false);
        return ReadSessionOf(result);
    }

    /// <summary>
    /// A response without a session maps to null.
    /// </summary>
    private static StoredSession? ReadSessionOf(SessionWithProject read) => read.Session is not null
        ? ReadStored(read.Session)
        : null;

    public async Task<IReadOnlyList<StoredSession>> ListAllSessionsAsync(CancellationToken cancellationToken = default)
    {
        SessionList result = await CallAsync<NoArguments, SessionList>(
            "sessions.ListAllSessions", new(), cancellationToken).ConfigureAwait(false);
        // Every listed DTO is converted with ReadStored into a read-only array that keeps the
        // service's order.
        return Array.AsReadOnly([.. result.Sessions.Select(ReadStored)]);
    }
}
