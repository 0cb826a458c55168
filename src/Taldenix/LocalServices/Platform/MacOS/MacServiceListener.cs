/*
 * Owns a listening Unix socket for one service epoch and the runtime files that advertise it. Bind
 * requires held ownership and removes a previous same-family endpoint. It then binds the
 * epoch-named socket and publishes a random 32-byte capability followed by the service.json
 * record. AcceptAuthenticatedAsync accepts and authenticates one connection per call, with at most
 * 32 in progress. Dispose stops accepts, wipes the capability and, while ownership is held,
 * removes the files for this epoch.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Principal;
using Taldenix.LocalServices;
using System.Security.Cryptography;

namespace Taldenix.LocalServices.Platform.MacOS;

[SupportedOSPlatform("macos")]
public sealed class MacServiceListener : IDisposable
{
    readonly MacServiceOwner owner;
    readonly Socket listener;
    readonly byte[] capability;
    /// <summary>
    /// Stays 0 until Dispose swaps it to 1 atomically, so cleanup runs once and later accepts throw
    /// ObjectDisposedException.
    /// </summary>
    int disposed;
    /// <summary>
    /// The 32 permits bound concurrent accept-plus-handshake calls; stopping is cancelled by
    /// Dispose to end pending accepts.
    /// </summary>
    readonly SemaphoreSlim handshakes = new(32);
    readonly CancellationTokenSource stopping = new();

    MacServiceListener(MacServiceOwner owner, Socket listener,
        ServiceDiscovery identity, byte[] capability)
    {
        this.owner = owner;
        this.listener = listener;
        Identity = identity;
        this.capability = capability;
    }

    public ServiceDiscovery Identity { get; }

    public static MacServiceListener Bind(MacServiceOwner owner, Contracts.ServiceFamily family,
        Guid storeId, string buildDigest, string layoutId, Guid epoch)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (!owner.IsHeld)
            throw new InvalidOperationException("Service ownership is required before binding.");
        var identity = new ServiceDiscovery(family,
            5, epoch, storeId, buildDigest, layoutId);
        ServiceDiscoveryMetadata.Validate(identity);
        var endpoint = SocketName(identity);
        owner.ClaimEndpoint();
        // Only the service-family owner may displace another endpoint; client/test
        // verifier flows leave a freshly published service intact.
        var existing = ServiceDiscoveryMetadata.Read(
            owner.RuntimeDirectory.ReadPrivateFile("service.json", 4096));
        // A record of another family is reported as Internal and left in place. A same-family
        // record has its socket, capability and record removed, and each removal tolerates a
        // missing file.
        if (existing is not null)
        {
            if (existing.Service != family)
                throw new ServiceProtocolException(Contracts.ServiceErrorCode.Internal);
            owner.RuntimeDirectory.RemoveChild($"{existing.Epoch:N}.sock");
            owner.RuntimeDirectory.RemoveChild(existing.CapabilityName);
            owner.RuntimeDirectory.RemoveChild("service.json");
        }
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        var capability = RandomNumberGenerator.GetBytes(32);
        // The listener object is built before binding, so the catch below can close the socket and
        // remove published files through the same Dispose path.
        var result = new MacServiceListener(owner, socket, identity, capability);
        try
        {
            MacThreadDirectory.Run(owner.RuntimeDirectory, () =>
            {
                // Binding uses the relative epoch name inside MacThreadDirectory.Run, while the
                // mode change uses the full path, leaving the socket file with owner read and
                // write only.
                socket.Bind(new UnixDomainSocketEndPoint(endpoint));
                return true;
            });
            File.SetUnixFileMode(Path.Combine(owner.RuntimeDirectory.Path, endpoint),
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
            socket.Listen(32);
            // Publish the possession secret first, then the service record.
            // A peer never sees a valid descriptor without its secret.
            owner.RuntimeDirectory.PublishPrivateFile(identity.CapabilityName,
                capability, 4096);
            owner.RuntimeDirectory.PublishPrivateFile("service.json",
                ServiceDiscoveryMetadata.Serialize(identity), 4096);
            return result;
        }
        catch (Exception creationFailure)
        {
            // A cleanup failure is combined with the original error; otherwise the original is
            // rethrown with its stack.
            try { result.Dispose(); }
            catch (Exception cleanupFailure)
            {
                throw new AggregateException(creationFailure, cleanupFailure);
            }
            throw;
        }
    }

    public async Task<ServicePeer> AcceptAuthenticatedAsync(
        CancellationToken cancellationToken = default)
    {
        // Calls made after Dispose throw at once. The permit check below uses a zero timeout and
        // never queues: with 32 calls still accepting or handshaking, a 33rd fails immediately
        // with Saturated.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // Do not let an unauthenticated peer or slow handshake occupy every
        // permit while Accept itself remains healthy.
        if (!await handshakes.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            throw new ServiceProtocolException(Contracts.ServiceErrorCode.Saturated);
        try
    {
        // Linking with stopping lets Dispose cancel an accept or handshake in progress; the permit
        // is released when the call ends either way.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token);
        var socket = await listener.AcceptAsync(cancel.Token).ConfigureAwait(false);
        return await MacServiceHandshake.AcceptAsync(socket, Identity,
            capability, cancel.Token).ConfigureAwait(false);
    }
        finally { handshakes.Release(); }
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each epoch gets its own .sock name;
    /// Bind uses the same pattern to remove a previous epoch's socket.
    /// </summary>
    internal static string SocketName(ServiceDiscovery identity) => $"{identity.Epoch:N}.sock";

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        var failures = new List<Exception>();
        void Cleanup(Action action)
        {
            try { action(); }
            catch (Exception exception) { failures.Add(exception); }
        }
        Cleanup(() => stopping.Cancel());
        Cleanup(listener.Dispose);
        CryptographicOperations.ZeroMemory(capability);
        // Files are removed only while ownership is still held. service.json is deleted only if it
        // still names this epoch, so a record written by a newer listener stays.
        if (owner.IsHeld)
        {
            Cleanup(() =>
            {
                if (ServiceDiscoveryMetadata.Read(
                        owner.RuntimeDirectory.ReadPrivateFile("service.json",
                            4096))?.Epoch == Identity.Epoch)
                    owner.RuntimeDirectory.RemoveChild("service.json");
            });
            Cleanup(() => owner.RuntimeDirectory.RemoveChild(SocketName(Identity)));
            Cleanup(() => owner.RuntimeDirectory.RemoveChild(Identity.CapabilityName));
        }
        // Every cleanup step runs even if an earlier one throws, and all collected failures are
        // thrown together.
        if (failures.Count != 0)
            throw new AggregateException("Local service endpoint cleanup failed.", failures);
    }
}
