namespace Taldenix.Tickets;

/// <summary>What creating a ticket needs: its Summary and Description
/// sections. <paramref name="Description"/>'s entries are the
/// ticket's sections, in order: an empty list is a blank description.</summary>
public sealed record TicketDraft(
    string Summary,
    IReadOnlyList<TicketSection> Description)
{
    /// <summary>A ticket's labels. Empty unless set.</summary>
    public IReadOnlyList<string> Labels { get; init; } = [];

    /// <summary>The new ticket's parent, if any.</summary>
    public string? ParentKey { get; init; }
}

/// <summary>The editable fields of an existing ticket.
/// <see cref="AddLabels"/> and <see cref="RemoveLabels"/> are how labels are
/// changed.</summary>
public sealed record TicketEdit
{
    /// <summary>
    /// Null leaves the summary unchanged.
    /// </summary>
    public string? Summary { get; init; }

    /// <summary>
    /// Null leaves the description unchanged; an empty list is a blank description, as in
    /// TicketDraft.
    /// </summary>
    public IReadOnlyList<TicketSection>? Description { get; init; }

    /// <summary>Labels to add.</summary>
    public IReadOnlyList<string> AddLabels { get; init; } = [];

    /// <summary>Labels to remove.</summary>
    public IReadOnlyList<string> RemoveLabels { get; init; } = [];
}
