/*
 * Defines the asynchronous request handler signature and the reasons a running service operation
 * can stop.
 */
using Taldenix.LocalServices.Contracts;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net.Quic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Taldenix.LocalServices;

/// <summary>
/// Handlers get a context and cancellation token and return a result.
/// </summary>
public delegate ValueTask<ServiceOperationResult> ServiceRequestHandler(
    ServiceRequestContext context, CancellationToken cancellationToken);

public enum ServiceOperationStopReason
{
    ClientCancelled,
    DeadlineElapsed,
    CapabilityRevoked,
    ConnectionClosed,
    ServiceDraining
}
