namespace Taldenix.Tickets;

/// <summary>The ticket hierarchy is two levels deep: an <see cref="Epic"/> is the
/// parent for <see cref="Story"/> and <see cref="Task"/> children. <see cref="Bug"/>
/// is standalone and may sit anywhere in the hierarchy.</summary>
public enum TicketType
{
    Epic,
    Story,
    Task,
    Bug,
}

/// <summary>Checks the ticket hierarchy's parent rules. A parent link is refused
/// when the <paramref name="parentType"/> isn't the type the
/// <paramref name="type"/> may nest within — a <see cref="TicketType.Story"/> and
/// a <see cref="TicketType.Task"/> each live within an <see cref="TicketType.Epic"/>.
/// A <see cref="TicketType.Bug"/> has no parent rule; and an
/// <see cref="TicketType.Epic"/> cannot have a parent at all.</summary>
public static class TicketHierarchy
{
    /// <summary>Checks the <paramref name="type"/>'s <paramref name="parentType"/>
    /// against the hierarchy. Throws <see cref="ArgumentException"/> when the
    /// error is found.</summary>
    public static void CheckParent(TicketType type, TicketType? parentType)
    {
        string? violation = Violation(type, parentType);
        if (violation is not null)
            throw new ArgumentException(violation, nameof(parentType));
    }

    /// <summary>Checks that a ticket of <paramref name="type"/> may sit under
    /// <paramref name="parentType"/> and still hold children of
    /// <paramref name="childTypes"/>. Throws <see cref="ArgumentException"/> when
    /// the ticket's parent or a child's parent would break the hierarchy.</summary>
    public static void CheckTypeChange(TicketType type, TicketType? parentType,
        IEnumerable<TicketType> childTypes)
    {
        // The null check comes first so a null list is refused even when the parent check would
        // also fail.
        ArgumentNullException.ThrowIfNull(childTypes);
        CheckParent(type, parentType);
        foreach (TicketType child in childTypes)
        {
            // Each child is checked as if this ticket, with its new type, were its parent, so
            // turning an Epic with Story children into a Task is refused.
            string? violation = Violation(child, type);
            if (violation is not null)
                throw new ArgumentException(
                    "The ticket has " + Named(child) + " child. " + violation, nameof(type));
        }
    }

    private static string? Violation(TicketType type, TicketType? parentType)
    {
        // Only Story and Task have a required parent type; Epic and Bug map to null here.
        TicketType? required = type switch
        {
            TicketType.Story or TicketType.Task => TicketType.Epic,
            _ => null,
        };
        // A null parent always passes, and a Bug passes with any parent. An Epic's required type
        // is null, so any non-null parent fails it, which is how Epics are kept parentless.
        if (parentType is null || type == TicketType.Bug || parentType == required)
            return null;
        string what = type == TicketType.Epic
            ? "An Epic has no parent"
            : $"A {type}'s parent must be {Named(required!.Value)}";
        // Example: Story under Task gives "A Story's parent must be an Epic, not a Task."
        return $"{what}, not {Named(parentType.Value)}.";
    }

    /// <summary>
    /// Gives the article for messages: "an Epic" but "a Story", "a Task" and "a Bug".
    /// </summary>
    private static string Named(TicketType type) => type == TicketType.Epic ? "an Epic" : $"a {type}";
}

/// <summary>A ticket's author or last editor.</summary>
public sealed record TicketUser(string AccountId, string DisplayName);

/// <summary>One file attached to a ticket. The record is the file's metadata;
/// its bytes come with it as a <see cref="TicketAttachmentContent"/>.</summary>
public sealed record TicketAttachment(
    string Id,
    string FileName,
    long Size,
    string MimeType,
    DateTimeOffset Created)
{
    /// <summary>The largest attachment the store will accept, in bytes.</summary>
    public const long MaxBytes = 16 * 1024 * 1024;
}

/// <summary>One attachment's metadata with its bytes.</summary>
public sealed record TicketAttachmentContent(TicketAttachment Attachment, byte[] Data);

/// <summary>One comment in a ticket's thread. <see cref="ReplyTo"/> is the
/// comment it replies to, if any.</summary>
public sealed record TicketComment(
    string Id,
    string TicketKey,
    TicketUser Author,
    string Body,
    string? ReplyTo,
    DateTimeOffset Created,
    DateTimeOffset Updated);
