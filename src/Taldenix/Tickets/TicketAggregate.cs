namespace Taldenix.Tickets;

/// <summary>One checklist item as the domain sees it — no persistence, no markdown.</summary>
/// <param name="Position">One-based place on the list.</param>
/// <param name="Text">What needs doing.</param>
/// <param name="Done">Whether it has been done.</param>
public sealed record ChecklistItem(int Position, string Text, bool Done);

/// <summary>What to do to a checklist. The position-only verbs — <c>check n</c>, <c>uncheck n</c>, <c>remove n</c> —
/// carry their positions and no lines.</summary>
/// <param name="Operation">The verb.</param>
/// <param name="Lines">The text to add, or the whole new list for <c>replace</c>.</param>
/// <param name="Positions">The 1-based places an item operation applies to, in the order given.</param>
public sealed record ChecklistChange(ChecklistOperation Operation, IReadOnlyList<string> Lines, IReadOnlyList<int> Positions);

/// <summary>The checklist rules: every checklist change is checked and applied by <see cref="Apply"/>.</summary>
internal static class ChecklistRules
{
    /// <summary>The checklist after a change, renumbered from 1.</summary>
    /// <param name="items">The checklist now, in order.</param>
    /// <param name="change">What to do to it.</param>
    /// <exception cref="ArgumentException">The change is odd — nothing to add, a line that belongs on its
    /// own, positions off the list or missing where needed.</exception>
    public static IReadOnlyList<ChecklistItem> Apply(IReadOnlyList<ChecklistItem> items, ChecklistChange change)
    {
        ArgumentNullException.ThrowIfNull(change);

        // Existing positions are ignored here; only text and done state carry over.
        var working = items.Select(item => (item.Text, item.Done)).ToList();
        switch (change.Operation)
        {
            case ChecklistOperation.Add:
                working.AddRange(Lines(change, required: true).Select(line => (line, false)));
                break;
            case ChecklistOperation.Replace:
                // Replace may take no lines, which leaves an empty checklist; every item starts
                // not done.
                working = [.. Lines(change, required: false).Select(line => (line, false))];
                break;
            case ChecklistOperation.Check or ChecklistOperation.Uncheck:
                foreach (var position in Positions(change, working.Count))
                {
                    // Positions may repeat and apply in the order given; the last verb on a
                    // position wins, and with one flag value per call that is the same result.
                    working[position - 1] = (working[position - 1].Text, change.Operation == ChecklistOperation.Check);
                }
                break;
            case ChecklistOperation.Remove:
                // Removing from the highest position down keeps the lower positions pointing at
                // the same items; Distinct stops a repeated position from removing a second item.
                // For a list of 4 and positions 2, 4, 2, the items at 4 and then 2 go, leaving
                // two.
                foreach (var position in Positions(change, working.Count).Distinct().OrderDescending())
                {
                    working.RemoveAt(position - 1);
                }
                break;
            default:
                throw new ArgumentException($"'{change.Operation}' is not a checklist operation.", nameof(change));
        }

        // Positions are rebuilt from list order, so gaps left by a removal close up: items at 1,
        // 3, 4 become 1, 2, 3.
        return [.. working.Select((item, index) => new ChecklistItem(index + 1, item.Text, item.Done))];
    }

    private static IReadOnlyList<string> Lines(ChecklistChange change, bool required)
    {
        // An empty line list fails only when lines are required, but a blank line or one holding a
        // line break always fails, so every item stays one non-blank line.
        if ((required && change.Lines.Count == 0)
            || change.Lines.Any(line => string.IsNullOrWhiteSpace(line) || line.Contains('\n')))
        {
            throw new ArgumentException(
                $"A checklist {change.Operation} needs {(required ? "at least one line, and " : "")}no blank or multi-line line.",
                nameof(change));
        }

        // Trimming comes after the check, so a line with only spaces never reaches the list.
        return [.. change.Lines.Select(line => line.Trim())];
    }

    private static IReadOnlyList<int> Positions(ChecklistChange change, int count)
    {
        // Positions are checked against the count before any removal, so every position names an
        // item in the list as it was given.
        if (change.Positions.Count == 0 || change.Positions.Any(position => position is < 1 || position > count))
        {
            throw new ArgumentException(
                $"A checklist {change.Operation} needs positions from 1 to {count}.", nameof(change));
        }

        return change.Positions;
    }
}

/// <summary>One workflow state, with where it sits in the shared workflow.</summary>
/// <param name="Name">The status name.</param>
/// <param name="Category">Its place in the workflow.</param>
public sealed record TicketStatus(string Name, TicketStatusCategory Category);

/// <summary>One ticket; nothing is mutated in place.</summary>
/// <param name="Key">Immutable once assigned.</param>
/// <param name="ProjectKey">The project it lives in.</param>
/// <param name="Type">The kind of ticket.</param>
/// <param name="Summary">One line.</param>
/// <param name="Description">The whole description.</param>
/// <param name="DescriptionSections">The description read into its headings.</param>
/// <param name="Status">Its state and where that state sits in the workflow.</param>
/// <param name="ParentKey">The parent ticket, or null.</param>
/// <param name="Labels">Its labels.</param>
/// <param name="Checklist">The checklist, in order.</param>
/// <param name="Links">Its links.</param>
/// <param name="Created">When it was created.</param>
/// <param name="Updated">When it last changed.</param>
public sealed record Ticket(string Key, string ProjectKey, TicketType Type, string Summary, string Description,
    IReadOnlyList<TicketSection> DescriptionSections, TicketStatus Status, string? ParentKey,
    IReadOnlyList<string> Labels, IReadOnlyList<ChecklistItem> Checklist, IReadOnlyList<TicketLink> Links,
    DateTimeOffset Created, DateTimeOffset Updated);

/// <summary>One heading in the description and the words under it.</summary>
/// <param name="Heading">The heading.</param>
/// <param name="Text">The words under it.</param>
public sealed record TicketSection(string Heading, string Text);
