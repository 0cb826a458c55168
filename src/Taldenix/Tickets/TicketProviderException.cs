using System;
using System.Collections.Generic;

namespace Taldenix.Tickets;

/// <summary>Exception from a ticket capability that programs can inspect consistently across providers.</summary>
public class TicketProviderException : Exception
{
    /// <summary>Creates a provider-neutral failure.</summary>
    public TicketProviderException(TicketFailureKind kind, string operation, string message,
        int? statusCode = null, IReadOnlyList<string>? serviceMessages = null, TimeSpan? retryAfter = null,
        Exception? innerException = null) : base(message, innerException)
    {
        // Status, messages and retry delay are optional because not every provider or failure
        // supplies them.
        Kind = kind;
        Operation = operation;
        StatusCode = statusCode;
        // A null list becomes an empty one, so callers can read the messages without a null check.
        ServiceMessages = serviceMessages ?? Array.Empty<string>();
        RetryAfter = retryAfter;
    }

    /// <summary>Category of the failure.</summary>
    public TicketFailureKind Kind { get; }

    /// <summary>Name of the failed operation.</summary>
    public string Operation { get; }

    /// <summary>Provider status (HTTP status), when one exists.</summary>
    public int? StatusCode { get; }

    /// <summary>Messages supplied by the remote service.</summary>
    public IReadOnlyList<string> ServiceMessages { get; }

    /// <summary>Requested retry delay, when the service supplies one.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>Ticket created by a partly completed operation, or null when nothing was created.</summary>
    public string? CreatedKey { get; init; }

    /// <summary>Concise guidance for recovering from the failure.</summary>
    public string? Guidance { get; init; }
}
