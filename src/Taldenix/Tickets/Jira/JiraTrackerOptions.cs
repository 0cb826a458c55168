using System.Net.Http;

namespace Taldenix.Tickets.Jira;

/// <summary>
/// The settings for one Jira Cloud site, whose API is reached through the Atlassian gateway.
/// </summary>
public sealed class JiraTrackerOptions
{
	/// <summary>The Jira instance, for example <c>https://example.atlassian.net</c>.</summary>
	public required Uri SiteUrl { get; init; }

	/// <summary>
	/// The Atlassian cloud ID, when it is known and the site need not be asked. Scoped tokens
	/// are spent at <c>https://api.atlassian.com</c>; without a cloud ID the provider discovers
	/// it from the site's public tenant info document.
	/// </summary>
	public string? CloudId { get; init; }

	/// <summary>The largest number of issues one search returns.</summary>
	public int PageSize { get; init; } = 100;

	/// <summary>
	/// For reads only. A write that got no response is not repeated, because Jira may
	/// have acted on it: the provider reports the call's fate as unknown and leaves the
	/// reconciliation to the caller.
	/// </summary>
	public int MaxAttempts { get; init; } = 4;

	/// <summary>
	/// The ceiling on any single back-off wait, whether it comes from the doubling schedule or from
	/// a Retry-After header. With the defaults, the waits are 1, 2 and 4 seconds, so a long
	/// Retry-After is cut to 60 seconds.
	/// </summary>
	public TimeSpan MaxRetryDelay { get; init; } = TimeSpan.FromSeconds(60);
}
