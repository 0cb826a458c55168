using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts;

namespace Taldenix.Agent.Plugins.Memory;

/// <summary>Binds dependent retrieval and read work to one host account boundary.</summary>
internal sealed class AccountContextSearch : IIndexedSearch
{
    private readonly IIndexedSearch search;
    private readonly Func<CancellationToken, ValueTask<TaldenixAccountIdentity?>> currentAccount;

    /// <summary>Initialises a guarded search boundary.</summary>
    public AccountContextSearch(IIndexedSearch search, Func<CancellationToken, ValueTask<TaldenixAccountIdentity?>> currentAccount)
    {
        this.search = search;
        this.currentAccount = currentAccount;
    }

    /// <summary>Searches content from the account bound before the request started.</summary>
    public Task<SearchReply<SearchResult>> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default)
        => ExecuteAsync(key => search.SearchAsync(request with { Domain = SearchDomain.Content, AccountKey = key }, cancellationToken), cancellationToken);

    /// <summary>Reads content from the account bound before the request started.</summary>
    public Task<SearchReply<IndexedReadResult>> ReadAsync(IndexedReadRequest request, CancellationToken cancellationToken = default)
        => ExecuteAsync(key => search.ReadAsync(request with { Domain = SearchDomain.Content, AccountKey = key }, cancellationToken), cancellationToken);

    /// <summary>
    /// Reads the account before and after the operation; the result is returned only if RequireSame
    /// does not throw, so a sign-in change during the call yields no result.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(Func<string, Task<T>> operation, CancellationToken token)
    {
        var account = await currentAccount(token).ConfigureAwait(false);
        // The wrapped requests replace any caller-supplied Domain and AccountKey with Content and
        // the key of the first account reading.
        var result = await operation(SignedInAccount.Key(account)).ConfigureAwait(false);
        // Keeps the first reading for comparison with the second.
        var after = account;
        account = await currentAccount(token).ConfigureAwait(false);
        SignedInAccount.RequireSame(after, account);
        return result;
    }
}
