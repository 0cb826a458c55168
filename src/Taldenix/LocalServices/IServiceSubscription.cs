using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// Handles one capability request on one established subscription.
/// Registered per subscription alongside its <see cref="IServiceSubscription.EventReceived"/> handlers.
/// </summary>
/// <param name="request">The service request.</param>
/// <param name="cancellationToken">The cancellation token.</param>
/// <returns>The result.</returns>
public delegate ValueTask<ServiceCallbackResult> ServiceCallbackHandler(
    CapabilityRequestMessage request,
    CancellationToken cancellationToken);

/// <summary>
/// Provides an established normalized IPC subscription.
/// </summary>
public interface IServiceSubscription : IAsyncDisposable
{
    /// <summary>
    /// Gets the normalized identity from the current connect attempt.
    /// </summary>
    WelcomeMessage Identity { get; }

    /// <summary>
    /// Completes when the subscription closes, yielding the failure code when one was provided.
    /// </summary>
    Task<ServiceErrorCode?> Closed { get; }

    /// <summary>
    /// Gets the close reason named by the service, if any.
    /// </summary>
    string? CloseReason { get; }

    /// <summary>
    /// Invokes one request on this established subscription and returns its terminal result.
    /// </summary>
    /// <param name="operation">Names the generic service operation (for example Publish or Update).</param>
    /// <param name="body">Supplies the request-body bytes.</param>
    /// <param name="deadlineMilliseconds">The positive deadline, or zero for none.</param>
    /// <param name="requestClass">Selects the mailbox for this request.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The terminal result.</returns>
    Task<ServiceCallResult> InvokeAsync(
        string operation,
        Stream body,
        int deadlineMilliseconds,
        ServiceRequestClass requestClass,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Raised for each service event received on this subscription.
    /// </summary>
    event Action<EventMessage>? EventReceived;

    /// <summary>
    /// Raised when a call on this subscription reports a wait.
    /// </summary>
    event Action<ServiceCallWait>? CallWaited;

    /// <summary>
    /// Gets or sets the handler that serves <see cref="CapabilityRequestMessage"/>
    /// requests received on this subscription.
    /// </summary>
    ServiceCallbackHandler? CallbackHandler { get; set; }
}
