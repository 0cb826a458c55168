namespace Taldenix.Agent.Sdk;

// The SDK's closed enumerations, each with the members its callers use.

/// <summary>Severity of a toast shown by the host.</summary>
public enum ToastLevel { Info, Success, Warning, Error, Default }

/// <summary>Outcome of a system notification.</summary>
public enum NotificationStatus { Posted, Dispatched, Delivered, Denied, Failed, Unavailable, Unsupported }

/// <summary>Final state of an interactive prompt.</summary>
public enum PromptStatus { Completed, Answered, Confirmed }

/// <summary>State of a URL-action prompt.</summary>
public enum UrlPromptState { Pending, Completed, Failed, OpenedElsewhere }

/// <summary>Action offered or taken on a URL-action prompt.</summary>
public enum UrlPromptAction { Open, OpenBrowser, OpenDevice, LaunchUri, Copy, Done, Cancel, Retry, SignIn, SignOut, OpenedElsewhere }

/// <summary>Outcome of stopping a session.</summary>
public enum SessionStopStatus { Stopped, AlreadyStopped }

/// <summary>Outcome of a compaction request.</summary>
public enum SessionCompactionStatus { Applied, Deferred, Busy, Unsupported, Failed, Undetermined }

/// <summary>Outcome of steering a running turn.</summary>
public enum SteerStatus { Accepted, Started, Transferred, NoTurn, NoActiveTurn, TurnRejected, NotAcknowledged, UnknownOutcome, Closed, Unavailable, Unsupported, Failed }

/// <summary>Why a session workspace request failed.</summary>
public enum SessionWorkspaceFailure { Failed, InvalidInput, Missing, Denied, Unavailable, Unsupported }

/// <summary>The effect a tool has on its surroundings.</summary>
public enum ToolEffect { None, Read, ReadOnly, ReadFiles, FileSystemRead, ConfigurationRead, Inspect, Observe, Write, Writes, ReadWrite, LocalWrite, ExternalWrite, FilesystemModifying, WorkspaceMutation, Executes, Process, Interacts, Net, AskOnce }

/// <summary>Which part of a large tool output is kept.</summary>
public enum ToolOutputKeep { None, Start, End, Tail, Latest, New, Partial, Paged, SmallResult, Always, DisplayMask }

/// <summary>Who a piece of tool content is meant for.</summary>
public enum ToolContentAudience { None, Model, User }

/// <summary>Kind of binary tool content.</summary>
public enum ToolBinaryKind { Image, Audio, Video, Document, Common }

/// <summary>Why rich tool content was withheld or degraded.</summary>
public enum ToolContentLimitation { Invalid }

/// <summary>What happened to a tool call.</summary>
public enum ToolExecutionDisposition { None, Completed, CompletedInvalid, Continue, Refused, Rejected, ApprovalRequired, NotExecuted, Unattempted, Canceled, TimedOut, Faulted, Failure, EffectsMayHaveOccurred }

/// <summary>Whether an operation is supported here.</summary>
public enum OperationSupport { Unknown, Supported, Available, Unsupported, Unavailable }

/// <summary>How a background worker's outcome is delivered.</summary>
public enum WorkerOutcomeDelivery { None, Pending, Withheld, Completion, Prompt, Conversation, OriginQueue, OriginatingSession, InApp }

/// <summary>Lifecycle state of a session or worker.</summary>
public enum SessionStatus { Unknown, Idle, Ready, Open, Active, Running, Working, Turning, Busy, Pending, Queued, Initializing, Initialized, Preparing, Starting, StartingUp, Activating, Waiting, Awaiting, WaitingForParent, WaitingForNotification, Attention, Blocked, Backoff, Paused, Suspended, Interrupted, Resumable, Closing, Stopping, Stopped, Finished, Aborted, Failed, Archived }

/// <summary>How an input run ended.</summary>
public enum InputRunOutcome { Completed, Succeeded, Completing, Consumed, Cancelled, Interrupted, Stopped, Failed, Error }

/// <summary>How a held prompt is resolved.</summary>
public enum PromptResolution { Inject, Retry, RetryRequested, Discard, Discarded, Edited, ClearAttachments, ResubmitWithoutQuestion, ConfirmAccepted, ConfirmRejected, ConfirmedAccepted, ConfirmedRejected }

/// <summary>Tone of a tool-source status or fact.</summary>
public enum ToolSourceTone { Neutral, Positive, Warning, Negative }

/// <summary>Lifecycle state of a tool source.</summary>
public enum ToolSourceState { Idle, Loading, Ready, Available, Offering, Complete, Failed }

/// <summary>Where a tool source lives.</summary>
public enum ToolSourceScopeKind { Global, Platform, Host, Agent, ProjectScoped, ConversationOwned }

/// <summary>Level of a tool-source log line.</summary>
public enum ToolSourceLogLevel { Trace, Debug, Info, Information, Warning, Warn, Error }

/// <summary>Encryption state of a plugin's data.</summary>
public enum PluginEncryptionState { Decrypted, Encrypted, Decrypting, Failed }

/// <summary>Account operation in progress.</summary>
public enum PluginAccountOperation { SigningIn, SigningOut }

/// <summary>Value type of a setting.</summary>
public enum SettingValueType { String, Boolean, Integer, Number, Choice, ChoiceList, StringList, List, OrderedList, Set, Secret, Model, ModelChoice, ModelList, Structured, StructuredList, Group, CredentialAccounts }

/// <summary>Where a setting can be set.</summary>
public enum SettingScope { User, Project, UserAndProject, Both, Global }

/// <summary>Unit shown beside a numeric setting.</summary>
public enum SettingUnit { Bytes, Megabytes, Seconds, Minutes, Tokens, Characters, Percent, Rounds }

/// <summary>Layer a setting value came from.</summary>
public enum SettingSourceLevel { User, Project }

/// <summary>Kind of a tool's primary input.</summary>
/// <remarks>
/// Guess and Query are the names the host's pointer check (PrimaryInputPointers) gives the two kinds a tool may
/// declare, which the manifest reader reads as "path" and "command"; Raw is the shell's command input.
/// </remarks>
public enum PrimaryInputKind { Text, Path, File, Filesystem, AccessPath, Command, Preview, RawJson, JsonInput, Raw = Command, Guess = Path, Query = Command }

/// <summary>How a process's input and output are connected.</summary>
public enum ProcessIoMode { None, Redirected, ReadOnlyRedirected, RedirectedPipe, Pipes, PseudoTerminal, PseudoConsole, Terminal, InteractiveTerminal, NoWindow }

/// <summary>Lifecycle state of a process.</summary>
public enum ProcessState { Starting, Running, Stopping, Exited }

/// <summary>How much of a process's output is retained.</summary>
public enum ProcessOutputRetention { None, Disabled, LiveOnly, Stream, Diagnostic, StandardOutputHeadAndTail }

/// <summary>Permission mode of a project or session.</summary>
public enum PermissionMode { Default, Ask, Auto, AutoApprove, Plan, ReadOnly, ReadOnlyReview, Review, ReadWrite, ApprovedWrite, WorkspaceWrite, Workspace, Bounded, Supervised, Guided, Builder, Code, Full, FullAccess, BypassPermissions, Untracked, None }

/// <summary>Severity of a prompt projection issue.</summary>
public enum PromptProjectionSeverity { Info, Warning, Error, Unsupported, Blocked, Blocking }

/// <summary>State of a queued prompt.</summary>
public enum PromptState { Pending, Queued, Claimed, Sending, Processing, Inserted, HeldForEdit, AwaitingRetry, RetryingAtWill, DeliveredAmbiguous, Uncertain, Cancelled }

/// <summary>State of a pending session policy change.</summary>
public enum PolicyChangeState { NoChange, Pending, SwitchingAfterStop, ScopeRestricting }

/// <summary>Kind of change in a roster.</summary>
public enum RosterChangeKind { Added, Updated, Removed, Deleted }

/// <summary>Outcome of a structured settings change.</summary>
public enum StructuredChangeStatus { Applied, Accepted, Changed, Written, Succeeded, Conflict, Invalid }

/// <summary>Layer a structured setting comes from.</summary>
public enum StructuredOriginKind { User, Project, Global, UserLayer, ProjectLayer }

/// <summary>How complete a usage figure is.</summary>
public enum UsageCoverage { Complete, Partial, Unavailable }

/// <summary>How a worker gets its workspace.</summary>
public enum WorkerWorkspaceStrategy { None, ExistingDirectory, Worktree, ManagedWorktree }

/// <summary>Progress of a worker's workspace acquisition.</summary>
public enum WorkerWorkspaceAcquisitionState { NotStarted, NotApplicable, Planned, Pending, Preparing, Starting, Attempting, Acquiring, Claimed, Acquired, Ready, Confirmed, NotConfirmed, Unresolved }

/// <summary>Cleanup state of a worker's workspace.</summary>
public enum WorkerWorkspaceCleanupState { NotPlanned, Retained, Removed, NotConfirmed, Failed }

/// <summary>Format of a string form field.</summary>
public enum StringFormFormat { Email, Uri, Date, DateTime }
