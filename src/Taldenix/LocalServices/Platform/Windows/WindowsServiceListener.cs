using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices.Platform.Windows;

/// <summary>
/// The Windows endpoint: an AF_UNIX socket inside the user-private runtime directory. Windows gives
/// AF_UNIX peers no credentials; the socket file inherits the directory's user-only DACL, so only
/// the user can connect, and the capability handshake does the rest.
/// </summary>
internal sealed class WindowsServiceListener : IDisposable
{
    private readonly WindowsServiceOwner owner;
    private readonly Socket listener;
    private readonly byte[] capability;
    private readonly SemaphoreSlim handshakes = new(32);
    private readonly CancellationTokenSource stopping = new();
    private int disposed;

    private WindowsServiceListener(WindowsServiceOwner owner, Socket listener, ServiceDiscovery identity, byte[] capability)
    {
        this.owner = owner;
        this.listener = listener;
        Identity = identity;
        this.capability = capability;
    }

    public ServiceDiscovery Identity { get; }

    public static WindowsServiceListener Bind(WindowsServiceOwner owner, ServiceFamily family, Guid storeId, string buildDigest, string layoutId, Guid epoch)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (!owner.IsHeld)
            throw new InvalidOperationException("Service ownership is required before binding.");
        var identity = new ServiceDiscovery(family, 5, epoch, storeId, buildDigest, layoutId);
        ServiceDiscoveryMetadata.Validate(identity);
        owner.ClaimEndpoint();
        var old = ServiceDiscoveryMetadata.Read(owner.RuntimeDirectory.ReadPrivateFile("service.json", 4096));
        if (old is not null)
        {
            if (old.Service != family)
                throw new ServiceProtocolException(ServiceErrorCode.ProtocolViolation);
            owner.RuntimeDirectory.RemoveChild($"{old.Epoch:N}.sock");
            owner.RuntimeDirectory.RemoveChild(old.CapabilityName);
            owner.RuntimeDirectory.RemoveChild("service.json");
        }
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        byte[] capability = RandomNumberGenerator.GetBytes(32);
        var result = new WindowsServiceListener(owner, socket, identity, capability);
        try
        {
            socket.Bind(new UnixDomainSocketEndPoint(SocketPath(owner.RuntimeDirectory, identity)));
            socket.Listen(32);
            owner.RuntimeDirectory.PublishPrivateFile(identity.CapabilityName, capability, 4096);
            owner.RuntimeDirectory.PublishPrivateFile("service.json", ServiceDiscoveryMetadata.Serialize(identity), 4096);
            return result;
        }
        catch (Exception cause)
        {
            try { result.Dispose(); } catch (Exception cleanup) { throw new AggregateException(cause, cleanup); }
            throw;
        }
    }

    public async Task<ServicePeer> AcceptAuthenticatedAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (!await handshakes.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            throw new ServiceProtocolException(ServiceErrorCode.Busy);
        try
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping.Token);
            var socket = await listener.AcceptAsync(stop.Token).ConfigureAwait(false);
            return await ServiceHandshake.AcceptAsync(new NetworkStream(socket, true), Identity, capability, () => { }, stop.Token)
                .ConfigureAwait(false);
        }
        finally
        {
            handshakes.Release();
        }
    }

    internal static string SocketPath(WindowsPrivateDirectory directory, ServiceDiscovery identity) =>
        directory.Child($"{identity.Epoch:N}.sock");

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        var failures = new List<Exception>();
        void step(Action action)
        {
            try { action(); }
            catch (Exception cause) { failures.Add(cause); }
        }
        step(() => stopping.Cancel());
        step(listener.Dispose);
        CryptographicOperations.ZeroMemory(capability);
        if (owner.IsHeld)
        {
            step(() =>
            {
                var discovery = ServiceDiscoveryMetadata.Read(owner.RuntimeDirectory.ReadPrivateFile("service.json", 4096));
                if (discovery?.Epoch == Identity.Epoch)
                    owner.RuntimeDirectory.RemoveChild("service.json");
            });
            step(() => owner.RuntimeDirectory.RemoveChild($"{Identity.Epoch:N}.sock"));
            step(() => owner.RuntimeDirectory.RemoveChild(Identity.CapabilityName));
        }
        if (failures.Count != 0)
            throw new AggregateException("Local service endpoint cleanup failed.", failures);
    }
}

internal static class WindowsServiceClient
{
    /// <summary>Every metadata check runs before the capability is read.</summary>
    public static async Task<ServicePeer> ConnectAsync(WindowsPrivateDirectory runtime, ServiceFamily family, Guid expectedStoreId,
        string clientBuildDigest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        var discovery = ServiceDiscoveryMetadata.Read(runtime.ReadPrivateFile("service.json", 4096))
            ?? throw new ServiceProtocolException(ServiceErrorCode.ServiceUnavailable);
        if (discovery.Service != family || discovery.ProtocolVersion != 5)
            throw new ServiceProtocolException(ServiceErrorCode.ProtocolMismatch);
        if (discovery.StoreId != expectedStoreId)
            throw new ServiceProtocolException(ServiceErrorCode.StoreMismatch);
        if (clientBuildDigest is not { Length: 64 } || !clientBuildDigest.All(Uri.IsHexDigit))
            throw new ArgumentException("A SHA256 client build identity is required.", nameof(clientBuildDigest));
        var capability = runtime.ReadPrivateFile(discovery.CapabilityName, 4096)
            ?? throw new ServiceProtocolException(ServiceErrorCode.ServiceUnavailable);
        Socket? socket = null;
        try
        {
            if (capability.Length != 32)
                throw new AuthenticationException("The local service capability has an invalid length.");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(ServiceProtocol.ConnectDeadline);
            socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(WindowsServiceListener.SocketPath(runtime, discovery)), deadline.Token)
                .ConfigureAwait(false);
            var stream = new NetworkStream(socket, true);
            socket = null;
            return await ServiceHandshake.ConnectAsync(stream, discovery, capability,
                new HelloMessage(family, 5, expectedStoreId, clientBuildDigest), deadline.Token).ConfigureAwait(false);
        }
        finally
        {
            socket?.Dispose();
            CryptographicOperations.ZeroMemory(capability);
        }
    }
}
