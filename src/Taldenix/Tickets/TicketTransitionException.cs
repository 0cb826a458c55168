using System.Collections.Generic;

namespace Taldenix.Tickets;

/// <summary>Transition failure listing the legal moves reported for the current ticket state.</summary>
public sealed class TicketTransitionException : TicketProviderException
{
    /// <summary>Creates a transition exception with the legal alternatives.</summary>
    public TicketTransitionException(
        TicketFailureKind kind,
        string operation,
        string message,
        string targetStatus,
        string? currentStatus,
        IReadOnlyList<TicketTransition> available) : base(kind, operation, message)
    {
        // Only the base message fields are passed up; status code, messages and retry delay stay
        // unset for transition failures.
        TargetStatus = targetStatus;
        CurrentStatus = currentStatus;
        // The list is kept as given and may be empty when the provider reported no moves.
        Available = available;
    }

    /// <summary>Status requested by the caller.</summary>
    public string TargetStatus { get; }

    /// <summary>Current status when the provider reported one; <c>null</c> otherwise.</summary>
    public string? CurrentStatus { get; }

    /// <summary>Workflow transitions applicable now according to the provider.</summary>
    public IReadOnlyList<TicketTransition> Available { get; }
}
