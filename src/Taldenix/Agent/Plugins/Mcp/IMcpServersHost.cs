/*
 * Contract between the server settings pages and their host. Three events push a bare change
 * signal, appended log text and a selection change, while async queries return projects, rows and
 * details, and commands return a CommandResult or McpEditResult. Most calls name a server by its
 * control key, and many also take a project id. Problems, HasPluginLog and ReadLog are
 * synchronous. All other methods except CancelSignIn and LogFailure return a Task.
 */
using Taldenix.Agent.Sdk;
using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

// The surface the page-backing host offers to the Model Context Protocol settings pages: the
// effective server list and problems, the fixed detail vocabulary,
// and the configuration, live control, trust and log-reveal requests the preferences,
// management, repair and trusted-login screens call.
internal interface IMcpServersHost
{
    /// <summary>
    /// Changed carries no data, so a listener sees the new state only by calling the query methods
    /// again.
    /// </summary>
    event Action Changed;

    event Action<string> LogAppended;

    event Action<Guid?> SelectionChanged;

    Task<IReadOnlyList<ProjectSnapshot>> ListProjectsAsync(CancellationToken cancellationToken);

    Task<Guid?> SelectedProjectAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<McpServerRowState>> RowsAsync(Guid? projectId, CancellationToken cancellationToken);

    IReadOnlyList<McpOriginProblem> Problems(Guid? projectId = null);

    bool HasPluginLog { get; }

    McpServerLogPage ReadLog(string key, Guid? projectId);

    Task<McpServerDetails> DetailsAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken);

    Task<McpEditResult> AddAsync(Guid? projectId, string name, JsonElement entry, CancellationToken cancellationToken);

    Task<McpEditResult> UpdateAsync(string controlKey, string name, JsonElement entry, CancellationToken cancellationToken);

    Task<CommandResult> RemoveAsync(string controlKey, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike most requests here, enabling and AllowAsync take a non-nullable project id, so
    /// neither has a form without a project.
    /// </summary>
    Task<CommandResult> SetEnabledAsync(string controlKey, Guid projectId, bool enabled, CancellationToken cancellationToken);

    Task<CommandResult> RetryAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken);

    Task<CommandResult> SaveFilterAsync(string controlKey, Guid? projectId, McpToolFilterRule rule, CancellationToken cancellationToken);

    Task<CommandResult> ChooseAccountAsync(string controlKey, Guid? projectId, string accountId, CancellationToken cancellationToken);

    Task<CommandResult> CreateAccountAsync(string controlKey, string label, Guid? assignTo, CancellationToken cancellationToken);

    Task<CommandResult> RenameAccountAsync(string controlKey, string accountId, string label, CancellationToken cancellationToken);

    Task<CommandResult> RemoveAccountAsync(string controlKey, string accountId, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> ProjectsUsingAccountAsync(string controlKey, string accountId, CancellationToken cancellationToken);

    Task<CommandResult> SignOutAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken);

    Task<CommandResult> AllowAsync(string controlKey, Guid projectId, bool granted, CancellationToken cancellationToken);

    /// <summary>
    /// SignInAsync takes no cancellation token. CancelSignIn is the matching synchronous call, with
    /// the same control key and project arguments.
    /// </summary>
    Task<CommandResult> SignInAsync(string controlKey, Guid? projectId);

    void CancelSignIn(string controlKey, Guid? projectId);

    Task RevealPromptsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Like SignInAsync, this request takes no cancellation token.
    /// </summary>
    Task<CommandResult> EnterSecretAsync(string controlKey, Guid? projectId, string name);

    void LogFailure(string operation, Exception error);
}
