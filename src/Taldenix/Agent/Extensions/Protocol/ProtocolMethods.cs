/*
 * Gathers method-name strings as constants in one static class, so callers can refer to a field
 * instead of retyping the text. Nothing here runs. Each field is a compile-time constant whose
 * value is the exact name, and C# copies such values into every referencing assembly when that
 * assembly compiles, so changing a value means rebuilding those assemblies. Most values take the
 * form prefix/verb, and blank lines separate groups of related prefixes. A few names carry no
 * prefix at all.
 */
namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>
/// Static and holding only const fields, so it has no instances or state. Because const strings are
/// constant expressions, each field can serve as a switch case label or an attribute argument.
/// </summary>
public static class ProtocolMethods
{
    /// <summary>
    /// The sessions/project names share verbs with the plain sessions names further down.
    /// projectSteer sits beside steer, projectStop beside stop, projectResume beside resumeQueue
    /// and projectClear beside clearQueue. The strings differ, so choosing the wrong field gives a
    /// different method name.
    /// </summary>
    public const string SessionsProjectStart = "sessions/projectStart";
    public const string SessionsProjectRead = "sessions/projectRead";
    public const string SessionsProjectSteer = "sessions/projectSteer";
    public const string SessionsProjectStop = "sessions/projectStop";
    public const string SessionsProjectResume = "sessions/projectResume";
    public const string SessionsProjectClear = "sessions/projectClear";
    public const string SessionsProjectRename = "sessions/projectRename";
    /// <summary>
    /// sessions/projectArchive differs from sessions/archiveProject further down only in word
    /// order. An exact string comparison treats them as two unrelated names.
    /// </summary>
    public const string SessionsProjectArchive = "sessions/projectArchive";
    /// <summary>
    /// This value sits among the sessions/project names but carries the backgroundWorkers prefix,
    /// like the conversation names further down. Position in the file has no effect on any value.
    /// </summary>
    public const string BackgroundWorkersConversationRestore = "backgroundWorkers/conversationRestore";
    /// <summary>
    /// These six values have no slash or prefix: initialize, initialized, loadFailed, ping,
    /// shutdown and exit. Initialize and Initialized differ only by a trailing d, so swapping the
    /// two fields changes which name is used.
    /// </summary>
    public const string Initialize = "initialize";
    public const string Initialized = "initialized";
    public const string LoadFailed = "loadFailed";
    public const string Ping = "ping";
    public const string Shutdown = "shutdown";
    public const string Exit = "exit";

    /// <summary>
    /// The field identifier and the string are separate here, as everywhere in the class. Renaming
    /// the C# field keeps the string, while editing the literal changes it for every caller once
    /// recompiled.
    /// </summary>
    public const string HandlesDispose = "handles/dispose";
    public const string HandlesChanged = "handles/changed";

    /// <summary>
    /// The prefix shifts between related steps: web/createAuthorizationCallback uses web, while
    /// authorizationCallback/wait uses authorizationCallback. Likewise web/createClient pairs with
    /// webClient/send. The field name joins both parts in PascalCase, so "webClient/send" becomes
    /// WebClientSend.
    /// </summary>
    public const string WebCreateAuthorizationCallback = "web/createAuthorizationCallback";
    public const string AuthorizationCallbackWait = "authorizationCallback/wait";
    public const string BrowserOpen = "browser/open";
    public const string WebCreateClient = "web/createClient";
    public const string WebClientSend = "webClient/send";

    public const string ContextDisable = "context/disable";
    public const string CommandsRegister = "commands/register";
    public const string CommandsExecute = "commands/execute";
    public const string CommandsInvoke = "commands/invoke";
    public const string AgentContextRegister = "agentContext/register";
    public const string AgentContextApply = "agentContext/apply";
    public const string ComposerRegisterSource = "composer/registerSource";
    public const string ComposerSourceCatalog = "composerSource/catalog";
    public const string ComposerSourceComplete = "composerSource/complete";
    public const string ComposerSourceInvoke = "composerSource/invoke";
    /// <summary>
    /// persistence and secureStore both have save and delete. Only persistence lists exists,
    /// openRead and enumerate, and only secureStore has read, so the prefix decides which set a
    /// verb belongs to.
    /// </summary>
    public const string PersistenceExists = "persistence/exists";
    public const string PersistenceOpenRead = "persistence/openRead";
    public const string PersistenceSave = "persistence/save";
    public const string PersistenceDelete = "persistence/delete";
    public const string PersistenceEnumerate = "persistence/enumerate";
    public const string SecureStoreRead = "secureStore/read";
    public const string SecureStoreSave = "secureStore/save";
    public const string SecureStoreDelete = "secureStore/delete";
    public const string EncryptionReport = "encryption/report";
    public const string SettingsGet = "settings/get";
    public const string SettingsSave = "settings/save";
    public const string SettingsSubscribe = "settings/subscribe";
    /// <summary>
    /// These two break the camelCase used elsewhere, with hyphenated verbs get-structured and
    /// change-structured. Their field names stay PascalCase, so the value cannot be rebuilt
    /// mechanically from the field name.
    /// </summary>
    public const string SettingsGetStructured = "settings/get-structured";
    public const string SettingsChangeStructured = "settings/change-structured";
    public const string DataStoreGetProjectDirectory = "dataStore/getProjectDirectory";
    public const string DataStoreGetDirectory = "dataStore/getDirectory";
    public const string DataStoreGetUserDirectory = "dataStore/getUserDirectory";
    public const string DataStoreGetSharedTemporaryDirectory = "dataStore/getSharedTemporaryDirectory";
    /// <summary>
    /// hold is under the dataStore prefix, while release and reopen sit under dataStoreHolder. The
    /// same kind of split shows up for files/for names against the fileScope names, and for
    /// fileScope/watch against the fileWatch names.
    /// </summary>
    public const string DataStoreHold = "dataStore/hold";
    public const string DataStoreHolderRelease = "dataStoreHolder/release";
    public const string DataStoreHolderReopen = "dataStoreHolder/reopen";

    public const string SessionsGetProject = "sessions/getProject";
    public const string SessionsGetProjectConfiguration = "sessions/getProjectConfiguration";
    public const string SessionsListProjects = "sessions/listProjects";
    public const string SessionsAddProject = "sessions/addProject";
    public const string SessionsUpdateProject = "sessions/updateProject";
    public const string SessionsArchiveProject = "sessions/archiveProject";
    public const string SessionsRestoreProject = "sessions/restoreProject";
    public const string SessionsDeleteProject = "sessions/deleteProject";
    public const string SessionsGetSession = "sessions/getSession";
    public const string SessionsIsSessionOpen = "sessions/isSessionOpen";
    public const string SessionsGetSelection = "sessions/getSelection";
    public const string SessionsListSessions = "sessions/listSessions";
    public const string SessionsListAllSessions = "sessions/listAllSessions";
    public const string SessionsCreateSession = "sessions/createSession";
    public const string SessionsSelectSession = "sessions/selectSession";
    public const string SessionsUpdateSession = "sessions/updateSession";
    public const string SessionsArchiveSession = "sessions/archiveSession";
    public const string SessionsRestoreSession = "sessions/restoreSession";
    public const string SessionsDeleteSession = "sessions/deleteSession";
    public const string SessionsEnqueuePrompt = "sessions/enqueuePrompt";
    public const string SessionsPrepareDraft = "sessions/prepareDraft";
    public const string SessionsSteer = "sessions/steer";
    public const string SessionsStop = "sessions/stop";
    public const string SessionsResumeQueue = "sessions/resumeQueue";
    public const string SessionsClearQueue = "sessions/clearQueue";
    public const string SessionsReconcilePrompt = "sessions/reconcilePrompt";
    public const string SessionsCompact = "sessions/compact";
    public const string SessionsFork = "sessions/fork";
    public const string SessionsReadTranscript = "sessions/readTranscript";
    public const string SessionsSendMessage = "sessions/sendMessage";
    public const string SessionsCancelQuestion = "sessions/cancelQuestion";
    public const string SessionsReadQuestions = "sessions/readQuestions";
    public const string SessionsReadPeers = "sessions/readPeers";
    public const string SessionsSetFocus = "sessions/setFocus";
    public const string SessionsAskHuman = "sessions/askHuman";
    public const string SessionsCloseHumanQuestion = "sessions/closeHumanQuestion";
    public const string SessionsReadOpenHumanQuestions = "sessions/readOpenHumanQuestions";
    public const string SessionsReadChatHistoryText = "sessions/readChatHistoryText";
    public const string SessionsReadModelContext = "sessions/readModelContext";
    public const string SessionsListExecutionContexts = "sessions/listExecutionContexts";
    public const string SessionsReadWorkspace = "sessions/readWorkspace";
    public const string SessionsStartWorkspace = "sessions/startWorkspace";
    public const string SessionsStartWorktree = "sessions/startWorktree";
    public const string SessionsSelectWorktree = "sessions/selectWorktree";
    public const string SessionsRepairWorkspace = "sessions/repairWorkspace";
    public const string SessionsSubscribeProjects = "sessions/subscribeProjects";
    public const string SessionsSubscribeSessions = "sessions/subscribeSessions";
    public const string SessionsSubscribeSelection = "sessions/subscribeSelection";
    public const string SessionsSubscribeResponses = "sessions/subscribeResponses";
    public const string SessionsSubscribeAllResponses = "sessions/subscribeAllResponses";
    public const string SessionsObserveBackgroundResources = "sessions/observeBackgroundResources";
    public const string SessionsListBackgroundResources = "sessions/listBackgroundResources";
    public const string SessionsObserveBackgroundOutput = "sessions/observeBackgroundOutput";
    public const string SessionsReadBackgroundOutput = "sessions/readBackgroundOutput";
    public const string SessionsStopBackgroundResource = "sessions/stopBackgroundResource";
    public const string SessionsAttachBackgroundTerminal = "sessions/attachBackgroundTerminal";
    /// <summary>
    /// getSnapshot and subscribe recur under several prefixes: here under
    /// backgroundResourceObservation, and later under fileWatch and consentObservation.
    /// backgroundOutputObservation pairs subscribe with getAvailability instead. Only the prefix
    /// tells these values apart.
    /// </summary>
    public const string BackgroundResourceObservationGetSnapshot = "backgroundResourceObservation/getSnapshot";
    public const string BackgroundResourceObservationSubscribe = "backgroundResourceObservation/subscribe";
    public const string BackgroundOutputObservationGetAvailability = "backgroundOutputObservation/getAvailability";
    public const string BackgroundOutputObservationSubscribe = "backgroundOutputObservation/subscribe";
    public const string BackgroundTerminalAttachmentWrite = "backgroundTerminalAttachment/write";
    public const string BackgroundTerminalAttachmentResize = "backgroundTerminalAttachment/resize";
    /// <summary>
    /// The conversation family and the plain backgroundWorkers family share options, start, stop,
    /// list, get, continue and delete. Transcript, finish and restore appear only in the
    /// conversation family, and subscribe appears only in the plain one.
    /// </summary>
    public const string BackgroundWorkersConversationOptions = "backgroundWorkers/conversationOptions";
    public const string BackgroundWorkersConversationStart = "backgroundWorkers/conversationStart";
    public const string BackgroundWorkersConversationList = "backgroundWorkers/conversationList";
    public const string BackgroundWorkersConversationGet = "backgroundWorkers/conversationGet";
    public const string BackgroundWorkersConversationTranscript = "backgroundWorkers/conversationTranscript";
    public const string BackgroundWorkersConversationStop = "backgroundWorkers/conversationStop";
    public const string BackgroundWorkersConversationFinish = "backgroundWorkers/conversationFinish";
    public const string BackgroundWorkersConversationContinue = "backgroundWorkers/conversationContinue";
    public const string BackgroundWorkersConversationDelete = "backgroundWorkers/conversationDelete";
    public const string BackgroundWorkersOptions = "backgroundWorkers/options";
    public const string BackgroundWorkersStart = "backgroundWorkers/start";
    public const string BackgroundWorkersStop = "backgroundWorkers/stop";
    public const string BackgroundWorkersList = "backgroundWorkers/list";
    public const string BackgroundWorkersGet = "backgroundWorkers/get";
    public const string BackgroundWorkersContinue = "backgroundWorkers/continue";
    public const string BackgroundWorkersDelete = "backgroundWorkers/delete";
    public const string BackgroundWorkersSubscribe = "backgroundWorkers/subscribe";

    /// <summary>
    /// The four files/for names differ only in their last word: forProject, forSession, forWorker
    /// and forApplication. The other file-system names use the fileScope prefix instead of files.
    /// </summary>
    public const string FilesForProject = "files/forProject";
    public const string FilesForSession = "files/forSession";
    public const string FilesForWorker = "files/forWorker";
    public const string FilesForApplication = "files/forApplication";
    public const string FileScopeGetSnapshot = "fileScope/getSnapshot";
    public const string FileScopeGetInfo = "fileScope/getInfo";
    public const string FileScopeInspect = "fileScope/inspect";
    public const string FileScopeList = "fileScope/list";
    public const string FileScopeOpenRead = "fileScope/openRead";
    public const string FileScopeWrite = "fileScope/write";
    public const string FileScopeCreateDirectory = "fileScope/createDirectory";
    public const string FileScopeWriteConditionalBatch = "fileScope/writeConditionalBatch";
    public const string FileScopeMove = "fileScope/move";
    public const string FileScopeCopy = "fileScope/copy";
    public const string FileScopeSetMode = "fileScope/setMode";
    public const string FileScopeMoveToTrash = "fileScope/moveToTrash";
    public const string FileScopeWatch = "fileScope/watch";
    public const string FileWatchGetSnapshot = "fileWatch/getSnapshot";
    public const string FileWatchSubscribe = "fileWatch/subscribe";

    /// <summary>
    /// processes/start and processes/run share their verbs with processAccess/start and
    /// processAccess/run further down. The processSession names use a third prefix, and among them
    /// output and exited are nouns rather than verbs.
    /// </summary>
    public const string ProcessesStart = "processes/start";
    public const string ProcessesRun = "processes/run";
    public const string ProcessSessionGetSnapshot = "processSession/getSnapshot";
    public const string ProcessSessionWrite = "processSession/write";
    public const string ProcessSessionCloseInput = "processSession/closeInput";
    public const string ProcessSessionRequestStop = "processSession/requestStop";
    public const string ProcessSessionForceStop = "processSession/forceStop";
    public const string ProcessSessionOutput = "processSession/output";
    public const string ProcessSessionExited = "processSession/exited";
    /// <summary>
    /// models/list and models/listConnections differ only by the Connections suffix.
    /// inference/complete is the only value with the inference prefix.
    /// </summary>
    public const string ModelsList = "models/list";
    public const string ModelsListConnections = "models/listConnections";
    public const string InferenceComplete = "inference/complete";

    /// <summary>
    /// tools/register, tools/registerSource and tools/registerHelp all begin with the text
    /// tools/register, so a prefix match on that text would catch all three. An exact comparison
    /// keeps them apart.
    /// </summary>
    public const string ToolsRegister = "tools/register";
    public const string ToolsExecute = "tools/execute";
    public const string ToolsRegisterSource = "tools/registerSource";
    public const string ToolsRegisterHelp = "tools/registerHelp";
    /// <summary>
    /// publish and remove each come in a single form and a Group form, publishGroup and
    /// removeGroup. appendLog is a further verb under the same toolSourceRegistration prefix.
    /// </summary>
    public const string ToolSourceRegistrationPublish = "toolSourceRegistration/publish";
    public const string ToolSourceRegistrationRemove = "toolSourceRegistration/remove";
    public const string ToolSourceRegistrationAppendLog = "toolSourceRegistration/appendLog";
    public const string ToolProgressReport = "toolProgress/report";
    public const string ToolPolicyCheck = "toolPolicy/check";
    public const string ToolSourceRegistrationPublishGroup = "toolSourceRegistration/publishGroup";
    public const string ToolSourceRegistrationRemoveGroup = "toolSourceRegistration/removeGroup";
    public const string ToolsListDisabledSources = "tools/listDisabledSources";
    public const string ToolsSubscribeDisabledSources = "tools/subscribeDisabledSources";
    public const string ToolsSetSourceEnabled = "tools/setSourceEnabled";
    public const string ProcessAccessStart = "processAccess/start";
    public const string ProcessAccessRun = "processAccess/run";
    public const string NotificationsNotify = "notifications/notify";
    public const string BusPublish = "bus/publish";
    public const string BusSubscribe = "bus/subscribe";

    /// <summary>
    /// prompts/showUrlAction uses the prompts prefix, while read, update and complete sit under
    /// urlAction. Consent follows the same split, with prompts/observeConsent beside
    /// consentObservation/getSnapshot and consentObservation/subscribe.
    /// </summary>
    public const string PromptsShowUrlAction = "prompts/showUrlAction";
    public const string UrlActionRead = "urlAction/read";
    public const string UrlActionUpdate = "urlAction/update";
    public const string UrlActionComplete = "urlAction/complete";
    public const string PromptsConfirm = "prompts/confirm";
    public const string PromptsAsk = "prompts/ask";
    public const string PromptsAskForm = "prompts/askForm";
    public const string PromptsEnterSecret = "prompts/enterSecret";
    public const string PromptsRequestConsent = "prompts/requestConsent";
    public const string PromptsObserveConsent = "prompts/observeConsent";
    public const string PromptsRevokeConsent = "prompts/revokeConsent";
    public const string ConsentObservationGetSnapshot = "consentObservation/getSnapshot";
    public const string ConsentObservationSubscribe = "consentObservation/subscribe";
}
