/*
 * Keeps each control's MCP accounts as one settings item under the accounts key at user level, and
 * keeps its account assignments under the assignment key at user level and at each project level.
 * Reads report failure as null or as an unreadable assignment whenever a needed item has a problem
 * or does not parse. A missing accounts item reads as the single implicit Default account. Writers
 * take one shared semaphore, read the current item with its hash and pass that hash back to
 * ChangeAsync. Require then throws ChangedSinceRead when the stored item no longer matches.
 * OnSettingChanged invalidates the changed key and raises Changed so listeners can re-read.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Mcp.Contracts;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Reads and replaces MCP accounts and their project assignments.</summary>
internal sealed class McpAccountStore : IDisposable
{
    internal const string AccountsKey = "accounts";
    internal const string AssignmentsKey = "accountAssignments";
    internal const string DefaultId = "default";
    internal const string DefaultLabel = "Default";
    /// <summary>
    /// Message placed in a resolution when the accounts or an assignment level cannot be read.
    /// </summary>
    internal const string Unreadable = $"The saved accounts could not be read";
    internal const string ChangedSinceRead = "The accounts changed since they were read. Review them and try again.";
    /// <summary>
    /// Applies to the label after trimming.
    /// </summary>
    internal const int MaxLabel = 64;

    private readonly McpSettingItems items;
    /// <summary>
    /// Supplies the project ids that reading, removing and deleting visit.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<Guid>>> roster;
    /// <summary>
    /// Only writers take this one-slot gate, so a read can interleave with a write on the same
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    internal McpAccountStore(IPluginSettings settings, Func<CancellationToken, Task<IReadOnlyList<Guid>>> roster)
    {
        items = new McpSettingItems(settings);
        this.roster = roster;
    }

    internal event Action<Guid?>? Changed;

    internal McpLog Log { get => items.Log; set => items.Log = value; }

    /// <summary>
    /// Other setting keys are ignored; Changed receives the context's project id, which is null for
    /// a user-level change.
    /// </summary>
    internal void OnSettingChanged(PluginSettingChanged change)
    {
        if (change.Key != AccountsKey && change.Key != AssignmentsKey)
        {
            return;
        }
        items.Invalidate(change.Key, change.Context);
        Changed?.Invoke(change.Context.ProjectId);
    }

    /// <summary>The control's accounts and the project assignments the user may see — unreadable as a unit.</summary>
    internal async Task<McpAccounts?> ReadAsync(string controlKey, CancellationToken cancellationToken)
    {
        if (await AccountsAsync(controlKey, cancellationToken).ConfigureAwait(false) is not { } accounts)
        {
            return null;
        }
        // An unreadable user-level assignment fails the whole read, because the user-level
        // assignment is the fallback for every project.
        if (await AssignmentAsync(controlKey, null, cancellationToken).ConfigureAwait(false) is not { Readable: true } user)
        {
            return null;
        }
        var projects = new Dictionary<Guid, string>();
        // A project whose assignment is unreadable or absent is left out of the map instead of
        // failing the read.
        foreach (var projectId in await roster(cancellationToken).ConfigureAwait(false))
        {
            if (await AssignmentAsync(controlKey, projectId, cancellationToken).ConfigureAwait(false) is { Readable: true, AccountId: { } id })
            {
                projects[projectId] = id;
            }
        }
        return new McpAccounts(accounts.Accounts, projects, user.AccountId);
    }

    /// <summary>The account to attach for a project — its own, else its server's default, else the server's.</summary>
    internal async Task<McpAccountResolution> ResolveAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        if (await AccountsAsync(controlKey, cancellationToken).ConfigureAwait(false) is not { } accounts)
        {
            return new McpAccountResolution(null, Unreadable, Assigned: false);
        }
        // With a project the project level is checked first and the user level second; without
        // one, only the user level is checked.
        foreach (var level in projectId is null ? new Guid?[] { null } : new Guid?[] { projectId, null })
        {
            var assignment = await AssignmentAsync(controlKey, level, cancellationToken).ConfigureAwait(false);
            if (!assignment.Readable)
            {
                return new McpAccountResolution(null, Unreadable, Assigned: false);
            }
            // An assignment naming an account that is no longer in the list does not stop the
            // search. Example: the project names "x", which was removed, and the user level names
            // "default", so the Default account is returned with Assigned false.
            if (assignment is { AccountId: { } assigned } && accounts.Accounts.FirstOrDefault(account => account.Id == assigned) is { } account)
            {
                return new McpAccountResolution(account, null, Assigned: level is not null);
            }
        }
        // AccountsAsync only returns non-empty lists, so index 0 exists when no "default" id is
        // present.
        return new McpAccountResolution(
            accounts.Accounts.FirstOrDefault(account => account.Id == DefaultId) ?? accounts.Accounts[0], null, Assigned: false);
    }

    /// <summary>The saved label of an account, or null when it is not on disk.</summary>
    internal async Task<string?> LabelAsync(string controlKey, string? accountId, CancellationToken cancellationToken)
    {
        // A null id stands for the Default account.
        var id = accountId ?? DefaultId;
        var accounts = await AccountsAsync(controlKey, cancellationToken).ConfigureAwait(false);
        return accounts?.Accounts.FirstOrDefault(account => account.Id == id)?.Label;
    }

    internal async Task<McpAccount> CreateAsync(string controlKey, string? label, CancellationToken cancellationToken, string? id = null)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await WritableAccountsAsync(controlKey, cancellationToken).ConfigureAwait(false);
            // Without an id, a 32-hex-digit GUID string is used. Passing a null id to ValidLabel
            // compares the label against every existing account.
            var created = new McpAccount(id ?? Guid.NewGuid().ToString("N"), ValidLabel(current.Accounts, label, null));
            // When nothing was saved yet, the list holds the implicit Default account, so it is
            // saved together with the new one.
            await SaveAccountsAsync(controlKey, current.Accounts.Concat([created]).ToArray(), current.Hash, cancellationToken).ConfigureAwait(false);
            return created;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Assigns an account to a project, or clears the assignment back to the inherited account.</summary>
    internal async Task AssignAsync(string controlKey, Guid? projectId, string? accountId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The account is checked only when one is being assigned; clearing needs no account
            // lookup.
            if (accountId is not null)
            {
                Existing((await WritableAccountsAsync(controlKey, cancellationToken).ConfigureAwait(false)).Accounts, accountId);
            }
            var assignment = await AssignmentAsync(controlKey, projectId, cancellationToken).ConfigureAwait(false);
            if (!assignment.Readable)
            {
                throw new InvalidDataException("The saved accounts could not be read, so they were not changed.");
            }
            // A null hash on a readable assignment means no item exists, so clearing it writes
            // nothing.
            if (accountId is null && assignment.Hash is null)
            {
                return;
            }
            // A null value clears the item at this level, so the level inherits again.
            var value = accountId is null ? (JsonElement?)null : JsonSerializer.SerializeToElement(new AssignmentItem(accountId), McpSettingItems.Json);
            McpSettingItems.Require(await items.ChangeAsync(AssignmentsKey, projectId, controlKey, value, assignment.Hash, cancellationToken).ConfigureAwait(false), ChangedSinceRead);
        }
        finally
        {
            gate.Release();
        }
    }

    internal async Task RenameAsync(string controlKey, string accountId, string? label, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await WritableAccountsAsync(controlKey, cancellationToken).ConfigureAwait(false);
            // Passing the account's own id lets a rename change only letter case without being
            // seen as a duplicate.
            var renamed = Existing(current.Accounts, accountId) with { Label = ValidLabel(current.Accounts, label, accountId) };
            await SaveAccountsAsync(controlKey, current.Accounts.Select(item => item.Id == accountId ? renamed : item).ToArray(), current.Hash, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    internal async Task RemoveAsync(string controlKey, string accountId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await WritableAccountsAsync(controlKey, cancellationToken).ConfigureAwait(false);
            // An unknown id throws before the count and default checks run.
            Existing(current.Accounts, accountId);
            if (current.Accounts.Count == 1)
            {
                throw new InvalidOperationException("The last account of a server cannot be removed.");
            }
            if (accountId == DefaultId)
            {
                throw new InvalidOperationException("The default account cannot be removed. Rename it instead.");
            }
            await SaveAccountsAsync(controlKey, current.Accounts.Where(item => item.Id != accountId).ToArray(), current.Hash, cancellationToken).ConfigureAwait(false);
            // After the account list is saved, assignments naming the removed account are cleared
            // at the user level and at each roster project. These ChangeAsync results are not
            // passed to Require. Unreadable assignments have no AccountId and are left as they
            // are.
            foreach (var level in await LevelsAsync(cancellationToken).ConfigureAwait(false))
            {
                var assignment = await AssignmentAsync(controlKey, level, cancellationToken).ConfigureAwait(false);
                if (assignment.AccountId == accountId)
                {
                    await items.ChangeAsync(AssignmentsKey, level, controlKey, null, assignment.Hash, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    internal async Task DeleteAsync(string controlKey, CancellationToken cancellationToken)
    {
        // The control is gone with its only writer, so its entries leave with it: a reinstalled
        // control under the same dependency key starts clean instead of inheriting project
        // assignments that point at accounts nobody can see any more.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reads the raw item without parsing, so an entry is removed even when its value would
            // not deserialize.
            if (McpSettingItems.Item(await items.ReadAsync(AccountsKey, null, cancellationToken).ConfigureAwait(false), controlKey) is { } accounts)
            {
                McpSettingItems.Require(await items.ChangeAsync(AccountsKey, null, controlKey, null, accounts.Hash, cancellationToken).ConfigureAwait(false), ChangedSinceRead);
            }
            foreach (var level in await LevelsAsync(cancellationToken).ConfigureAwait(false))
            {
                if (McpSettingItems.Item(await items.ReadAsync(AssignmentsKey, level, cancellationToken).ConfigureAwait(false), controlKey) is { } assignment)
                {
                    McpSettingItems.Require(await items.ChangeAsync(AssignmentsKey, level, controlKey, null, assignment.Hash, cancellationToken).ConfigureAwait(false), ChangedSinceRead);
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Every level: the user's own assignment, then each project of the roster.</summary>
    private async Task<IReadOnlyList<Guid?>> LevelsAsync(CancellationToken cancellationToken) =>
        [null, .. await roster(cancellationToken).ConfigureAwait(false)];

    private async Task SaveAccountsAsync(string controlKey, IReadOnlyList<McpAccount> accounts, string? expectedHash, CancellationToken cancellationToken)
    {
        // Writes the whole list as one item, replacing the previous list.
        var value = JsonSerializer.SerializeToElement(new AccountsItem(accounts.ToArray()), McpSettingItems.Json);
        McpSettingItems.Require(await items.ChangeAsync(AccountsKey, null, controlKey, value, expectedHash, cancellationToken).ConfigureAwait(false), ChangedSinceRead);
    }

    /// <summary>
    /// Turns an unreadable list into an exception, so a write never replaces data it could not
    /// read.
    /// </summary>
    private async Task<ReadAccounts> WritableAccountsAsync(string controlKey, CancellationToken cancellationToken) =>
        await AccountsAsync(controlKey, cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("The saved accounts could not be read, so they were not changed.");

    private static McpAccount Existing(IReadOnlyList<McpAccount> accounts, string accountId) =>
        accounts.FirstOrDefault(account => account.Id == accountId) ?? throw new InvalidOperationException("The account no longer exists.");

    private static string ValidLabel(IReadOnlyList<McpAccount> accounts, string? label, string? accountId)
    {
        // A null label becomes empty and fails the length check. Example: "  Work  " trims to
        // "Work", 4 characters.
        var trimmed = (label ?? string.Empty).Trim();
        if (trimmed.Length is < 1 or > MaxLabel)
        {
            throw new ArgumentException($"An account name must be 1 to {MaxLabel} characters.", nameof(label));
        }
        // The comparison ignores case, so "work" clashes with another account's "Work", but not
        // with the account being renamed.
        if (accounts.Any(account => account.Id != accountId && string.Equals(account.Label, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"This server already has an account named \"{trimmed}\".", nameof(label));
        }
        return trimmed;
    }

    /// <summary>The control's accounts, defaulting to the implicit "Default" account when none are saved.</summary>
    private async Task<ReadAccounts?> AccountsAsync(string controlKey, CancellationToken cancellationToken)
    {
        // A problem with the whole view makes the accounts unreadable.
        if (await items.ReadAsync(AccountsKey, null, cancellationToken).ConfigureAwait(false) is not { Problem: null } view)
        {
            return null;
        }
        if (McpSettingItems.Item(view, controlKey) is not { } item)
        {
            // The null hash marks the implicit account, which is not yet stored.
            return new ReadAccounts(new[] { new McpAccount(DefaultId, DefaultLabel) }, null);
        }
        if (item.Problem is not null)
        {
            return null;
        }
        try
        {
            var value = JsonSerializer.Deserialize<AccountsItem>(item.Value, McpSettingItems.Json);
            // An empty array, or any account with an empty id or label, makes the whole list
            // unreadable.
            if (value?.Accounts is not { Length: > 0 } accounts
                || accounts.Any(account => account is not { Id.Length: > 0, Label.Length: > 0 }))
            {
                return null;
            }
            return new ReadAccounts(accounts, item.Hash);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>An assignment is readable when it is absent or names a non-empty account id.</summary>
    private async Task<Assignment> AssignmentAsync(string controlKey, Guid? projectId, CancellationToken cancellationToken)
    {
        // A view with a problem gives unreadable with no hash. An absent item gives readable with
        // no account. A broken item gives unreadable, keeping its hash.
        if (await items.ReadAsync(AssignmentsKey, projectId, cancellationToken).ConfigureAwait(false) is not { Problem: null } view)
        {
            return new Assignment(false, null, null);
        }
        if (McpSettingItems.Item(view, controlKey) is not { } item)
        {
            return new Assignment(true, null, null);
        }
        if (item.Problem is not null)
        {
            return new Assignment(false, null, item.Hash);
        }
        try
        {
            var value = JsonSerializer.Deserialize<AssignmentItem>(item.Value, McpSettingItems.Json);
            // An empty or missing account id counts as unreadable, not as a cleared assignment.
            return value is { AccountId.Length: > 0 }
                ? new Assignment(true, value.AccountId, item.Hash)
                : new Assignment(false, null, item.Hash);
        }
        catch (JsonException)
        {
            return new Assignment(false, null, item.Hash);
        }
    }

    public void Dispose() => gate.Dispose();

    /// <summary>
    /// Hash is null only for the implicit Default list.
    /// </summary>
    private sealed record ReadAccounts(IReadOnlyList<McpAccount> Accounts, string? Hash);

    /// <summary>
    /// Readable false means the level's stored state could not be read.
    /// </summary>
    private sealed record Assignment(bool Readable, string? AccountId, string? Hash);

    /// <summary>
    /// JSON shape of the accounts item stored for a control.
    /// </summary>
    internal sealed record AccountsItem(McpAccount[] Accounts);

    /// <summary>
    /// JSON shape of a single level's assignment item.
    /// </summary>
    internal sealed record AssignmentItem(string AccountId);
}
