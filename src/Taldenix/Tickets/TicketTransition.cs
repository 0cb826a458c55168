namespace Taldenix.Tickets;

/// <summary>A workflow move available for a ticket.</summary>
public sealed record TicketTransition(string Id, string Name, string ToStatus);
