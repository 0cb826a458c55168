using System.Text.Json;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Administration reached through the host; each call acts on host state rather than the plugin's
/// own.
/// </summary>
public interface IHostAdministration
{
    /// <summary>
    /// Every plugin the host knows of, as the Plugins page lists them.
    /// </summary>
    Task<IReadOnlyList<AdminPlugin>> ReadPluginsAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Turns one plugin on or off by its id.
    /// </summary>
    Task SetPluginEnabledAsync( string pluginId, bool enabled,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Settings pages, one per owner, with the values in force.
    /// </summary>
    Task<IReadOnlyList<AdminSettingsPage>> ReadSettingsAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Sets one setting; a null projectId aims at the all-projects value rather than one project's
    /// copy.
    /// </summary>
    Task SetSettingAsync( string ownerId, Guid? projectId,
        string settingKey, System.Text.Json.JsonElement value,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Changes one row inside a plugin's own JSON list setting, owned by the plugin that
    /// declared it; the value is read as the plugin in the named project, where pair values
    /// belong to that project's saved list rather than the all-projects copy. Absent value
    /// removes, present value and null key add or replace, expected hash per key refuses a
    /// stale copy. Before and after happen inside the host's atomic change, no outward work.
    /// Returns the row's identity as it left the host.
    /// </summary>
    Task<string> SetSettingItemAsync( string ownerId, Guid? projectId,
        string settingKey, string originKind, string originSourceId,
        string itemKey, JsonElement? value, string expectedHash,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// The repository entries saved for one project.
    /// </summary>
    Task<IReadOnlyList<string>> ReadWorkspaceRepositoriesAsync(
        Guid projectId, CancellationToken cancellationToken = default );

    /// <summary>
    /// Checks candidate entries against folders before saving, so problems show without anything
    /// being written.
    /// </summary>
    Task<IReadOnlyList<WorkspaceRepositoryCheck>> CheckWorkspaceRepositoriesAsync(
        IReadOnlyList<string> entries, IReadOnlyList<string> folders,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Replaces the project's saved entries with exactly this list.
    /// </summary>
    Task SaveWorkspaceRepositoriesAsync( Guid projectId, IReadOnlyList<string> entries,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Stores a secret under its owner and key, apart from ordinary settings.
    /// </summary>
    Task SetSecretAsync( string ownerId, string secretKey, string value,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Every provider the host offers connections for, its own and every cataloged
    /// plugin provider verified or not, with its setup fields and actions in order.
    /// </summary>
    Task<IReadOnlyList<ConnectionProviderView>> ListConnectionProvidersAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Opens a draft to set one connection up: blank to add under that provider, or the
    /// provider that already owns <paramref name="connectionId"/> to revise it. The draft
    /// holds the values in force and is only saved on <see cref="SaveConnectionDraftAsync"/>;
    /// until then its first action reading shows through <see cref="ReadConnectionDraftAsync"/>.
    /// </summary>
    Task<ConnectionDraftView> OpenConnectionDraftAsync( string providerId, string connectionId,
        CancellationToken cancellationToken = default );

    /// <summary>The draft's working state since <see cref="OpenConnectionDraftAsync"/> or its last change.</summary>
    Task<ConnectionDraftView> ReadConnectionDraftAsync( Guid draftId,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Changes one setup field on the draft; a field the current state hides is refused,
    /// and no action is run. The returned state is the working one; it is not pushed to
    /// the dialog that made the change.
    /// </summary>
    Task<ConnectionDraftView> SetConnectionDraftFieldAsync( Guid draftId, ConnectionFieldValue value,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Runs one of the draft's own actions on its working fields; whatever came back from
    /// it rides the state the action left the draft in.
    /// </summary>
    Task<ConnectionDraftView> RunConnectionDraftActionAsync( Guid draftId, string actionId,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Saves the draft's working state and closes it. A provider needing validation first
    /// refuses and leaves the draft open to say so. Returns the connection's id.
    /// </summary>
    Task<string> SaveConnectionDraftAsync( Guid draftId,
        CancellationToken cancellationToken = default );

    /// <summary>Closes a draft without saving; closing one that is gone is not an error.</summary>
    Task CloseConnectionDraftAsync( Guid draftId,
        CancellationToken cancellationToken = default );

    /// <summary>Removes a connection and forgets its credentials; the engine setting moves off it.</summary>
    Task RemoveConnectionAsync( string connectionId, CancellationToken cancellationToken = default );

    /// <summary>
    /// The host install's action name as the update feed sends it, for the feed request. Carried by
    /// the administration contract rather than the host's resources.
    /// </summary>
    string HostInstallActionName { get; }

    /// <summary>
    /// Asks the update service to replace this host install with the scratch copy at
    /// <paramref name="candidatePath"/>, naming it so the settled status can be seen. Normally
    /// refused while this process is running against a client-server database, which the host's
    /// own closure brings about; <paramref name="cancellationToken"/> cancelling is that
    /// closure, and refusals name a missing trigger or in-flight work rather than the database.
    /// </summary>
    Task<HostUpgradeReceipt> QueueRemoteHostInstallAsync( Guid sessionId, string candidatePath,
        string updateId, CancellationToken cancellationToken = default );

    /// <summary>
    /// The later in-flight install's current state by name, failure included; a plain
    /// none-in-flight is the success outcome reaching the reporter's own exit.
    /// </summary>
    Task<HostInstallStatus> ReadHostInstallAsync( CancellationToken cancellationToken = default );
    /// <summary>
    /// Writes the installed host into an archive at archivePath.
    /// </summary>
    Task PackInstalledHostAsync( string archivePath, CancellationToken cancellationToken = default );
    /// <summary>
    /// Unpacks a host archive into bundlePath.
    /// </summary>
    Task UnpackHostAsync( string archivePath, string bundlePath,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Installs the plugin whose package file the caller names as an install request, returning a receipt whose
    /// action is the one to run when a restart makes the host current. Refusals <c>ConversationCommandSource</c> explicitly,
    /// before any file is read.
    /// </summary>
    Task<PluginInstallReceipt> InstallPluginAsync( Taldenix.Agent.Sdk.ConversationCommandSource caller,
        PluginInstallRequest request, CancellationToken cancellationToken = default );

    /// <summary>
    /// Clears the recovery state left by one install, by the receipt's identity; returns normally whether this released it or
    /// it was already gone, so a packaged tool may call it from its install action without accounting for either.
    /// </summary>
    Task ReleasePluginInstallAsync( Taldenix.Agent.Sdk.ConversationCommandSource caller,
        Guid installId, CancellationToken cancellationToken = default );

    /// <summary>
    /// The themes on offer and which one is in use.
    /// </summary>
    Task<ThemeChoices> ReadThemesAsync( CancellationToken cancellationToken = default );
    /// <summary>
    /// Switches to the theme named by its key.
    /// </summary>
    Task UseThemeAsync( string key, CancellationToken cancellationToken = default );
    /// <summary>
    /// Adds a theme from a file; the returned change says what the choices became.
    /// </summary>
    Task<ThemeChange> ImportThemeAsync( string path, CancellationToken cancellationToken = default );
    /// <summary>
    /// Removes a theme by key and reports the choices left.
    /// </summary>
    Task<ThemeChange> DeleteThemeAsync( string key, CancellationToken cancellationToken = default );
    /// <summary>
    /// Typography arrives as a JSON string for the host to read.
    /// </summary>
    Task SetTypographyAsync( string json, CancellationToken cancellationToken = default );

    /// <summary>
    /// Embedding-vector generators the host offers right now; the settings page's engine choices.
    /// </summary>
    Task<IReadOnlyList<EmbeddingEngineChoice>> ReadEmbeddingEnginesAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Asks that one connection become the vector generation engine, refusing a connection whose
    /// provider plugin isn't loaded or doesn't support generating vector embeddings.
    /// </summary>
    Task SetEmbeddingEngineAsync( string connectionId, CancellationToken cancellationToken = default );

    /// <summary>
    /// Actions the host refuses to run, each with its matching rule and hash for later changes.
    /// </summary>
    Task<IReadOnlyList<BlockedAction>> ReadBlockedActionsAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Replaces one blocked action's matching rule, refusing when its version has moved on since the
    /// administration read it, which arrives as a conflict rather than as the codes passing the matcher.
    /// </summary>
    Task<string> ChangeBlockedActionAsync( string id, BlockedActionRule rule,
        string expectedHash, CancellationToken cancellationToken = default );

    /// <summary>
    /// Tool sources visible for one project, or across all when projectId is null.
    /// </summary>
    Task<IReadOnlyList<ToolSourceView>> ReadToolSourcesAsync( Guid? projectId,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Switches one tool source on or off.
    /// </summary>
    Task SetToolSourceEnabledAsync( ToolSourceSwitchRef target, bool enabled,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Runs one of a tool source's own actions, scoped to a project when given.
    /// </summary>
    Task<CommandResult> RunToolSourceActionAsync( ToolSourceActionRef action, Guid? projectId,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Reads server log lines from <paramref name="afterSequence"/> on, following
    /// the source switched over; eleven earlier lines ride along on an opening read.
    /// </summary>
    Task<ToolSourceLogView> ReadToolSourceLogAsync( string pluginId, string sourceId,
        string sourceKey, long afterSequence,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Calls changed on every auth server snapshot; disposing the result stops the calls.
    /// </summary>
    ValueTask<IAsyncDisposable> WatchAuthServerAsync(
        Func<AuthServerSnapshot, CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// One current snapshot, carrying the revision ActOnAuthServerAccountAsync checks.
    /// </summary>
    Task<AuthServerSnapshot> ReadAuthServerAsync(
        CancellationToken cancellationToken = default );

    /// <summary>Revokes or reinstates one account, by the id its snapshot carried.</summary>
    Task<string> ActOnAuthServerAccountAsync( string accountId, string action,
        long expectedRevision, CancellationToken cancellationToken = default );

    /// <summary>
    /// Accounts a plugin holds, for one project or all when projectId is null.
    /// </summary>
    Task<IReadOnlyList<PluginAccountView>> ReadPluginAccountsAsync(
        string pluginId, Guid? projectId, CancellationToken cancellationToken = default );

    /// <summary>
    /// Calls changed with the full account list on each change; disposing stops it.
    /// </summary>
    ValueTask<IAsyncDisposable> WatchPluginAccountsAsync( string pluginId, Guid? projectId,
        Func<IReadOnlyList<PluginAccountView>, CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Sign-in runs through the presenter, which shows whatever the person must act on.
    /// </summary>
    Task SignInPluginAccountAsync( string pluginId, string key, Guid? projectId,
        IAuthorizationPresenter presenter, CancellationToken cancellationToken = default );

    /// <summary>
    /// Signs one account out by plugin and key.
    /// </summary>
    Task SignOutPluginAccountAsync( string pluginId, string key, Guid? projectId,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Every known plugin with its candidate versions and load state.
    /// </summary>
    Task<PluginCatalogView> ReadPluginCatalogAsync( CancellationToken cancellationToken = default );

    /// <summary>
    /// Only choices the Plugins page resolves do work; a manual choice on a plugin already loaded
    /// reports plainly that a version choice is what takes effect, and the core role page says the
    /// same. Load failures stay visible in the catalog and are never named active.
    /// </summary>
    Task SelectPluginVersionAsync( string pluginId, CandidateSelection selection,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Marks or unmarks a candidate as the one to fall back to.
    /// </summary>
    Task SetFallbackCandidateAsync( CandidateKey candidate, bool fallback,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Tries loading a candidate again after it failed.
    /// </summary>
    Task RetryPluginAsync( CandidateKey candidate, CancellationToken cancellationToken = default );

    /// <summary>Adds a local archive and over changed sources; names its accepted id on first success.</summary>
    Task<PluginImportView> ImportPluginAsync( string archivePath,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Forgets one source, with every file its plugin and settings hold across profiles (unless an archive still backs it);
    /// refusals write nothing and name the conversations and projects that would wake up with gaps, and would reference
    /// and remove each accepted release required by another plugin at this app version and every installed app plugin's tools
    /// first (a review's body clears the reference instead).
    /// </summary>
    Task RemovePluginSourceAsync( PluginRemoval removal,
        CancellationToken cancellationToken = default );

    /// <summary>Forgets a candidate whose package is gone, answering files missing instead of can't load.</summary>
    Task ForgetMissingPluginAsync( CandidateKey candidate, CancellationToken cancellationToken = default );

    /// <summary>Empties the load log from soft reset, store read or items flagged; files already named stay listed.</summary>
    Task ClearPluginLoadLogAsync( CancellationToken cancellationToken = default );

    /// <summary>
    /// Every saved plugin profile.
    /// </summary>
    Task<IReadOnlyList<PluginProfileView>> ListPluginProfilesAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Creates a profile from a name and its entries.
    /// </summary>
    Task<PluginProfileView> CreatePluginProfileAsync( string name, IReadOnlyList<PluginProfileEntry> entries,
        CancellationToken cancellationToken = default );

    /// <summary>Absent timeout keeps time out; absent sounds keeps sounds; stale revision names its refusal.</summary>
    Task<PluginProfileView> UpdatePluginProfileAsync( PluginProfileUpdate update,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// expectedRevision refuses the delete when the profile changed since it was read.
    /// </summary>
    Task DeletePluginProfileAsync( Guid profileId, long expectedRevision,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Further closure work belongs to commands handling close, not preferences. Settings and
    /// the same names on older databases must not invent a close-time command.
    /// </summary>
    Task<PluginProfileApplyView> ApplyPluginProfileAsync(
        Guid profileId, long expectedRevision,
        CancellationToken cancellationToken = default );

    /// <summary>Only durable accepted choices replace a restart-required marker; pending lookups report current locally observed candidates.</summary>
    Task<Guid?> SwitchCoreRoleAsync( string roleId, CandidateKey candidate,
        CancellationToken cancellationToken = default );

    /// <summary>The durable closing command requests clean closure; old near-miss text remains unstable.</summary>
    Task RestartAsync( string reason, CancellationToken cancellationToken = default );
}

/// <summary>
/// Where one plugin install stands; Refused and Failed are both end states.
/// </summary>
public enum PluginInstallState
{
    /// <summary>
    /// The install is underway now.
    /// </summary>
    Running,
    /// <summary>
    /// Accepted, with its action held until a restart makes the host current.
    /// </summary>
    WaitingForRun,
    Installed,
    Refused,
    Failed
}

/// <summary>
/// Builds the host for a session under a named action.
/// </summary>
public interface IHostBuilds
{
    /// <summary>
    /// No default token here, so the caller must always pass one.
    /// </summary>
    Task<HostBuildResult> BuildAsync( Guid sessionId, string actionName,
        CancellationToken cancellationToken );
}

/// <summary>
/// Read-only views of what the host has done, for diagnostics pages.
/// </summary>
public interface IHostDiagnostics
{
    /// <summary>
    /// Inference usage, one row per entry the host recorded.
    /// </summary>
    Task<IReadOnlyList<InferenceUsageRow>> ReadInferenceUsageAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Message topics the host routes.
    /// </summary>
    Task<IReadOnlyList<MessageTopicView>> ReadMessageTopicsAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// What the About page shows.
    /// </summary>
    Task<AboutView> ReadAboutAsync( CancellationToken cancellationToken = default );

    /// <summary>
    /// Diagnostics limited to the named plugins.
    /// </summary>
    Task<PluginDiagnosticSnapshot> ReadPluginsAsync( IReadOnlyList<string>? pluginIds = null,
        CancellationToken cancellationToken = default );

    /// <summary>One log page the caller may see; absent session fails instead of scanning every log; timestamps are UTC strings.</summary>
    Task<LogDiagnosticPage> ReadLogsAsync( ConversationOwner caller,
        LogDiagnosticQuery query, CancellationToken cancellationToken = default );

    /// <summary>
    /// Past runs of the application.
    /// </summary>
    Task<ApplicationRunsDiagnostic> ReadApplicationRunsAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Crash reports on disk, listed without their contents.
    /// </summary>
    Task<CrashReportList> ReadCrashReportsAsync(
        CancellationToken cancellationToken = default );

    /// <summary>
    /// One page of a crash report, at most maxBytes; pass the cursor a page returned to read on.
    /// </summary>
    Task<CrashReportPage> ReadCrashReportAsync( string path, int maxBytes, string cursor,
        CancellationToken cancellationToken = default );

    /// <summary>
    /// Facts about the running application.
    /// </summary>
    Task<ApplicationInfo> ReadApplicationAsync(
        CancellationToken cancellationToken = default );
}

/// <summary>
/// The host's single record of what the input supplied, for every consumer to read
/// rather than draw one of its own apart.
/// </summary>
public enum RunInputSource
{
    /// <summary>Someone at a host window sent it on their own behalf.</summary>
    Person,

    /// <summary>Someone at a host window chose among a condition's stated options.</summary>
    HumanAnswer,

    /// <summary>A worker sent it, or names it where a later line routed before its parent finished.</summary>
    Worker,

    /// <summary>A feature sent it in the name of a person holding that window.</summary>
    Feature,

    /// <summary>A plugin sent it as that plugin rather than on behalf of a person.</summary>
    Peer,

    /// <summary>
    /// Corresponds to <see cref="ConversationContent.ToolReturn"/>.
    /// </summary>
    ToolReturn
}

/// <summary>
/// One conversation's live queue, announced the moment a prompt reaches the open record
/// (without waiting on the attention raised for one), the moment one leaves it,
/// and the moment a change slips between two.
/// </summary>
public interface ILiveConversations
{
    /// <summary>
    /// The holder's own copy of the conversation's
    /// live record; rejects an unknown, closed, or differently held conversation.
    /// </summary>
    LiveConversation Read( Guid sessionId );

    /// <summary>
    /// The preview's stored bytes (plus its declared width and height, absent when the type
    /// declares none or the file isn't one of its declared kind, in which case it is empty bytes)
    /// for the holder of <paramref name="sessionId"/> (a queued message or a standing ask alike),
    /// for a presentation of its own
    /// to carry; empty presentations skip their placeholder and show nothing. Null when the
    /// held prompt is gone by then, it was sent or removed,
    /// or the caller isn't the host.
    /// </summary>
    Task<( byte[] Data, int? Width, int? Height )?> ReadPreviewAsync(
        Guid sessionId, Guid holderId, Guid previewId,
        CancellationToken cancellationToken = default );
}
