using System;

namespace Taldenix.Tickets;

/// <summary>Links from one ticket to another.</summary>
public sealed record TicketLink(TicketLinkType Type, string OtherKey, TicketLinkDirection Direction);
