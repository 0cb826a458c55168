/*
 * Binds and serves the Unix-socket endpoint for a service owner. Bind requires a held
 * LinuxServiceOwner, claims its single endpoint and removes a leftover record of the same family.
 * It then binds the socket and publishes a fresh 32-byte capability, followed by the service.json
 * record. AcceptAuthenticatedAsync accepts a connection and runs the server handshake, with at
 * most 32 in flight at once. Dispose cancels pending work, closes the socket, zeroes the
 * capability and, while ownership is still held, removes this endpoint's files.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices.Platform.Linux;

internal sealed class LinuxServiceListener : IDisposable
{
    private readonly LinuxServiceOwner owner;
    private readonly Socket listener;
    private readonly byte[] capability;
    /// <summary>
    /// Stays 0 until Dispose first runs; Interlocked.Exchange lets the cleanup run only once.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Limits concurrent accept-plus-handshake calls to 32.
    /// </summary>
    private readonly SemaphoreSlim handshakes = new(32);
    /// <summary>
    /// Cancelled by Dispose so that pending accepts and handshakes end.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();

    private LinuxServiceListener(LinuxServiceOwner owner, Socket listener, ServiceDiscovery identity, byte[] capability)
    {
        this.owner = owner;
        this.listener = listener;
        Identity = identity;
        this.capability = capability;
    }

    public ServiceDiscovery Identity { get; }

    public static LinuxServiceListener Bind(LinuxServiceOwner owner, ServiceFamily family, Guid storeId, string buildDigest, string layoutId, Guid epoch)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (!owner.IsHeld)
        {
            throw new InvalidOperationException("Service ownership is required before binding.");
        }
        var identity = new ServiceDiscovery(family, 5, epoch, storeId, buildDigest, layoutId);
        ServiceDiscoveryMetadata.Validate(identity);
        string socketPath = SocketPath(owner.RuntimeDirectory, identity);
        // Throws if this owner has already published an endpoint, even one that has since been
        // disposed.
        owner.ClaimEndpoint();
        // A previous instance may have crashed and left a path this owner already
        // proved unused.
        var old = ServiceDiscoveryMetadata.Read(owner.RuntimeDirectory.ReadPrivateFile("service.json", 4096));
        if (old is not null)
        {
            // A record of a different family is not removed; binding fails with ProtocolViolation
            // instead.
            if (old.Service != family)
            {
                throw new ServiceProtocolException(ServiceErrorCode.ProtocolViolation);
            }
            owner.RuntimeDirectory.RemoveChild($"{old.Epoch:N}.sock");
            owner.RuntimeDirectory.RemoveChild(old.CapabilityName);
            owner.RuntimeDirectory.RemoveChild("service.json");
        }
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        byte[] capability = RandomNumberGenerator.GetBytes(32);
        var result = new LinuxServiceListener(owner, socket, identity, capability);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(socketPath));
            // Permissions are narrowed to owner read and write right after bind, before Listen.
            File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            socket.Listen(32);
            // The capability is published before service.json, so a client that finds the record
            // can already read the capability it names.
            owner.RuntimeDirectory.PublishPrivateFile(identity.CapabilityName, capability, 4096);
            owner.RuntimeDirectory.PublishPrivateFile("service.json", ServiceDiscoveryMetadata.Serialize(identity), 4096);
            return result;
        }
        catch (Exception cause)
        {
            // A failure during cleanup is reported together with the original cause; otherwise the
            // original exception is rethrown.
            try { result.Dispose(); } catch (Exception cleanup) { throw new AggregateException(cause, cleanup); }
            throw;
        }
    }

    public async Task<ServicePeer> AcceptAuthenticatedAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // A zero timeout never waits: with all 32 slots taken, the next call fails at once with
        // Busy.
        if (!await handshakes.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new ServiceProtocolException(ServiceErrorCode.Busy);
        }
        try
        {
            // Either the caller's token or Dispose cancels the accept and the handshake.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token);
            var socket = await listener.AcceptAsync(stop.Token).ConfigureAwait(false);
            return await LinuxServiceHandshake.AcceptAsync(socket, Identity, capability, stop.Token).ConfigureAwait(false);
        }
        finally
        {
            // The slot is held through the handshake and is returned whether the handshake
            // succeeds or fails.
            handshakes.Release();
        }
    }

    internal static string SocketPath(LinuxPrivateDirectory directory, ServiceDiscovery identity)
    {
        // The path goes through this process's descriptor for the runtime directory, for example
        // /proc/self/fd/7/<epoch>.sock, so it names the directory actually held open instead of
        // re-resolving its original path string.
        return $"/proc/self/fd/{directory.Handle.DangerousGetHandle()}/{identity.Epoch:N}.sock";
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        var failures = new List<Exception>();
        // Runs one cleanup action and records any exception, so the later steps still run.
        void step(Action action)
        {
            try { action(); }
            catch (Exception cause) { failures.Add(cause); }
        }
        // Stop new authentications first.
        step(() => stopping.Cancel());
        step(listener.Dispose);
        // Zeroing runs outside step, on every first Dispose.
        CryptographicOperations.ZeroMemory(capability);
        if (owner.IsHeld)
        {
            step(() =>
            {
                var discovery = ServiceDiscoveryMetadata.Read(owner.RuntimeDirectory.ReadPrivateFile("service.json", 4096));
                // service.json is removed only while it still carries this listener's epoch, so a
                // record from another binding is left in place.
                if (discovery?.Epoch == Identity.Epoch)
                {
                    owner.RuntimeDirectory.RemoveChild("service.json");
                }
            });
            step(() => owner.RuntimeDirectory.RemoveChild($"{Identity.Epoch:N}.sock"));
            step(() => owner.RuntimeDirectory.RemoveChild(Identity.CapabilityName));
        }
        if (failures.Count != 0)
        {
            // All collected failures are thrown together once every step has run.
            throw new AggregateException("Local service endpoint cleanup failed.", failures);
        }
    }
}
