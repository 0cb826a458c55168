/*
 * Connects a client to the local service described by a runtime directory. It reads the discovery
 * record and the capability file and checks them against the expected family, protocol version,
 * store and build digest. It then connects to the Unix socket named by the record's epoch and runs
 * the handshake, which yields the ServicePeer. Once the capability has been read, its bytes are
 * wiped before the method returns or throws.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Cryptography;
using Taldenix.LocalServices;

namespace Taldenix.LocalServices.Platform.MacOS;

[SupportedOSPlatform("macos")]
public static class MacServiceClient
{
    public static async Task<ServicePeer> ConnectAsync(MacPrivateDirectory runtime,
        Contracts.ServiceFamily family, Guid expectedStoreId, string clientBuildDigest,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        // A missing record becomes ServiceUnavailable; a record above 4096 bytes throws from
        // ReadPrivateFile.
        var discovery = ServiceDiscoveryMetadata.Read(runtime.ReadPrivateFile("service.json",
            4096))
            ?? throw new ServiceProtocolException(Contracts.ServiceErrorCode.ServiceUnavailable);
        if (discovery.Service != family || discovery.ProtocolVersion != 5)
            throw new ServiceProtocolException(Contracts.ServiceErrorCode.ProtocolUnsupported);
        // A stale owner can still be alive after a store/layout replacement;
        // reject it before reading or presenting its old endpoint capability.
        if (discovery.StoreId != expectedStoreId)
            throw new ServiceProtocolException(Contracts.ServiceErrorCode.IncompatibleBuild);
        // The digest must be exactly 64 hex characters of either case; it is checked only after
        // the discovery record has passed.
        if (clientBuildDigest is not { Length: 64 } || !clientBuildDigest.All(Uri.IsHexDigit))
            throw new ArgumentException("A SHA256 client build identity is required.", nameof(clientBuildDigest));
        var capability = runtime.ReadPrivateFile(discovery.CapabilityName,
                4096)
            ?? throw new ServiceProtocolException(Contracts.ServiceErrorCode.ServiceUnavailable);
        Socket socket = null;
        try
        {
            if (capability.Length != 32)
                throw new AuthenticationException("The local service capability has an invalid length.");
            // The deadline token cancels with the caller's token or after ConnectDeadline, and it
            // is handed to the handshake.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(Contracts.ServiceProtocol.ConnectDeadline);
            socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            var connecting = socket;
            // Connect uses only the relative socket name and runs inside MacThreadDirectory.Run
            // with the runtime directory.
            MacThreadDirectory.Run(runtime, () =>
            {
                connecting.Connect(new UnixDomainSocketEndPoint(MacServiceListener.SocketName(discovery)));
                return true;
            });
            Taldenix.LocalServices.Contracts.HelloMessage hello = new(family,
                5, expectedStoreId, clientBuildDigest);
            var peer = await MacServiceHandshake.ConnectAsync(socket, discovery, capability,
                hello, deadline.Token).ConfigureAwait(false);
            socket = null; // ownership transferred to peer
            return peer;
        }
        finally
        {
            socket?.Dispose();
            CryptographicOperations.ZeroMemory(capability);
        }
    }
}
