/*
 * Holds the fixed string values that the remote-session protocol exchanges, grouped into static
 * classes of const strings with one class per field, such as prompt kinds, URL states and actions,
 * stream modes, error codes, page kinds and settings editors. Nothing here holds state or runs
 * logic, so code on both ends can compare against these constants instead of repeating literals.
 * The same text appears in more than one class: "failed" in three, "retry" in three and "cancel"
 * in two. A value therefore has meaning only together with the field it is sent in.
 */
namespace Taldenix.Agent.Remote;

/// <summary>
/// Shared machine values for the remote-session protocol.
/// </summary>
public static class RemotePromptKinds
{
    public const string Confirm = "confirm";
    public const string Ask = "ask";
    public const string Form = "form";
    public const string Secret = "secret";
    public const string Consent = "consent";
    public const string UrlAction = "urlAction";
    public const string Password = "password";
}

public static class RemoteUrlStates
{
    public const string Pending = "pending";
    public const string Completed = "completed";
    public const string Failed = "failed";
}

public static class RemoteUrlActions
{
    public const string Open = "open";
    public const string Cancel = "cancel";
    public const string Retry = "retry";
    public const string SignOut = "signOut";
    public const string OpenedElsewhere = "openedElsewhere";
}

public static class RemoteFormFieldKinds
{
    /// <summary>
    /// The wire values differ from the constant names. Text sends "string" and WholeNumber sends
    /// "integer", so the receiving side has to match those strings, not the member names.
    /// </summary>
    public const string Text = "string";
    public const string Number = "number";
    public const string WholeNumber = "integer";
    public const string Boolean = "boolean";
    public const string Choice = "choice";
    public const string MultipleChoice = "multipleChoice";
}

public static class RemoteConnectionFieldKinds
{
    /// <summary>
    /// Text here sends "text" rather than the "string" used by RemoteFormFieldKinds.Text, so the
    /// two field-kind sets are not interchangeable even where their member names match.
    /// </summary>
    public const string Text = "text";
    public const string Secret = "secret";
    public const string Choice = "choice";
    public const string Boolean = "boolean";
    public const string Number = "number";
    public const string Group = "group";
}

public static class RemoteStreamModes
{
    public const string Append = "append";
    public const string Replace = "replace";
    public const string End = "end";
}

public static class RemoteTaskEventKinds
{
    public const string Running = "running";
    public const string Question = "question";
    public const string Answered = "answered";
    public const string Completed = "completed";
    public const string Failed = "failed";
}

public static class RemoteHostStages
{
    public const string Preparing = "preparing";
    public const string Building = "building";
    public const string Receiving = "receiving";
    public const string Waiting = "waiting";
    public const string Installing = "installing";
    public const string Updated = "updated";
    public const string RolledBack = "rolledBack";
    public const string Failed = "failed";
}

public static class RemoteErrorCodes
{
    /// <summary>
    /// Error codes are snake_case, unlike the camelCase values in most other classes, and each is
    /// sent in exactly this spelling.
    /// </summary>
    public const string NotFound = "not_found";
    public const string AlreadyClosed = "already_closed";
    public const string Invalid = "invalid";
    public const string UnsupportedKind = "unsupported_kind";
    public const string Unavailable = "unavailable";
}

public static class RemoteInteractionKinds
{
    public const string Device = "device";
    public const string Browser = "browser";
    public const string Prerequisite = "prerequisite";
}

public static class RemoteFileKinds
{
    public const string Image = "image";
    public const string Pdf = "pdf";
    public const string Office = "office";
    public const string Text = "text";
    public const string Other = "other";
}

/// <summary>File-viewer version selectors a client may request.</summary>
public static class RemoteFileVersions
{
    public const string Worktree = "worktree";
    public const string Index = "index";
    /// <summary>
    /// Unlike Worktree and Index, this is only a leading part ending in a colon, so a selector that
    /// carries it has more text after it and cannot be recognised by equality alone.
    /// </summary>
    public const string CommitPrefix = "commit:";
}

public static class RemotePageKinds
{
    /// <summary>
    /// Page kinds use hyphenated lowercase values such as "auth-server", a different style from the
    /// camelCase "toolSources" used by RemoteSettingEditors.ToolSources.
    /// </summary>
    public const string Usage = "usage";
    public const string Topics = "topics";
    public const string About = "about";
    public const string AuthServer = "auth-server";
    public const string ToolSources = "tool-sources";
    public const string McpServers = "mcp-servers";
    public const string MemorySources = "memory-sources";
}

/// <summary>Settings control values.</summary>
public static class RemoteSettingEditors
{
    /// <summary>
    /// nameof yields the identifier text, so Boolean sends "Boolean" with a capital first letter.
    /// Text below likewise sends "String", not "text".
    /// </summary>
    public const string Boolean = nameof(Boolean);
    /// <summary>
    /// This literal is capitalised to match Boolean, Number and Text, while every editor from
    /// Choice onward uses a lowercase-first value.
    /// </summary>
    public const string WholeNumber = "Integer";
    public const string Number = nameof(Number);
    public const string Text = nameof(String);
    public const string Choice = "choice";
    public const string StringList = "stringList";
    public const string ChoiceList = "choiceList";
    public const string Theme = "theme";
    public const string Typography = "typography";
    public const string Embedding = "embedding";
    public const string Rules = "rules";
    public const string Profiles = "profiles";
    public const string ToolSources = "toolSources";
    public const string Mcp = "mcp";
}

public static class RemoteOwnerKinds
{
    public const string Project = "project";
    public const string Session = "session";
    public const string Worker = "worker";
}

public static class RemoteQueueEditActions
{
    public const string Begin = "begin";
    public const string Save = "save";
    public const string Cancel = "cancel";
}

public static class RemoteQueueSaveStatuses
{
    public const string Saved = "saved";
    public const string NotWaiting = "notWaiting";
    public const string HoldEnded = "holdEnded";
}

public static class RemotePluginActions
{
    public const string Select = "select";
    public const string Fallback = "fallback";
    public const string Retry = "retry";
    public const string Remove = "remove";
    public const string Forget = "forget";
    /// <summary>
    /// ClearLog sends all-lowercase "clearlog", as do SignIn, CancelSignIn and SignOut in
    /// RemoteMcpActions, whereas RemoteUrlActions.SignOut sends "signOut".
    /// </summary>
    public const string ClearLog = "clearlog";
    public const string Switch = "switch";
}

public static class RemoteMcpActions
{
    public const string Add = "add";
    public const string Update = "update";
    public const string Remove = "remove";
    public const string Enable = "enable";
    public const string Allow = "allow";
    public const string Retry = "retry";
    public const string Filter = "filter";
    /// <summary>
    /// The account actions share the dotted "account." head, while every other value in this class
    /// is a single word.
    /// </summary>
    public const string AccountChoose = "account.choose";
    public const string AccountCreate = "account.create";
    public const string AccountRename = "account.rename";
    public const string AccountRemove = "account.remove";
    public const string AccountProjects = "account.projects";
    public const string SignIn = "signin";
    public const string CancelSignIn = "cancelsignin";
    public const string SignOut = "signout";
    public const string Secret = "secret";
}

public static class RemoteSelectionModes
{
    /// <summary>
    /// Each value is the identifier's own text, "BundledDefault" and "Explicit". A rename that also
    /// updates the nameof therefore changes what is sent.
    /// </summary>
    public const string BundledDefault = nameof(BundledDefault);
    public const string Explicit = nameof(Explicit);
}
