using System.Collections.Generic;

namespace Taldenix.Tickets;

/// <summary>Filters for coordination queries. Empty collections mean no filter for that dimension.</summary>
public sealed record TicketQuery(string ProjectKey)
{
    /// <summary>Status names to include.</summary>
    public IReadOnlyList<string> Statuses { get; init; } = [];

    /// <summary>Ticket types to include.</summary>
    public IReadOnlyList<TicketType> Types { get; init; } = [];

    /// <summary>Direct parent ticket key, or null.</summary>
    public string? ParentKey { get; init; }

    /// <summary>Provider text-search expression, or null.</summary>
    public string? Text { get; init; }
}
