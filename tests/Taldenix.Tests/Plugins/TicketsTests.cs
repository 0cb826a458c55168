/*
 * Exercises two ticket backends. The Jira provider drives a whole ticket lifecycle over HTTP, with
 * every request answered in-process by JiraCloudStandIn. The local SQLite database is checked for
 * its schema version guard. The Jira test chains its steps on one provider, so each later
 * assertion depends on the keys, checklist items and comments that earlier steps left behind.
 */
using Taldenix.Stubs.JiraCloud;
using Taldenix.Tickets;
using Taldenix.Tickets.Jira;
using Taldenix.Tickets.Local;
using Xunit;

namespace Taldenix.Tests.Plugins;

public sealed class TicketsTests
{
    private sealed class Credentials : IJiraCredentialSource
    {
        /// <summary>
        /// Returns the same credential on every call, already completed through
        /// ValueTask.FromResult, so the provider never waits on a credential lookup.
        /// </summary>
        public ValueTask<JiraCredential> GetAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult(new JiraCredential("dev@example.test", "token"));
    }

    [Fact]
    public async Task JiraProviderWorksTicketsThroughTheSite()
    {
        var site = new Uri("https://standin.atlassian.net");
        var jira = new JiraCloudStandIn(site);
        var provider = new JiraTicketProvider(new HttpClient(jira), new Credentials(), new JiraTrackerOptions { SiteUrl = site });

        var epic = await provider.CreateAsync("TAL", TicketType.Epic, new TicketDraft("Ship plugins", [new TicketSection("Goal", "Every plugin loads.")]));
        var story = await provider.CreateAsync("TAL", TicketType.Story, new TicketDraft("Package the viewer", []) { ParentKey = epic.Key, Labels = ["plugins"] });
        // Keys are numbered within the project in creation order, so the epic gets TAL-1 and the
        // story TAL-2. The epic's sections come back by heading.
        Assert.Equal(("TAL-1", "TAL-2", "Every plugin loads."), (epic.Key, story.Key, epic.DescriptionSections.Single(s => s.Heading == "Goal").Text));

        var items = await provider.ChangeChecklistAsync(story.Key, new ChecklistChange(ChecklistOperation.Add, ["write plugin.json", "copy the dll"], []));
        // Checklist indexes here count from one: checking index 2 marks the second added item,
        // "copy the dll", which gives the done flags false, true.
        items = await provider.ChangeChecklistAsync(story.Key, new ChecklistChange(ChecklistOperation.Check, [], [2]));
        Assert.Equal([false, true], (await provider.GetAsync(story.Key)).Checklist.Select(item => item.Done));

        await provider.TransitionAsync(story.Key, "in progress");
        var first = await provider.CommentAsync(story.Key, "Started.", null);
        await provider.CommentAsync(story.Key, "Which folder?", first.Id);
        var thread = await provider.ListCommentsAsync(story.Key);
        // Each comment's ReplyTo holds the Id of the comment it answers: the top-level comment has
        // null, and the reply carries first.Id.
        Assert.Equal([(null, "Started."), (first.Id, "Which folder?")], thread.Select(c => (c.ReplyTo, c.Body)));

        var children = await provider.ListChildrenAsync(epic.Key);
        // The transition name "in progress" is matched to the status named "In Progress", and that
        // status is reported in the InProgress category.
        Assert.Equal(("TAL-2", "In Progress", TicketStatusCategory.InProgress), (children.Single().Key, children[0].Status.Name, children[0].Status.Category));
        // A status with no transition available from the story's current status is expected to
        // throw rather than leave the status unchanged.
        await Assert.ThrowsAsync<TicketTransitionException>(() => provider.TransitionAsync(story.Key, "Blocked"));
    }

    [Fact]
    public async Task LocalDatabaseCreatesItsSchemaOnceAndRefusesOtherVersions()
    {
        var path = Path.Combine(Path.GetTempPath(), $"tickets-{Guid.NewGuid():N}.db");
        var database = new LocalTicketDatabase(path);
        // The first open creates the schema. The empty block disposes the connection before the
        // next open reuses the same file.
        await using (var connection = await database.OpenAsync(CancellationToken.None)) { }
        await using (var connection = await database.OpenAsync(CancellationToken.None))
        {
            var command = connection.CreateCommand();
            // The SQLite user_version header is overwritten with a value other than the one the
            // database wrote, so the next open finds a schema version it does not accept.
            command.CommandText = "PRAGMA user_version = 7;";
            await command.ExecuteNonQueryAsync();
        }
        var refused = await Assert.ThrowsAsync<TicketProviderException>(() => database.OpenAsync(CancellationToken.None));
        // The refusal is reported as a TicketProviderException of kind Configuration, not as a
        // data or transport failure.
        Assert.Equal(TicketFailureKind.Configuration, refused.Kind);
    }
}
