/*
 * Wraps a connected Unix socket for either side of the service handshake, after checking that the
 * peer runs as the same OS user. That check happens before any stream exists, and the socket is
 * disposed if it fails. Afterwards a NetworkStream that owns the socket goes to ServiceHandshake,
 * and the accepting side also passes VerifyPeer along as a callback.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Authentication;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices.Platform.Linux;

internal static class LinuxServiceHandshake
{
    internal static Task<ServicePeer> AcceptAsync(Socket socket, ServiceDiscovery identity, byte[] capability, CancellationToken token)
    {
        return AuthenticateAsync(socket, stream => ServiceHandshake.AcceptAsync(stream, identity, capability, () => VerifyPeer(socket), token));
    }

    internal static Task<ServicePeer> ConnectAsync(Socket socket, ServiceDiscovery identity, byte[] capability, HelloMessage hello, CancellationToken token)
    {
        return AuthenticateAsync(socket, stream => ServiceHandshake.ConnectAsync(stream, identity, capability, hello, token));
    }

    private static async Task<ServicePeer> AuthenticateAsync(Socket socket, Func<Stream, Task<ServicePeer>> handshake)
    {
        try
        {
            VerifyPeer(socket);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        return await handshake(new NetworkStream(socket, true)).ConfigureAwait(false);
    }

    private static void VerifyPeer(Socket socket)
    {
        // The length goes in as the buffer size and comes back as the number of bytes filled; any
        // result other than 12 counts as a failure.
        uint length = 12;
        if (LinuxNative.GetPeerIdentity(socket.SafeHandle, 1, 17, out var peer, ref length) != 0 || length != 12)
        {
            throw LinuxNative.Error("SO_PEERCRED", System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
        }
        // Compares the peer's user id with this process's effective user id.
        if (peer.UserId != LinuxNative.EffectiveUserId())
        {
            throw new AuthenticationException("The local service peer belongs to another OS user.");
        }
    }
}
