using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Client view of a pending stop, correct even before any actor enters a boundary.
/// </summary>
public sealed record WorkStopView(
    Guid Id,
    WorkStopOperation Operation,
    string Label,
    WorkStopState State,
    IReadOnlyList<string> Running,
    bool OffersProceedNow = true);
