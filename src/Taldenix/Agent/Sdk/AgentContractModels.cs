/*
 * Declares the contract between the host and code running against it: state and outcome enums,
 * plus asynchronous service interfaces for files, processes, background workers, conversations,
 * prompts, data stores, inference, tools and a message bus. Most subscriptions share one shape:
 * they take a callback Func<T, CancellationToken, ValueTask> and return an IPluginRegistration.
 * Observation types, such as file watches, background output and resource observers and process
 * sessions, implement IAsyncDisposable. Each pairs a read of current state with either a
 * subscription or streams. Handler and source interfaces take a required CancellationToken, while
 * most service methods default it. Only declarations appear, so every behaviour belongs to the
 * implementing types.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

/// <summary>Progress of a configuration change.</summary>
public enum ConfigurationChangeState
{
    /// <summary>
    /// Members carry implicit values from 0 in declaration order, so Unchanged is the default value
    /// of this enum and Failed is 5. Inserting a member anywhere but the end renumbers every member
    /// after it.
    /// </summary>
    Unchanged,
    Pending,
    Applying,
    Applied,
    Unsupported,
    Failed,
}

/// <summary>Readiness of a context reading.</summary>
public enum ContextReadingState
{
    /// <summary>
    /// Unavailable is 0, the value an unassigned ContextReadingState holds, and NotMeasured is 4.
    /// </summary>
    Unavailable,
    Updating,
    Ready,
    Stale,
    NotMeasured,
}

/// <summary>Outcome of a conversation command.</summary>
public enum ConversationCommandStatus
{
    /// <summary>
    /// Accepted is 0, so a zero-initialized ConversationCommandStatus reads as Accepted.
    /// FinishAsync on IConversationWorkers returns this type, and a caller can tell Accepted and
    /// AlreadyAccepted apart as separate values.
    /// </summary>
    Accepted,
    AlreadyAccepted,
    Invalid,
    Forbidden,
    Unavailable,
    Closed,
}

/// <summary>Kind of conversation.</summary>
public enum ConversationKind
{
    /// <summary>
    /// Holds the same three names as HostScopeKind in another order. Session is 0 here but 1 there,
    /// and Project is 2 here but 0 there. Casting the number from one enum to the other therefore
    /// maps Session to Project, so convert between them by name.
    /// </summary>
    Session,
    Worker,
    Project,
}

/// <summary>Kind of conversation message.</summary>
public enum ConversationMessageKind
{
    Notification,
    Question,
    Reply,
}

/// <summary>State of a conversation question.</summary>
public enum ConversationQuestionState
{
    /// <summary>
    /// Open is 0. Compared with HumanQuestionState, which ends at Dismissed, this enum adds
    /// TimedOut, Cancelled and RecipientUnavailable. Only Open and Answered share the same numbers
    /// (0 and 1) in both enums.
    /// </summary>
    Open,
    Answered,
    TimedOut,
    Cancelled,
    RecipientUnavailable,
}

/// <summary>Import durability result.</summary>
public enum CoreDataImportResult
{
    /// <summary>Identical import outcome; target remains open and ready.</summary>
    Kept,

    /// <summary>Import committed.</summary>
    Imported,
}

/// <summary>Storage opening evidence kind.</summary>
public enum CoreStoreEvidenceKind
{
    /// <summary>Unknown evidence kind.</summary>
    Unknown,

    /// <summary>Existing reusable pre-upgrade image.</summary>
    PreviousImageVerified,

    /// <summary>Legacy state shown to be unchanged.</summary>
    LegacyImageUnchanged,

    /// <summary>Provider committed its expected native data.</summary>
    Committed,

    /// <summary>The store opened as the expected writer.</summary>
    Opened,

    /// <summary>The Memory index was found current for the store.</summary>
    MemoryIndexFresh,

    /// <summary>The store carries another writer's receipt than the one expected.</summary>
    WriterReceiptMismatch,

    /// <summary>The store's identity was read before anything was written.</summary>
    StoreIdentityBeforeWrite,

    /// <summary>No store was opened yet.</summary>
    NotOpened,

    /// <summary>The opening was prepared on the existing image.</summary>
    Prepared,

    /// <summary>The Memory index build began on the store.</summary>
    MemoryIndexCommencing,
}

/// <summary>Whether desktop input was sent.</summary>
public enum DesktopInputState
{
    /// <summary>
    /// Three values rather than a bool: PossiblySent (1) sits between NotSent (0) and Sent (2), so
    /// a check for Sent alone does not cover PossiblySent.
    /// </summary>
    NotSent,
    PossiblySent,
    Sent,
}

/// <summary>Outcome of preparing a draft.</summary>
public enum DraftPreparationStatus
{
    /// <summary>
    /// Applied is 0, making it the default value; Conflict is 1 and Unavailable is 2.
    /// </summary>
    Applied,
    Conflict,
    Unavailable,
}

/// <summary>Why embeddings are unavailable.</summary>
public enum EmbeddingUnavailableReason
{
    /// <summary>
    /// NotConfigured is 0, the default value of this enum.
    /// </summary>
    NotConfigured,
    Loading,
    ModelChanged,
}

/// <summary>Host-interpreted encryption state directive.</summary>
public enum EncryptionDirective
{
    /// <summary>No encryption state is required.</summary>
    None,

    /// <summary>State must be encrypted.</summary>
    Encrypt,

    /// <summary>State must be unencrypted at rest.</summary>
    Decrypt,
}

/// <summary>Kind of file change.</summary>
public enum FileChangeKind
{
    /// <summary>
    /// RescanRequired is the last value (4) and shares the enum with the path-level kinds Changed,
    /// Created, Deleted and Renamed, so a switch over FileChangeKind needs a case for it as well.
    /// </summary>
    Changed,
    Created,
    Deleted,
    Renamed,
    RescanRequired,
}

/// <summary>Kind of file entry.</summary>
public enum FileEntryKind
{
    /// <summary>
    /// File is 0 here but 1 in FileInspectionKind, where Missing takes 0, and Directory is 1 here
    /// but 2 there. Casting one enum to the other shifts File and Directory by one and maps Other
    /// (2) onto Directory.
    /// </summary>
    File,
    Directory,
    Other,
}

/// <summary>Kind of an inspected path.</summary>
public enum FileInspectionKind
{
    /// <summary>
    /// Missing is 0, so a default FileInspectionKind reads as Missing; SymbolicLink has no
    /// counterpart in FileEntryKind.
    /// </summary>
    Missing,
    File,
    Directory,
    SymbolicLink,
    Other,
}

/// <summary>Outcome of a file operation.</summary>
public enum FileOperationOutcome
{
    /// <summary>
    /// Done is 0. MoveAsync, CopyAsync, SetModeAsync and MoveToTrashAsync on IFileScope return this
    /// type, so an occupied destination or a missing path comes back as the values
    /// DestinationExists and Missing.
    /// </summary>
    Done,
    DestinationExists,
    Missing,
}

/// <summary>Kind of watched path.</summary>
public enum FileWatchKind
{
    File,
    Directory,
}

/// <summary>State of a file watch.</summary>
public enum FileWatchState
{
    /// <summary>
    /// Watching is 0, the default; ScopeClosed (2) and Disposed (3) are values separate from
    /// Unavailable (1).
    /// </summary>
    Watching,
    Unavailable,
    ScopeClosed,
    Disposed,
}

/// <summary>Outcome of a form prompt.</summary>
public enum FormOutcome
{
    /// <summary>
    /// Accepted is 0, so an unassigned FormOutcome reads as Accepted rather than Cancelled.
    /// </summary>
    Accepted,
    Declined,
    Cancelled,
}

/// <summary>Kind of host scope.</summary>
public enum HostScopeKind
{
    /// <summary>
    /// Project is 0 here, whereas ConversationKind puts Session at 0, so the numeric values of
    /// these two enums do not line up.
    /// </summary>
    Project,
    Session,
    Worker,
}

/// <summary>Host upgrade error kind.</summary>
public enum HostUpgradeErrorKind
{
    /// <summary>
    /// Eleven values, from InvalidRequest at 0 through PlatformUnavailable at 10. Appending keeps
    /// the existing numbers, while inserting renumbers everything after the insertion point.
    /// </summary>
    InvalidRequest,
    Forbidden,
    UpgradePending,
    UpgradeNotApproved,
    UpgradeWrongOwner,
    InvalidHostCandidate,
    HostDrainUnconfirmed,
    UpgradeFailed,
    HostNotInstalled,
    StateUnavailable,
    PlatformUnavailable,
}

/// <summary>State of a question to a human.</summary>
public enum HumanQuestionState
{
    Open,
    Answered,
    Dismissed,
}

/// <summary>Registers agent turn context handlers.</summary>
public interface IAgentContextRegistry
{
    /// <summary>
    /// Registration is asynchronous and yields an IPluginRegistration, the same return type used by
    /// tool, command, composer and shell-item registration and by most subscriptions.
    /// </summary>
    ValueTask<IPluginRegistration> RegisterAsync(string handlerId, IAgentTurnContextHandler handler, CancellationToken cancellationToken = default);
}

/// <summary>Executes an agent tool.</summary>
public interface IAgentToolHandler
{
    /// <summary>
    /// Input arrives as an untyped JsonElement, so parsing and validating the tool's arguments fall
    /// to the handler. The token has no default here, unlike on the host service methods.
    /// </summary>
    ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken);
}

/// <summary>Applies context to an agent turn.</summary>
public interface IAgentTurnContextHandler
{
    /// <summary>
    /// Takes the AgentTurnContext and returns an AgentTurnContextResult; as on the other handler
    /// methods, the token is required.
    /// </summary>
    ValueTask<AgentTurnContextResult> ApplyAsync(AgentTurnContext turn, CancellationToken cancellationToken);
}

/// <summary>Inspects application artifacts.</summary>
public interface IApplicationArtifactInspector
{
    /// <summary>
    /// The inspector receives the IFileScope and IProcessAccess to use as arguments, so one
    /// inspector instance can serve different scopes on each call.
    /// </summary>
    Task<ApplicationArtifactInspection> InspectAsync(string path, IFileScope files, IProcessAccess processes, CancellationToken cancellationToken = default);
}

/// <summary>Observes background output availability.</summary>
public interface IBackgroundOutputObservation : IAsyncDisposable
{
    /// <summary>
    /// Pairs a one-off read of the current availability with SubscribeAsync below, whose callback
    /// receives the same BackgroundOutputAvailability type.
    /// </summary>
    Task<BackgroundOutputAvailability> GetAvailabilityAsync(CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> SubscribeAsync(Func<BackgroundOutputAvailability, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}

/// <summary>Observes background resources.</summary>
public interface IBackgroundResourceObservation : IAsyncDisposable
{
    /// <summary>
    /// The snapshot type (BackgroundResourceSetSnapshot) differs from the callback's
    /// BackgroundResourceChanged, so subscribers receive a different type than the snapshot read
    /// returns.
    /// </summary>
    Task<BackgroundResourceSetSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> SubscribeAsync(Func<BackgroundResourceChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}

/// <summary>Attachment to a background terminal.</summary>
public interface IBackgroundTerminalAttachment : IAsyncDisposable
{
    /// <summary>
    /// Identifies the attached background resource. The attachment exposes only input and resizing,
    /// with no output stream, unlike IPseudoTerminal.
    /// </summary>
    BackgroundResourceKey Key { get; }

    Stream Input { get; }

    Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default);
}

/// <summary>Background worker management.</summary>
public interface IBackgroundWorkers
{
    /// <summary>
    /// Returns an IConversationWorkers view bound to the given ConversationCommandSource. That view
    /// adds transcript reading, FinishAsync and RestoreAsync, and its ListAsync takes no query.
    /// </summary>
    IConversationWorkers ForConversation(ConversationCommandSource source);

    Task<WorkerOptionsSnapshot> ReadOptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The Guid returned here is the key that StopAsync, GetAsync, ContinueAsync and DeleteAsync
    /// take.
    /// </summary>
    Task<Guid> StartAsync(BackgroundWorkerRequest request, CancellationToken cancellationToken = default);

    Task<BackgroundWorkerSnapshot> StopAsync(Guid workerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// query defaults to null and is the only optional argument here besides the token.
    /// </summary>
    Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListAsync(BackgroundWorkerQuery? query = null, CancellationToken cancellationToken = default);

    Task<BackgroundWorkerSnapshot> GetAsync(Guid workerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// attachmentPaths is optional and defaults to null; the follow-up prompt text is required.
    /// </summary>
    Task ContinueAsync(Guid workerId, string prompt, IReadOnlyList<string>? attachmentPaths = null, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid workerId, CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> SubscribeAsync(Func<BackgroundWorkerEvent, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}

/// <summary>Command shell description.</summary>
public interface ICommandShell
{
    string Name { get; }

    string Instructions { get; }

    /// <summary>
    /// Returns a list of strings built from the single command string, for the shell identified by
    /// Name.
    /// </summary>
    IReadOnlyList<string> CommandLine(string command);
}

/// <summary>Source of composer commands.</summary>
public interface IComposerCommandSource
{
    ValueTask<ComposerCatalog> GetCatalogAsync(ComposerScope scope, CancellationToken cancellationToken);

    ValueTask<ComposerCompletion> CompleteAsync(ComposerCompletionRequest request, CancellationToken cancellationToken);

    ValueTask<ComposerInvocationResult> InvokeAsync(ComposerInvocation request, CancellationToken cancellationToken);
}

/// <summary>Workers visible to one conversation.</summary>
public interface IConversationWorkers
{
    Task<WorkerOptionsSnapshot> ReadOptionsAsync(CancellationToken cancellationToken = default);

    Task<Guid> StartAsync(BackgroundWorkerRequest request, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListAsync(CancellationToken cancellationToken = default);

    Task<BackgroundWorkerSnapshot> GetAsync(Guid workerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads one TranscriptPage of a worker's transcript into a TranscriptResult;
    /// IBackgroundWorkers has no counterpart to this method.
    /// </summary>
    Task<TranscriptResult> ReadTranscriptAsync(Guid workerId, TranscriptPage page, CancellationToken cancellationToken = default);

    Task<BackgroundWorkerSnapshot> StopAsync(Guid workerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other worker methods, finishing reports a ConversationCommandStatus, so outcomes
    /// such as Forbidden or Closed arrive as a return value.
    /// </summary>
    Task<ConversationCommandStatus> FinishAsync(Guid workerId, string response, CancellationToken cancellationToken = default);

    Task ContinueAsync(Guid workerId, string prompt, IReadOnlyList<string>? attachmentPaths = null, CancellationToken cancellationToken = default);

    Task<BackgroundWorkerSnapshot> RestoreAsync(Guid workerId, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid workerId, CancellationToken cancellationToken = default);
}

/// <summary>Provider data store.</summary>
public interface ICoreDataStore
{
    /// <summary>
    /// Format and FormatVersion identify the store's data layout as a name plus an integer version.
    /// </summary>
    string Format { get; }

    int FormatVersion { get; }

    /// <summary>
    /// Export writes to a Stream the caller supplies and reports a CoreDataStoreState.
    /// </summary>
    ValueTask<CoreDataStoreState> ExportAsync(Stream destination, CancellationToken cancellationToken = default);

    /// <summary>
    /// Callers branch on the returned CoreDataImportResult to tell the two import outcomes apart.
    /// </summary>
    ValueTask<CoreDataImportResult> ImportAsync(CoreDataHandoff handoff, CancellationToken cancellationToken = default);

    ValueTask OpenAsync(CancellationToken cancellationToken = default);
}

/// <summary>Data store with prepared opening.</summary>
public interface ICoreDataStoreOpening : ICoreDataStore
{
    /// <summary>
    /// Extends ICoreDataStore with a preparation step that returns CoreStoreOpeningEvidence for a
    /// CoreStoreOpeningContext, plus an OpeningReceipt property. CoreStoreEvidenceKind names the
    /// evidence kinds, including a mismatch with the expected writer's receipt.
    /// </summary>
    ValueTask<CoreStoreOpeningEvidence> PrepareOpeningAsync(CoreStoreOpeningContext context, CancellationToken cancellationToken = default);

    CoreStoreOpeningReceipt OpeningReceipt { get; }
}

/// <summary>Provider handoff.</summary>
public interface ICoreProviderHandoff
{
    /// <summary>
    /// Capture yields an ImmutableDictionary keyed by string with JsonElement values, so the
    /// captured handoff is a set of named JSON entries.
    /// </summary>
    ValueTask<ImmutableDictionary<string, JsonElement>> CaptureAsync(CoreHandoffContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// ReleaseAsync takes only the retiring flag and no cancellation token, so callers cannot
    /// cancel it.
    /// </summary>
    ValueTask ReleaseAsync(bool retiring);
}

/// <summary>Provider readiness.</summary>
public interface ICoreProviderReadiness
{
    ValueTask WaitUntilReadyAsync(CoreReadinessContext context, CancellationToken cancellationToken = default);
}

/// <summary>Host data directories.</summary>
public interface IDataStore
{
    /// <summary>
    /// Directories come back as path strings. The project lookup takes a Guid, and the conversation
    /// lookup takes a ConversationOwner.
    /// </summary>
    Task<string> GetProjectDirectoryAsync(Guid projectId, CancellationToken cancellationToken = default);

    Task<string> GetDirectoryAsync(ConversationOwner owner, CancellationToken cancellationToken = default);

    Task<string> GetUserDirectoryAsync(CancellationToken cancellationToken = default);

    Task<string> GetSharedTemporaryDirectoryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// HoldAsync registers an IDataStoreHolder, which exposes ReleaseAsync and ReopenAsync, and
    /// returns an IPluginRegistration.
    /// </summary>
    ValueTask<IPluginRegistration> HoldAsync(IDataStoreHolder holder, CancellationToken cancellationToken = default);
}

/// <summary>Holder of data store resources.</summary>
public interface IDataStoreHolder
{
    /// <summary>
    /// Both holder methods take a required token, like the other handler-side interfaces.
    /// </summary>
    ValueTask ReleaseAsync(CancellationToken cancellationToken);

    ValueTask ReopenAsync(CancellationToken cancellationToken);
}

/// <summary>Desktop control.</summary>
public interface IDesktopControl
{
    Task<DesktopApplication> FindAsync(string application, CancellationToken cancellationToken = default);

    /// <summary>
    /// Acting takes one DesktopAction and returns a DesktopObservation.
    /// </summary>
    Task<DesktopObservation> ActAsync(DesktopAction action, CancellationToken cancellationToken = default);
}

/// <summary>Opens addresses in an external browser.</summary>
public interface IExternalBrowser
{
    Task OpenAsync(Uri address, CancellationToken cancellationToken = default);
}

/// <summary>Access to file scopes.</summary>
public interface IFileAccess
{
    /// <summary>
    /// Four factories return an IFileScope: one each for a project, session or worker id, and one
    /// for the application, which takes no id.
    /// </summary>
    Task<IFileScope> ForProjectAsync(Guid projectId, CancellationToken cancellationToken = default);

    Task<IFileScope> ForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<IFileScope> ForWorkerAsync(Guid workerId, CancellationToken cancellationToken = default);

    Task<IFileScope> ForApplicationAsync(CancellationToken cancellationToken = default);
}

/// <summary>Scoped file operations.</summary>
public interface IFileScope
{
    Task<FileScopeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// GetInfoAsync returns a FileEntry, while InspectAsync returns a FileInspection whose kind
    /// enum also covers Missing and SymbolicLink.
    /// </summary>
    Task<FileEntry> GetInfoAsync(string path, CancellationToken cancellationToken = default);

    Task<FileInspection> InspectAsync(string path, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FileEntry>> ListAsync(string directory, CancellationToken cancellationToken = default);

    Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Two overloads accept content as a Stream or as ReadOnlyMemory&lt;byte&gt;; both take
    /// optional FileWriteOptions that default to null.
    /// </summary>
    Task WriteAsync(string path, Stream content, FileWriteOptions? options = null, CancellationToken cancellationToken = default);

    Task WriteAsync(string path, ReadOnlyMemory<byte> content, FileWriteOptions? options = null, CancellationToken cancellationToken = default);

    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default);

    Task<IFileWatch> WatchAsync(FileWatchRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a list of ConditionalFileWrite entries and returns one ConditionalWriteBatchResult for
    /// the whole batch.
    /// </summary>
    Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(IReadOnlyList<ConditionalFileWrite> writes, CancellationToken cancellationToken = default);

    Task<FileOperationOutcome> MoveAsync(string source, string destination, CancellationToken cancellationToken = default);

    Task<FileOperationOutcome> CopyAsync(string source, string destination, CancellationToken cancellationToken = default);

    /// <summary>
    /// The mode is a UnixFileMode value, and the result uses FileOperationOutcome, as the move,
    /// copy and trash operations do.
    /// </summary>
    Task<FileOperationOutcome> SetModeAsync(string path, UnixFileMode mode, CancellationToken cancellationToken = default);

    Task<FileOperationOutcome> MoveToTrashAsync(string path, CancellationToken cancellationToken = default);
}

/// <summary>File watch.</summary>
public interface IFileWatch : IAsyncDisposable
{
    Task<FileWatchSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> SubscribeAsync(Func<FileWatchChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}

/// <summary>Folder picker.</summary>
public interface IFolderPicker
{
    /// <summary>
    /// Takes only a title and no cancellation token.
    /// </summary>
    Task<string> PickFolderAsync(string title);
}

/// <summary>Reveals a folder.</summary>
public interface IFolderReveal
{
    Task RevealAsync(string path, CancellationToken cancellationToken = default);

    string ActionLabel { get; }
}

/// <summary>Host upgrades.</summary>
public interface IHostUpgrades
{
    /// <summary>
    /// Queueing returns a HostUpgradeReceipt, and AcknowledgeReadyAsync takes an upgrade Guid; both
    /// pass the ConversationCommandSource caller explicitly.
    /// </summary>
    Task<HostUpgradeReceipt> QueueAsync(ConversationCommandSource caller, HostUpgradeRequest request, CancellationToken cancellationToken = default);

    Task<HostUpgradeReceipt> AcknowledgeReadyAsync(ConversationCommandSource caller, Guid upgradeId, CancellationToken cancellationToken = default);
}

/// <summary>Message bus.</summary>
public interface IMessageBus
{
    /// <summary>
    /// retain defaults to false, and the payload is an untyped JsonElement.
    /// </summary>
    ValueTask PublishAsync(string topic, JsonElement payload, bool retain = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// The callback receives each matching message as a BusMessage.
    /// </summary>
    ValueTask<IPluginRegistration> SubscribeAsync(string topicFilter, Func<BusMessage, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}

/// <summary>Model catalog.</summary>
public interface IModelCatalog
{
    Task<IReadOnlyList<ModelChoice>> ListAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default);
}

/// <summary>Notifier.</summary>
public interface INotifier
{
    Task<NotificationResult> NotifyAsync(Notification notification, CancellationToken cancellationToken = default);
}

/// <summary>Open contract enumeration.</summary>
public interface IOpenEnumeration<TSelf> : IEquatable<TSelf> where TSelf : struct, IOpenEnumeration<TSelf>
{
    /// <summary>Persisted value.</summary>
    string Value { get; }

    /// <summary>Whether Core knows the value.</summary>
    bool IsKnown { get; }

    /// <summary>Known values.</summary>
    static abstract IReadOnlyList<TSelf> Known { get; }

    /// <summary>Parses a value.</summary>
    /// <param name="value">Persisted value.</param>
    static abstract TSelf Parse(string value);
}

/// <summary>Platform path rules.</summary>
public interface IPathRules
{
    /// <summary>
    /// None of these members is asynchronous or takes a cancellation token.
    /// </summary>
    bool UsesDriveLetters { get; }

    string ExecutableSuffix { get; }

    bool IsValidComponent(string component);

    bool IsExecutableFile(string path);

    /// <summary>
    /// Resolve, ResolveEntry and Parent each take an absolute path string and return a string.
    /// </summary>
    string Resolve(string absolutePath);

    string ResolveEntry(string absolutePath);

    string Parent(string absolutePath);

    IReadOnlyList<string> SystemFolders { get; }

    IReadOnlyList<string> VolumeFolders { get; }
}

/// <summary>Plugin command handler.</summary>
public interface IPluginCommandHandler
{
    ValueTask<CommandResult> ExecuteAsync(CommandInvocation request, CancellationToken cancellationToken);
}

/// <summary>Plugin commands.</summary>
public interface IPluginCommands
{
    ValueTask<IPluginRegistration> RegisterAsync(string commandId, IPluginCommandHandler handler, CancellationToken cancellationToken = default);

    Task<CommandResult> InvokeAsync(CommandInvocation request, CancellationToken cancellationToken = default);
}

/// <summary>Plugin composer sources.</summary>
public interface IPluginComposer
{
    ValueTask<IPluginRegistration> RegisterSourceAsync(string namespaceId, IComposerCommandSource handler, CancellationToken cancellationToken = default);
}

/// <summary>Host-interpreted plugin encryption.</summary>
public interface IPluginEncryption
{
    /// <summary>
    /// The key's type comes from the Taldenix.Encryption namespace, not from this SDK.
    /// </summary>
    Taldenix.Encryption.StoreKey Key { get; }

    /// <summary>
    /// Directive is read alongside Key. ReportAsync sends back a PluginEncryptionState with an
    /// optional failureCategory that defaults to null.
    /// </summary>
    EncryptionDirective Directive { get; }

    ValueTask ReportAsync(PluginEncryptionState state, string? failureCategory = null, CancellationToken cancellationToken = default);
}

/// <summary>Plugin inference.</summary>
public interface IPluginInference
{
    /// <summary>
    /// RunTurnAsync names the connection by a string id.
    /// </summary>
    Task<PluginTurnResult> RunTurnAsync(string connectionId, PluginTurnRequest request, CancellationToken cancellationToken = default);

    Task<EmbeddingModelInfo> GetEmbeddingModelAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// EmbedAsync takes the EmbeddingModelInfo the caller expects alongside the request. The change
    /// subscription's callback carries no payload, so a subscriber learns the new model by calling
    /// GetEmbeddingModelAsync again.
    /// </summary>
    Task<EmbeddingVectors> EmbedAsync(Inference.EmbeddingRequest request, EmbeddingModelInfo expectedModel, CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> SubscribeEmbeddingModelChangedAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);
}

/// <summary>Plugin shell items.</summary>
public interface IPluginShellItems
{
    /// <summary>
    /// Menu and tray items share the ShellItem type, and each addition yields its own
    /// IPluginRegistration.
    /// </summary>
    ValueTask<IPluginRegistration> AddMenuItemAsync(ShellItem item, CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> AddTrayItemAsync(ShellItem item, CancellationToken cancellationToken = default);
}

/// <summary>Plugin tool registry.</summary>
public interface IPluginToolRegistry
{
    ValueTask<IPluginRegistration> RegisterAsync(string toolId, IAgentToolHandler handler, CancellationToken cancellationToken = default);

    /// <summary>
    /// RegisterSourceAsync returns an IPluginToolSourceRegistration, which extends
    /// IPluginRegistration and IAsyncDisposable and adds publishing, removal and logging for the
    /// source.
    /// </summary>
    ValueTask<IPluginToolSourceRegistration> RegisterSourceAsync(string sourceId, CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> RegisterHelpAsync(string sourceId, string groupName, string helpJson, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ToolSourceDisabledEntry>> ListDisabledSourcesAsync(string sourceId, CancellationToken cancellationToken = default);

    ValueTask<IPluginRegistration> SubscribeDisabledSourcesAsync(string sourceId, Func<ToolSourceDisabledChanged, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enabling is addressed by source id, control key and project id together.
    /// </summary>
    Task SetSourceEnabledAsync(string sourceId, string controlKey, Guid projectId, bool enabled, CancellationToken cancellationToken = default);
}

/// <summary>Registered tool source.</summary>
public interface IPluginToolSourceRegistration : IPluginRegistration, IAsyncDisposable
{
    /// <summary>
    /// Removal is by sourceKey for sources and by controlKey for groups, and log entries are
    /// appended per sourceKey as a list.
    /// </summary>
    ValueTask PublishAsync(ToolSourceSnapshot snapshot, CancellationToken cancellationToken = default);

    ValueTask RemoveAsync(string sourceKey, CancellationToken cancellationToken = default);

    ValueTask PublishGroupAsync(ToolSourceGroupSnapshot group, CancellationToken cancellationToken = default);

    ValueTask RemoveGroupAsync(string controlKey, CancellationToken cancellationToken = default);

    ValueTask AppendLogAsync(string sourceKey, IReadOnlyList<ToolSourceLogEntry> entries, CancellationToken cancellationToken = default);
}

/// <summary>Process access.</summary>
public interface IProcessAccess
{
    ProcessCapabilities Capabilities { get; }

    /// <summary>
    /// StartAsync returns a live IProcessSession, while RunAsync returns a ProcessRunResult.
    /// </summary>
    Task<IProcessSession> StartAsync(ProcessStartRequest request, CancellationToken cancellationToken = default);

    Task<ProcessRunResult> RunAsync(ProcessRunRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Running process session.</summary>
public interface IProcessSession : IAsyncDisposable
{
    Task<ProcessSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The session exposes three standard streams plus a Terminal of type IPseudoTerminal, which
    /// has its own Input and Output.
    /// </summary>
    Stream StandardInput { get; }

    Stream StandardOutput { get; }

    Stream StandardError { get; }

    IPseudoTerminal Terminal { get; }

    Task<ProcessExit> WaitForExitAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// There are two stop methods, RequestStopAsync and ForceStopAsync; WaitForExitAsync returns
    /// the ProcessExit.
    /// </summary>
    Task RequestStopAsync(CancellationToken cancellationToken = default);

    Task ForceStopAsync(CancellationToken cancellationToken = default);
}

/// <summary>User prompts.</summary>
public interface IPrompts
{
    /// <summary>
    /// ShowUrlActionAsync returns an IUrlActionPromptLease, while the other prompts return a result
    /// type; EnterPasswordAsync returns the string directly.
    /// </summary>
    Task<IUrlActionPromptLease> ShowUrlActionAsync(UrlActionPrompt prompt, CancellationToken cancellationToken = default);

    Task<ConfirmResult> ConfirmAsync(ConfirmPrompt prompt, CancellationToken cancellationToken = default);

    Task<AskResult> AskAsync(AskPrompt prompt, CancellationToken cancellationToken = default);

    Task<FormResult> AskFormAsync(FormPrompt prompt, CancellationToken cancellationToken = default);

    Task<SecretResult> EnterSecretAsync(SecretPrompt prompt, CancellationToken cancellationToken = default);

    Task<string> EnterPasswordAsync(PasswordPrompt prompt, CancellationToken cancellationToken = default);

    Task<ConsentResult> RequestConsentAsync(ConsentPrompt prompt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Consent is observed, revoked and recorded per ConsentSubject, and revoke and record both
    /// return a ConsentState.
    /// </summary>
    Task<IConsentObservation> ObserveConsentAsync(ConsentSubject subject, CancellationToken cancellationToken = default);

    Task<ConsentState> RevokeConsentAsync(ConsentSubject subject, CancellationToken cancellationToken = default);

    Task<ConsentState> RecordConsentAsync(ConsentSubject subject, bool granted, CancellationToken cancellationToken = default);
}

/// <summary>Pseudo terminal.</summary>
public interface IPseudoTerminal
{
    /// <summary>
    /// Input and Output are separate streams, and resizing takes a TerminalSize, as on
    /// IBackgroundTerminalAttachment.
    /// </summary>
    Stream Input { get; }

    Stream Output { get; }

    Task ResizeAsync(TerminalSize size, CancellationToken cancellationToken = default);
}
