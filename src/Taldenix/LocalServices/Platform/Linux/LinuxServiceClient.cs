/*
 * Connects a client to the local service whose discovery record lives in the runtime directory. It
 * checks service.json against the expected family, protocol version 5 and store id, then validates
 * the build digest. Next it reads the capability file the record names, connects to the Unix
 * socket and runs the client side of the handshake, all under one deadline.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices.Platform.Linux;

internal static class LinuxServiceClient
{
    public static async Task<ServicePeer> ConnectAsync(LinuxPrivateDirectory runtime, ServiceFamily family, Guid expectedStoreId, string clientBuildDigest, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        // A null discovery result means ServiceUnavailable.
        var discovery = ServiceDiscoveryMetadata.Read(runtime.ReadPrivateFile("service.json", 4096)) ?? throw new ServiceProtocolException(ServiceErrorCode.ServiceUnavailable);
        if (discovery.Service != family || discovery.ProtocolVersion != 5)
        {
            throw new ServiceProtocolException(ServiceErrorCode.ProtocolMismatch);
        }
        if (discovery.StoreId != expectedStoreId)
        {
            throw new ServiceProtocolException(ServiceErrorCode.StoreMismatch);
        }
        // The digest must be exactly 64 hex characters; Uri.IsHexDigit accepts both letter cases.
        if (clientBuildDigest is not { Length: 64 } || !clientBuildDigest.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("A SHA256 client build identity is required.", nameof(clientBuildDigest));
        }
        var capability = runtime.ReadPrivateFile(discovery.CapabilityName, 4096) ?? throw new ServiceProtocolException(ServiceErrorCode.ServiceUnavailable);
        Socket? socket = null;
        try
        {
            if (capability.Length != 32)
            {
                throw new AuthenticationException("The local service capability has an invalid length.");
            }
            // The linked source cancels after ConnectDeadline or when the caller cancels, and it
            // covers both the connect and the handshake.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(ServiceProtocol.ConnectDeadline);
            socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(LinuxServiceListener.SocketPath(runtime, discovery)), deadline.Token).ConfigureAwait(false);
            var hello = new HelloMessage(family, 5, expectedStoreId, clientBuildDigest);
            var peer = await LinuxServiceHandshake.ConnectAsync(socket, discovery, capability, hello, deadline.Token).ConfigureAwait(false);
            // Clearing socket keeps the finally block from disposing the socket, which now belongs
            // to the returned peer's stream.
            socket = null;
            return peer;
        }
        finally
        {
            socket?.Dispose();
            // The capability bytes are zeroed on every exit, including success and the length
            // failure.
            CryptographicOperations.ZeroMemory(capability);
        }
    }
}
