using System;

namespace Taldenix.LocalServices.Contracts;

/// <summary>
/// Defines the protocol limits.
/// </summary>
public static class ServiceProtocol
{
    /// <summary>
    /// The wire protocol version.
    /// </summary>
    public const int Version = 5;

    /// <summary>
    /// The request deadline value that means no deadline.
    /// </summary>
    public const int NoDeadlineMilliseconds = 0;

    /// <summary>
    /// The rigid maximum encoded control-frame size in bytes.
    /// </summary>
    public const int MaximumFrameBytes = 1_048_576;

    /// <summary>
    /// The initial rigid maximum raw blob chunk size before transport overhead.
    /// </summary>
    public const int MaximumChunkBytes = 1_048_483;

    /// <summary>
    /// The rigid per-connection mailbox capacity.
    /// </summary>
    public const int MaximumConnectionRequests = 32;

    /// <summary>
    /// The rigid per-connection quick-write mailbox capacity.
    /// </summary>
    public const int MaximumConnectionWrites = 24;

    /// <summary>
    /// The rigid per-connection long-save mailbox capacity.
    /// </summary>
    public const int MaximumConnectionLongSaves = 4;

    /// <summary>
    /// The rigid active-plus-queued service mailbox capacity.
    /// </summary>
    public const int MaximumServiceRequests = 256;

    /// <summary>
    /// The initial bounded number of launch attempts per client process.
    /// </summary>
    public const int MaximumLaunchAttempts = 3;

    /// <summary>
    /// The interval after which an abandoned launch reservation expires.
    /// </summary>
    public static TimeSpan LaunchWindow => TimeSpan.FromSeconds(60);

    /// <summary>
    /// The wait for the service's first subscriber after publication.
    /// </summary>
    public static TimeSpan FirstSubscriberDeadline => TimeSpan.FromSeconds(15);

    /// <summary>
    /// The deadline for exchanging all four connect frames.
    /// </summary>
    public static TimeSpan ConnectDeadline => TimeSpan.FromSeconds(30);

    /// <summary>
    /// The deadline for writing a sanitized failed reply before closing.
    /// </summary>
    public static TimeSpan ClosingWriteDeadline => TimeSpan.FromSeconds(5);

    /// <summary>
    /// The carrier's bounded wait for the service's connect-failure report.
    /// </summary>
    public static TimeSpan ReportedFrameWait => TimeSpan.FromSeconds(1);

    /// <summary>
    /// The bounded interval the shutdown drain waits for accepted handlers to
    /// finish before it cancels the remainder and force-closes.
    /// </summary>
    public static TimeSpan GracefulDrainDeadline => TimeSpan.FromSeconds(10);

    /// <summary>
    /// The total deadline for the client's two-phase shutdown exchange with a
    /// reachable service.
    /// </summary>
    public static TimeSpan ShutdownDeadline => TimeSpan.FromSeconds(15);
}
