namespace Taldenix.Tickets.Jira;

/// <summary>
/// An Atlassian account's email and its scoped API token, sent as a Basic credential.
/// </summary>
public sealed record JiraCredential(string Email, string ApiToken);
