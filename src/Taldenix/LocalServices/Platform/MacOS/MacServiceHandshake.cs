/*
 * Checks that the other end of a connected Unix socket runs as this process's effective user, then
 * hands the socket to the shared ServiceHandshake, for both the accepting and the connecting side.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Runtime.InteropServices;

namespace Taldenix.LocalServices.Platform.MacOS;

internal static class MacServiceHandshake
{
    // Capture the authenticated peer immediately after AF_UNIX connection
    // establishment. The capability describes the service; it is not the peer
    // authenticator and no other message is read first.
    internal static Task<ServicePeer> AcceptAsync(Socket socket,
        ServiceDiscovery identity, byte[] capability, CancellationToken token)
        => AuthenticateAsync(socket, stream =>
            ServiceHandshake.AcceptAsync(stream, identity, capability, () =>
                VerifyPeer(socket), token));

    /// <summary>
    /// The connecting side runs the peer check once, before the handshake, and passes no peer
    /// callback.
    /// </summary>
    internal static Task<ServicePeer> ConnectAsync(Socket socket,
        ServiceDiscovery identity, byte[] capability,
        Taldenix.LocalServices.Contracts.HelloMessage hello, CancellationToken token)
        => AuthenticateAsync(socket, stream =>
            ServiceHandshake.ConnectAsync(stream, identity, capability, hello, token));

    /// <summary>
    /// The socket is disposed if the check fails. After that the NetworkStream owns it, so closing
    /// the stream closes the socket.
    /// </summary>
    static async Task<ServicePeer> AuthenticateAsync(Socket socket,
        Func<Stream, Task<ServicePeer>> handshake)
    {
        try { VerifyPeer(socket); }
        catch { socket.Dispose(); throw; }
        return await handshake(new NetworkStream(socket, ownsSocket: true)).ConfigureAwait(false);
    }

    static void VerifyPeer(Socket socket)
    {
        // Only the user id from getpeereid is compared; the group id is discarded.
        if (MacNative.GetPeerIdentity(socket.SafeHandle, out uint userId, out uint _) != 0)
            throw MacNative.Error("getpeereid", Marshal.GetLastPInvokeError());
        if (userId != MacNative.EffectiveUserId())
            throw new AuthenticationException("The local service peer belongs to another OS user.");
    }
}
