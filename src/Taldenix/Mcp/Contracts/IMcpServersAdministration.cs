using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Mcp.Contracts;

public interface IMcpServersAdministration
{
    /// <summary>
    /// The callback receives a cancellation token and is awaited as a ValueTask. The subscription
    /// stays active until the returned handle is disposed asynchronously.
    /// </summary>
    ValueTask<IAsyncDisposable> SubscribeAsync(
        Func<CancellationToken, ValueTask> changed,
        CancellationToken cancellationToken);

    Task<McpServersPage> ReadAsync(
        Guid? projectId,
        CancellationToken cancellationToken);

    Task<McpServerView> ReadServerAsync(
        string controlKey,
        Guid? projectId,
        CancellationToken cancellationToken);

    /// <summary>
    /// This is the only read that is synchronous and takes no cancellation token. It is keyed by a
    /// plain key rather than a Control Key.
    /// </summary>
    McpLogView ReadLog(
        string key,
        Guid? projectId);

    /// <summary>
    /// The entry is raw JSON rather than a typed model. A null project id is allowed.
    /// </summary>
    Task<McpEdit> AddAsync(
        Guid? projectId,
        string name,
        JsonElement entry,
        CancellationToken cancellationToken);

    /// <summary>
    /// There is no project parameter, so the Control Key alone must identify the entry being
    /// replaced.
    /// </summary>
    Task<McpEdit> UpdateAsync(
        string controlKey,
        string name,
        JsonElement entry,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removal is addressed by Control Key alone, as with UpdateAsync.
    /// </summary>
    Task<CommandResult> RemoveAsync(
        string controlKey,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike most members here, the project is not optional, so enabling or disabling always names
    /// one project. A caller with only a user-wide context cannot use this without choosing a
    /// project.
    /// </summary>
    Task<CommandResult> SetEnabledAsync(
        string controlKey,
        Guid projectId,
        bool enabled,
        CancellationToken cancellationToken);

    Task<CommandResult> RetryAsync(
        string controlKey,
        Guid? projectId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Record a grant or a refusal of the consent an MCP server
    /// raised, attributed to a project.
    /// </summary>
    /// <remarks>
    /// The attribution is always explicit. An MCP server could
    /// be a user-level entry; a grant must still land on a project, and
    /// the project must say explicitly which one.
    /// </remarks>
    /// <param name="controlKey">The Control Key of the server asking.</param>
    /// <param name="projectId">The project the grant is attributed to.</param>
    /// <param name="granted">True to consent, false to refuse.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    Task<CommandResult> AllowAsync(
        string controlKey,
        Guid projectId,
        bool granted,
        CancellationToken cancellationToken);

    Task<CommandResult> SaveFilterAsync(
        string controlKey,
        Guid? projectId,
        McpToolFilter filter,
        CancellationToken cancellationToken);

    Task<CommandResult> ChooseAccountAsync(
        string controlKey,
        Guid? projectId,
        string accountId,
        CancellationToken cancellationToken);

    /// <summary>Create an account, optionally choosing it at once.</summary>
    Task<CommandResult> CreateAccountAsync(
        string controlKey,
        string label,
        Guid? assignTo,
        CancellationToken cancellationToken);

    Task<CommandResult> RenameAccountAsync(
        string controlKey,
        string accountId,
        string label,
        CancellationToken cancellationToken);

    Task<CommandResult> RemoveAccountAsync(
        string controlKey,
        string accountId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Project Keys whose choice points at the account, so removal can be
    /// confirmed.
    /// </summary>
    Task<IReadOnlyList<string>> ProjectsUsingAccountAsync(
        string controlKey,
        string accountId,
        CancellationToken cancellationToken);

    /// <summary>
    /// The caller supplies the presenter that shows the authorization step. CancelSignIn takes the
    /// same key and project pair.
    /// </summary>
    Task<CommandResult> SignInAsync(
        string controlKey,
        Guid? projectId,
        IAuthorizationPresenter presenter,
        CancellationToken cancellationToken);

    void CancelSignIn(
        string controlKey,
        Guid? projectId);

    Task<CommandResult> SignOutAsync(
        string controlKey,
        Guid? projectId,
        CancellationToken cancellationToken);

    /// <summary>
    /// This returns nothing, so the secret entry only starts here and its outcome is not reported
    /// to the caller.
    /// </summary>
    void StartSecretEntry(
        string controlKey,
        Guid? projectId,
        string name);
}
