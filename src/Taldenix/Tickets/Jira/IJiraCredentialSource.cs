/*
 * Supplies a Jira credential through an asynchronous, cancellable call.
 */
namespace Taldenix.Tickets.Jira;

public interface IJiraCredentialSource
{
    ValueTask<JiraCredential> GetAsync(CancellationToken cancellationToken = default);
}
