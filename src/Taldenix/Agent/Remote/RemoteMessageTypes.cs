using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Remote;

/// <summary>
/// Names every message the two remote clients understand, for both directions: a Client asks with
/// one, a Harness answers, and the Harness also announces the events listed in <see cref="Events"/>.
/// Both applications are built together and install together, so there is exactly one agreed set of
/// names here.
/// </summary>
public static class RemoteMessageTypes
{
    /// <summary>Every Project registered on the Harness. Answered with <see cref="Projects"/>.</summary>
    public const string ProjectsList = "projects.list";

    /// <summary>The registered Projects.</summary>
    public const string Projects = "projects";

    /// <summary>The observed Sessions, interactive first and in start order. Answered with <see cref="Sessions"/>.</summary>
    public const string SessionsList = "sessions.list";

    /// <summary>The observed Sessions.</summary>
    public const string Sessions = "sessions";

    /// <summary>One page of a Session's transcript.</summary>
    public const string TranscriptRead = "transcript.read";

    /// <summary>Keep a Session's result hooks alive and start reporting its changes. Answered with <see cref="Ok"/>.</summary>
    public const string SessionWatch = "session.watch";

    /// <summary>Type text into a live Session. Answered with <see cref="Sent"/>.</summary>
    public const string SessionSend = "session.send";

    /// <summary>The outcome of <see cref="SessionSend"/>.</summary>
    public const string Sent = "sent";

    /// <summary>Start reporting pending Session Permission Prompts. Answered with <see cref="Ok"/>.</summary>
    public const string PromptsWatch = "prompts.watch";

    /// <summary>Approve or deny one Session Permission Prompt. Answered with <see cref="Ok"/>.</summary>
    public const string PromptAnswer = "prompt.answer";

    /// <summary>Remove a pending Session Permission Prompt without deciding it.</summary>
    public const string PromptDismiss = "prompt.dismiss";

    /// <summary>Start a new Task. Answered with <see cref="TaskAccepted"/> and then <see cref="TaskAck"/>.</summary>
    public const string TaskStart = "task.start";

    /// <summary>The queued Task was accepted, with its request Id.</summary>
    public const string TaskAccepted = "task.accepted";

    /// <summary>Which Task the chat should follow.</summary>
    public const string TaskAck = "task.ack";

    /// <summary>A request succeeded and carries no other answer.</summary>
    public const string Ok = "ok";

    /// <summary>A request failed; the body says why.</summary>
    public const string Error = "error";

    /// <summary>A Session was observed or stopped. Recipient: every client.</summary>
    public const string SessionUpdate = "session.update";

    /// <summary>The visible prompts of a watched Session. Recipient: clients that asked to watch or are following that Session. Meaning: replace what is shown, empty included.</summary>
    public const string PromptsState = "prompts.state";

    /// <summary>A Session started or stopped. Recipient: observers. Meaning: add it to or remove it from the list.</summary>
    public const string Notice = "notice";

    /// <summary>A transcript update and the state derived from it. Recipient: clients following the Task. Meaning: add the records, show the state.</summary>
    public const string TaskEvent = "task.event";

    /// <summary>The sizes a Harness accepts. Meaning: chunk each upload to stay inside it.</summary>
    public const string AttachmentRules = "attachment.rules";

    /// <summary>The start of an uploaded file.</summary>
    public const string FileBegin = "file.begin";

    /// <summary>A slice of the content, tagged with which upload it belongs to.</summary>
    public const string FileChunk = "file.chunk";

    /// <summary>The close of an upload, which is what makes the file real.</summary>
    public const string FileEnd = "file.end";

    /// <summary>Read a file.</summary>
    public const string FileRead = "file.read";

    /// <summary>A file's content.</summary>
    public const string FileData = "file.data";

    /// <summary>Read an agent's configuration. Answered with <see cref="Config"/>.</summary>
    public const string ConfigRead = "config.read";

    /// <summary>The configuration currently in force.</summary>
    public const string Config = "config";

    /// <summary>Enable or disable a plugin. Answered with Ok or Error.</summary>
    public const string PluginSet = "plugin.set";

    /// <summary>Set a setting product code owns. Answered with Ok or Error.</summary>
    public const string SettingSet = "setting.set";

    /// <summary>Set one item inside a setting that holds several. Answered with Ok or Error.</summary>
    public const string SettingItemSet = "setting.item.set";

    /// <summary>Store an external service's credentials. Answered with Ok or Error.</summary>
    public const string SecretSet = "secret.set";

    /// <summary>List a setting's connection instances.</summary>
    public const string ConnectionList = "connection.list";

    /// <summary>Open a connection form. Answered with <see cref="ConnectionDraft"/> or Error.</summary>
    public const string ConnectionOpen = "connection.open";

    /// <summary>Change one form field of an open connection. Answered with <see cref="ConnectionDraft"/> or Error.</summary>
    public const string ConnectionField = "connection.field";

    /// <summary>Run one connection action. Answered with <see cref="ConnectionDraft"/> or Error.</summary>
    public const string ConnectionAction = "connection.action";

    /// <summary>Store the open form and close its session.</summary>
    public const string ConnectionSave = "connection.save";

    /// <summary>Load a stored connection into the open session. Answered with <see cref="ConnectionDraft"/> or Error.</summary>
    public const string ConnectionRead = "connection.read";

    /// <summary>Close the open session without saving. Answered with Ok or Error.</summary>
    public const string ConnectionClose = "connection.close";

    /// <summary>Remove a stored connection and close its session.</summary>
    public const string ConnectionRemove = "connection.remove";

    /// <summary>An open connection's current form. Recipient: the requester.</summary>
    public const string ConnectionDraft = "connection.draft";

    /// <summary>What the host computer is doing about its workers.</summary>
    public const string HostStatus = "host.status";

    /// <summary>What the host should do about itself.</summary>
    public const string HostUpdate = "host.update";

    /// <summary>A new host program is about to arrive in pieces.</summary>
    public const string HostPushBegin = "host.push.begin";

    /// <summary>One slice of the new host program.</summary>
    public const string HostPushChunk = "host.push.chunk";

    /// <summary>The new host program is complete, which is what makes it safe to install.</summary>
    public const string HostPushEnd = "host.push.end";

    /// <summary>Progress of a host update.</summary>
    public const string HostProgress = "host.progress";

    /// <summary>Offer the host's folder Suggestions. Answered with <see cref="Folders"/> or Error.</summary>
    public const string FoldersList = "folders.list";

    /// <summary>The folders currently offered.</summary>
    public const string Folders = "folders";

    /// <summary>Fetch the default-branch options for one candidate Project folder.</summary>
    public const string ProjectOptions = "project.options";

    /// <summary>Read one Project's saved record, for the form that edits it. Answered with <see cref="Project"/> or Error.</summary>
    public const string ProjectRead = "project.read";

    /// <summary>One Project's saved record, with its id.</summary>
    public const string Project = "project";

    /// <summary>Check one candidate Project's form. Answered with <see cref="Diagnostics"/>.</summary>
    public const string ProjectCheck = "project.check";

    /// <summary>Register one Project. Answered with <see cref="Ok"/> or Error.</summary>
    public const string ProjectAdd = "project.add";

    /// <summary>Replace one Project's display name and path. Answered with <see cref="Ok"/> or Error.</summary>
    public const string ProjectUpdate = "project.update";

    /// <summary>Unregister one Project. Answered with <see cref="Ok"/> or Error.</summary>
    public const string ProjectRemove = "project.remove";

    /// <summary>Start another copy of a stopped Session.</summary>
    public const string SessionRestore = "session.restore";

    /// <summary>Start a brand-new interactive Session in a Project's checkout.</summary>
    public const string SessionCreate = "session.create";

    /// <summary>Read one Session. Answered with <see cref="Session"/>.</summary>
    public const string SessionRead = "session.read";

    /// <summary>One Session.</summary>
    public const string Session = "session";

    /// <summary>Change one Session.</summary>
    public const string SessionChange = "session.change";

    /// <summary>Archive one Session.</summary>
    public const string SessionArchive = "session.archive";

    /// <summary>Delete one Session.</summary>
    public const string SessionDelete = "session.delete";

    /// <summary>Stop one Session.</summary>
    public const string SessionStop = "session.stop";

    /// <summary>List the host's workers. Answered with <see cref="Workers"/>.</summary>
    public const string WorkersList = "workers.list";

    /// <summary>The host's workers.</summary>
    public const string Workers = "workers";

    /// <summary>Start one worker.</summary>
    public const string WorkerStart = "worker.start";

    /// <summary>Stop one worker.</summary>
    public const string WorkerStop = "worker.stop";

    /// <summary>Read the diagnostics. Answered with <see cref="Diagnostics"/>.</summary>
    public const string DiagnosticsRead = "diagnostics.read";

    /// <summary>A diagnostic report.</summary>
    public const string Diagnostics = "diagnostics";

    /// <summary>Read the logs. Answered with <see cref="Logs"/>.</summary>
    public const string LogsRead = "logs.read";

    /// <summary>Log content.</summary>
    public const string Logs = "logs";

    /// <summary>Read a crash report. Answered with <see cref="Crash"/>.</summary>
    public const string CrashRead = "crash.read";

    /// <summary>A crash report.</summary>
    public const string Crash = "crash";

    /// <summary>A sign-in was started.</summary>
    public const string SignInStarted = "signin.started";

    /// <summary>A sign-in page should be opened.</summary>
    public const string SignInOpen = "signin.open";

    /// <summary>Cancel a sign-in.</summary>
    public const string SignInCancel = "signin.cancel";

    /// <summary>How a sign-in ended.</summary>
    public const string SignInResult = "signin.result";

    /// <summary>Read the themes. Answered with <see cref="Themes"/>.</summary>
    public const string ThemeRead = "theme.read";

    /// <summary>The known themes and which one was chosen.</summary>
    public const string Themes = "themes";

    /// <summary>Choose a theme.</summary>
    public const string ThemeUse = "theme.use";

    /// <summary>Import a theme.</summary>
    public const string ThemeImport = "theme.import";

    /// <summary>Delete a theme.</summary>
    public const string ThemeDelete = "theme.delete";

    /// <summary>One theme.</summary>
    public const string Theme = "theme";

    /// <summary>A theme's typography.</summary>
    public const string ThemeTypography = "theme.typography";

    /// <summary>Read the embedding settings. Answered with <see cref="Embedding"/>.</summary>
    public const string EmbeddingRead = "embedding.read";

    /// <summary>The embedding settings.</summary>
    public const string Embedding = "embedding";

    /// <summary>Set the embedding settings.</summary>
    public const string EmbeddingSet = "embedding.set";

    /// <summary>Read the rules. Answered with <see cref="Rules"/>.</summary>
    public const string RulesRead = "rules.read";

    /// <summary>The rules.</summary>
    public const string Rules = "rules";

    /// <summary>Change the rules.</summary>
    public const string RulesChange = "rules.change";

    /// <summary>One rule.</summary>
    public const string Rule = "rule";

    /// <summary>Read the tool sources. Answered with <see cref="ToolSources"/>.</summary>
    public const string ToolSourcesRead = "toolsources.read";

    /// <summary>The tool sources.</summary>
    public const string ToolSources = "toolsources";

    /// <summary>Switch a tool source on or off.</summary>
    public const string ToolSourcesSwitch = "toolsources.switch";

    /// <summary>Run an action on a tool source.</summary>
    public const string ToolSourcesAction = "toolsources.action";

    /// <summary>A tool source's log.</summary>
    public const string ToolSourcesLog = "toolsources.log";

    /// <summary>Read the usage. Answered with <see cref="Usage"/>.</summary>
    public const string UsageRead = "usage.read";

    /// <summary>The usage.</summary>
    public const string Usage = "usage";

    /// <summary>Read the topics. Answered with <see cref="Topics"/>.</summary>
    public const string TopicsRead = "topics.read";

    /// <summary>The topics.</summary>
    public const string Topics = "topics";

    /// <summary>Read the about information. Answered with <see cref="About"/>.</summary>
    public const string AboutRead = "about.read";

    /// <summary>The about information.</summary>
    public const string About = "about";

    /// <summary>Read the authorization server's state. Answered with <see cref="AuthServer"/>.</summary>
    public const string AuthServerRead = "authserver.read";

    /// <summary>The authorization server's state.</summary>
    public const string AuthServer = "authserver";

    /// <summary>Start reporting the authorization server's state.</summary>
    public const string AuthServerWatch = "authserver.watch";

    /// <summary>Stop reporting the authorization server's state.</summary>
    public const string AuthServerUnwatch = "authserver.unwatch";

    /// <summary>Run an action on the authorization server. Answered with <see cref="AuthServerActed"/>.</summary>
    public const string AuthServerAct = "authserver.act";

    /// <summary>The outcome of <see cref="AuthServerAct"/>.</summary>
    public const string AuthServerActed = "authserver.acted";

    /// <summary>Start reporting the accounts.</summary>
    public const string AccountsWatch = "accounts.watch";

    /// <summary>Stop reporting the accounts.</summary>
    public const string AccountsUnwatch = "accounts.unwatch";

    /// <summary>Read the accounts. Answered with <see cref="Accounts"/>.</summary>
    public const string AccountsRead = "accounts.read";

    /// <summary>The accounts.</summary>
    public const string Accounts = "accounts";

    /// <summary>Sign in to an account.</summary>
    public const string AccountsSignIn = "accounts.signin";

    /// <summary>Sign out of an account.</summary>
    public const string AccountsSignOut = "accounts.signout";

    /// <summary>Start reporting MCP changes.</summary>
    public const string McpWatch = "mcp.watch";

    /// <summary>Stop reporting MCP changes.</summary>
    public const string McpUnwatch = "mcp.unwatch";

    /// <summary>The MCP servers changed.</summary>
    public const string McpChanged = "mcp.changed";

    /// <summary>Read the MCP servers. Answered with <see cref="Mcp"/>.</summary>
    public const string McpRead = "mcp.read";

    /// <summary>The MCP servers.</summary>
    public const string Mcp = "mcp";

    /// <summary>One MCP server.</summary>
    public const string McpServer = "mcp.server";

    /// <summary>An MCP server's log.</summary>
    public const string McpLog = "mcp.log";

    /// <summary>Run an action on an MCP server. Answered with <see cref="McpResult"/>.</summary>
    public const string McpAct = "mcp.act";

    /// <summary>The outcome of <see cref="McpAct"/>.</summary>
    public const string McpResult = "mcp.result";

    /// <summary>The Projects an MCP server applies to.</summary>
    public const string McpProjects = "mcp.projects";

    /// <summary>List the memory entries. Answered with <see cref="Memory"/>.</summary>
    public const string MemoryList = "memory.list";

    /// <summary>The memory entries.</summary>
    public const string Memory = "memory";

    /// <summary>Start reporting memory changes.</summary>
    public const string MemoryWatch = "memory.watch";

    /// <summary>Stop reporting memory changes.</summary>
    public const string MemoryUnwatch = "memory.unwatch";

    /// <summary>The memory changed.</summary>
    public const string MemoryChanged = "memory.changed";

    /// <summary>A memory entry being edited.</summary>
    public const string MemoryDraft = "memory.draft";

    /// <summary>Save a memory entry.</summary>
    public const string MemorySave = "memory.save";

    /// <summary>A memory entry's source.</summary>
    public const string MemorySource = "memory.source";

    /// <summary>Remove a memory entry.</summary>
    public const string MemoryRemove = "memory.remove";

    /// <summary>The memory's processing.</summary>
    public const string MemoryProcessing = "memory.processing";

    /// <summary>The memory's languages.</summary>
    public const string MemoryLanguages = "memory.languages";

    /// <summary>Save the memory's languages.</summary>
    public const string MemoryLanguagesSave = "memory.languages.save";

    /// <summary>The memory's processing configuration.</summary>
    public const string MemoryProcessingConfiguration = "memory.processing.configuration";

    /// <summary>The memory's engine.</summary>
    public const string MemoryEngine = "memory.engine";

    /// <summary>Read the plugins. Answered with <see cref="Plugins"/>.</summary>
    public const string PluginsRead = "plugins.read";

    /// <summary>The plugins.</summary>
    public const string Plugins = "plugins";

    /// <summary>Run an action on a plugin.</summary>
    public const string PluginsAct = "plugins.act";

    /// <summary>Switch a plugin on or off.</summary>
    public const string PluginsSwitch = "plugins.switch";

    /// <summary>Import a plugin. Answered with <see cref="PluginsImported"/>.</summary>
    public const string PluginsImport = "plugins.import";

    /// <summary>The outcome of <see cref="PluginsImport"/>.</summary>
    public const string PluginsImported = "plugins.imported";

    /// <summary>List the profiles. Answered with <see cref="Profiles"/>.</summary>
    public const string ProfilesList = "profiles.list";

    /// <summary>The profiles.</summary>
    public const string Profiles = "profiles";

    /// <summary>Create a profile.</summary>
    public const string ProfilesCreate = "profiles.create";

    /// <summary>Update a profile.</summary>
    public const string ProfilesUpdate = "profiles.update";

    /// <summary>One profile.</summary>
    public const string Profile = "profile";

    /// <summary>Delete a profile.</summary>
    public const string ProfilesDelete = "profiles.delete";

    /// <summary>Apply a profile. Answered with <see cref="ProfilesApplied"/>.</summary>
    public const string ProfilesApply = "profiles.apply";

    /// <summary>The outcome of <see cref="ProfilesApply"/>.</summary>
    public const string ProfilesApplied = "profiles.applied";

    /// <summary>Sign out of the account.</summary>
    public const string AccountSignOut = "account.signout";

    /// <summary>Restart the host.</summary>
    public const string HostRestart = "host.restart";

    /// <summary>Open a Session's Access form. Answered with <see cref="SessionAccess"/> or Error.</summary>
    public const string SessionAccessRead = "session.access.read";

    /// <summary>Store a Session's Access form. Answered with Ok or Error.</summary>
    public const string SessionAccessSave = "session.access.save";

    /// <summary>A Session's Access form.</summary>
    public const string SessionAccess = "session.access";

    /// <summary>Open a Session's Workspace form. Answered with <see cref="SessionWorkspace"/> or Error.</summary>
    public const string SessionWorkspaceRead = "session.workspace.read";

    /// <summary>A Session's Workspace form.</summary>
    public const string SessionWorkspace = "session.workspace";

    /// <summary>Create a new Checkout for a Session and attach to it. Answered with <see cref="SessionWorkspaceOutcome"/> or Error.</summary>
    public const string SessionWorkspaceCreate = "session.workspace.create";

    /// <summary>Attach a Session to an existing Workspace. Answered with <see cref="SessionWorkspaceOutcome"/> or Error.</summary>
    public const string SessionWorkspaceSelect = "session.workspace.select";

    /// <summary>A Session's Workspace form after a create or select.</summary>
    public const string SessionWorkspaceOutcome = "session.workspace.outcome";

    /// <summary>Remove one recorded Queued Prompt before it starts. Answered with <see cref="Ok"/> or Error.</summary>
    public const string QueueRemove = "queue.remove";

    /// <summary>Load one recorded Queued Prompt into its editor. Answered with <see cref="QueueEditing"/> or Error.</summary>
    public const string QueueEdit = "queue.edit";

    /// <summary>A recorded Queued Prompt loaded for editing.</summary>
    public const string QueueEditing = "queue.editing";

    /// <summary>A recorded Queued Prompt written back. Answered with <see cref="Ok"/> or Error.</summary>
    public const string QueueSaved = "queue.saved";

    /// <summary>Hand the connection over to the Session List. Answered with <see cref="RosterChanged"/>.</summary>
    public const string RosterWatch = "roster.watch";

    /// <summary>Return the connection to the Task Chat. Answered with Ok.</summary>
    public const string RosterUnwatch = "roster.unwatch";

    /// <summary>Every observed Session, remaining-prompt counts recounted. Recipient: a client that asked to watch.</summary>
    public const string RosterChanged = "roster.changed";

    /// <summary>One chunk of a transfer.</summary>
    public const string TransferData = "transfer.data";

    /// <summary>Read one transfer's state without changing it. Answered with <see cref="TransferData"/> or Error.</summary>
    public const string TransferRead = "transfer.read";

    /// <summary>Cancel a transfer in either direction. Answered with the transfer's terminal state.</summary>
    public const string TransferCancel = "transfer.cancel";

    /// <summary>List a folder beneath a Workspace's folder. Answered with <see cref="Files"/> or Error.</summary>
    public const string FilesList = "files.list";

    /// <summary>One folder's immediate entries.</summary>
    public const string Files = "files";

    /// <summary>Read a file as raw text.</summary>
    public const string FileText = "file.text";

    /// <summary>Render a PDF to page bitmaps, scaled to the client's width.</summary>
    public const string FilePdf = "file.pdf";

    /// <summary>A file against a revision, or against another worktree.</summary>
    public const string FileCompare = "file.compare";

    /// <summary>A linked worktree's file as raw text, for pairing with <see cref="FileText"/>.</summary>
    public const string FileLinkedText = "file.linked.text";

    /// <summary>List a Checkout's Terminals. Answered with <see cref="Terminals"/> or Error.</summary>
    public const string TerminalsList = "terminals.list";

    /// <summary>The open Terminals. Recipient: the requester.</summary>
    public const string Terminals = "terminals";

    /// <summary>Open (or reopen) one Terminal at a size. Answered with <see cref="Terminal"/> or Error.</summary>
    public const string TerminalOpen = "terminal.open";

    /// <summary>An opened Terminal's Id. Recipient: the requester.</summary>
    public const string Terminal = "terminal";

    /// <summary>Start streaming one Terminal. Answered with <see cref="Terminal"/> (scrollback follows as output).</summary>
    public const string TerminalAttach = "terminal.attach";

    /// <summary>Stop streaming one Terminal; the daemon keeps it. Answered with Ok.</summary>
    public const string TerminalDetach = "terminal.detach";

    /// <summary>End one Terminal. Answered with Ok or Error.</summary>
    public const string TerminalClose = "terminal.close";

    /// <summary>Keystrokes into an attached Terminal, unreliable. Recipient: a Harness.</summary>
    public const string TerminalInput = "terminal.input";

    /// <summary>Resize an attached Terminal, unreliable. Recipient: a Harness.</summary>
    public const string TerminalResize = "terminal.resize";

    /// <summary>How many output bytes the client has processed, unreliable. Recipient: a Harness.</summary>
    public const string TerminalAck = "terminal.ack";

    /// <summary>Bytes from an attached Terminal, unreliable and bounded. Recipient: the client attached to it.</summary>
    public const string TerminalOutput = "terminal.output";

    /// <summary>An attached Terminal ended. Recipient: the client attached to it.</summary>
    public const string TerminalExit = "terminal.exit";

    /// <summary>What the Build area's buttons mean on this host.</summary>
    public const string BuildsActions = "builds.actions";

    /// <summary>Every retained build, newest first. Answered with <see cref="Builds"/> or Error.</summary>
    public const string BuildsList = "builds.list";

    /// <summary>Retained builds, newest first. Recipient: the requester.</summary>
    public const string Builds = "builds";

    /// <summary>Watch build lifecycle changes. Answered with Ok.</summary>
    public const string BuildsWatch = "builds.watch";

    /// <summary>Stop watching build lifecycle changes. Answered with Ok.</summary>
    public const string BuildsUnwatch = "builds.unwatch";

    /// <summary>Create and start a Build. Answered with Build.</summary>
    public const string BuildStart = "build.start";

    /// <summary>One Build with its retained console output start. Recipient: the requester.</summary>
    public const string Build = "build";

    /// <summary>Read one Build's console output. Answered with Build or Error.</summary>
    public const string BuildRead = "build.read";

    /// <summary>Cancel an active Build's child subtree. Answered with <see cref="BuildCancelled"/> or Error.</summary>
    public const string BuildCancel = "build.cancel";

    /// <summary>Build cancellation was accepted, and console reading has stopped.</summary>
    public const string BuildCancelled = "build.cancelled";

    /// <summary>A Build lifecycle event. Recipient: build watchers. Meaning: read builds.list before applying it.</summary>
    public const string BuildsChanged = "builds.changed";

    /// <summary>
    /// Both halves are kept separate so that IsUnknownTypeMessage can recognise the refusal by its
    /// fixed start and end whatever type name sits between them. Changing either text breaks
    /// recognition against a Harness built with the old wording, so both ends of the channel must
    /// change together.
    /// </summary>
    private const string UnknownTypeStart = "The request type ";
    /// <summary>
    /// The closing half, matched with an ordinal EndsWith. For the type "foo.bar" the full body
    /// reads "The request type foo.bar is not known.", and both checks hold for it.
    /// </summary>
    private const string UnknownTypeEnd = " is not known.";

    /// <summary>The Error body an Agent sends back when it does not know the request's type, with the name included.</summary>
    public static string UnknownTypeMessage(string type) => UnknownTypeStart + type + UnknownTypeEnd;

    /// <summary>Whether an Error body is that refusal, so that a client can name the real fix instead of repeating it verbatim.</summary>
    internal static bool IsUnknownTypeMessage(string message) =>
        message.StartsWith(UnknownTypeStart, System.StringComparison.Ordinal) && message.EndsWith(UnknownTypeEnd, System.StringComparison.Ordinal);

    /// <summary>Every type a Harness may announce; everything else it puts in an envelope is an answer.</summary>
    public static IReadOnlySet<string> Events { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        TaskAck, TaskEvent, SessionUpdate, PromptsState, Notice, ConnectionDraft, HostProgress, SignInOpen, SignInResult, AuthServer, Accounts, McpChanged, MemoryChanged, RosterChanged, TerminalInput, TerminalResize, TerminalAck, TerminalOutput, TerminalExit, BuildsChanged,
    };
}
/// <summary>
/// Every value that crosses the channel is one JSON object:
/// <code>
/// { "type": "projects.list", "id": "f1c2...", "replyTo": null, "body": { } }
/// </code>
/// The Id names this message, so that an answer can say which request it refers to.
/// </summary>
public sealed record RemoteMessage(string Type, Guid Id, Guid? ReplyTo, JsonElement Body)
{
    /// <summary>The body as a type the caller expects, or <see cref="JsonException"/> when there is none to read.</summary>
    public T Read<T>() =>
        JsonSerializer.Deserialize<T>(Body, RemoteJson.Options)
        ?? throw new JsonException("The " + Type + " message has no body.");

    /// <summary>Returns this message when it is the expected reply; an error body or another type throws <see cref="RemoteErrorException"/>.</summary>
    public RemoteMessage Expect(string expected)
    {
        // An Error reply is checked before the type comparison, so a refusal surfaces with the
        // Agent's own code and message. Without this step, a refusal would look like a reply of
        // the wrong type and would be reported as "invalid".
        if (Type == RemoteMessageTypes.Error)
        {
            // Read throws JsonException when the body deserialises to null, so an Error message
            // without a body never reaches the throw below as a RemoteErrorException.
            var error = Read<RemoteError>();
            // The code is passed through unchanged, so RemoteErrorException.IsUnknownType can
            // still tell an unknown-type refusal, which carries the code "invalid" with that exact
            // message, from any other refusal.
            throw new RemoteErrorException(error.Code, error.Message);
        }
        // The comparison is ordinal and case-sensitive, so the expected name must be one of the
        // RemoteMessageTypes constants exactly as written. When expected is itself Error, the
        // branch above already threw, so this method never returns an Error message.
        if (Type != expected)
        {
            // This reuses the code "invalid", which IsUnknownType also checks. The message here
            // never matches the unknown-type wording, though, so a mismatched reply is never taken
            // for an outdated Harness.
            throw new RemoteErrorException("invalid", $"The reply is {Type}, not {expected}.");
        }
        // The same instance is returned, so a caller can chain Read on it, as in
        // reply.Expect(Projects).Read<T>().
        return this;
    }
}

/// <summary>Body of an Error message answering a request.</summary>
public sealed record RemoteError(string Code, string Message);

/// <summary>Body of an Ok message; no answer needs more than having succeeded.</summary>
public sealed record RemoteEmpty
{
    /// <summary>The only instance worth sending.</summary>
    public static RemoteEmpty Value { get; } = new();
}

/// <summary>The relayed request itself could not be carried or did not complete in time, rather than the destination Agent refusing it.</summary>
public sealed class RemoteUnavailableException : Exception
{
    /// <summary>A default message.</summary>
    public RemoteUnavailableException() : base("The other client is not connected.") { }

    /// <summary>A specific message.</summary>
    public RemoteUnavailableException(string message) : base(message) { }

    /// <summary>Keeps the cause when one could be reported.</summary>
    public RemoteUnavailableException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>An Agent refused a request; the message is the Agent's own words about why.</summary>
public sealed class RemoteErrorException : Exception
{
    /// <summary>A default code and message.</summary>
    public RemoteErrorException() : this("unavailable", "The request failed.") { }

    /// <summary>A default code.</summary>
    public RemoteErrorException(string message) : this("unavailable", message) { }

    /// <summary>A default code, keeping the failure that was reported.</summary>
    public RemoteErrorException(string message, Exception innerException) : base(message, innerException) => Code = "unavailable";

    /// <summary>A specific code and message.</summary>
    public RemoteErrorException(string code, string message) : base(message)
    {
        // Code is set only by the constructors and is never null when given through the
        // constructors that have no code parameter, since those pass "unavailable". Callers can
        // compare it with Code == "invalid" without a null check, unless null is passed here
        // directly.
        Code = code;
    }

    /// <summary>The refusal's code, so that a Project that cannot be chosen is not mistaken for a connection that failed.</summary>
    public string Code { get; }

    /// <summary>Whether the Harness does not know the request at all, rather than refusing it for its own reasons.</summary>
    public bool IsUnknownType => Code == "invalid" && RemoteMessageTypes.IsUnknownTypeMessage(Message);

    /// <summary>The single fix for a Harness that does not know the request.</summary>
    public const string OutdatedDestination = "Update that Harness to use this here.";

    /// <summary>What to show in place of <see cref="Exception.Message"/>: the one fix when the Harness does not have the request at all, otherwise what it said.</summary>
    public string Shown => IsUnknownType ? OutdatedDestination : Message;
}
/// <summary>One value a setting offers.</summary>
/// <param name="Label">What a Client shows for it.</param>
/// <param name="Value">The value the Agent answers with.</param>
public sealed record RemoteSettingChoice(string Value, string Label);

/// <summary>Every theme a Harness knows, and which one was chosen.</summary>
/// <param name="CurrentKey">The theme the Agent is using.</param>
/// <param name="Themes">The known themes.</param>
public sealed record RemoteThemes(string CurrentKey, IReadOnlyList<RemoteTheme> Themes);

/// <summary>One theme's description, without the files it draws with.</summary>
public sealed record RemoteTheme(string Key, string DisplayName, bool UserFile);
