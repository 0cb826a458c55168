/*
 * Runs the handshake that opens a local service connection over a stream, from the accepting side
 * and from the connecting side. The connector writes a 48-byte prelude (the 16-byte epoch GUID,
 * then the capability bytes) and a Hello frame, then reads a verdict. The acceptor reads the same
 * two items in that order, checks them, and answers with a Welcome or an error frame. Both sides
 * run the whole exchange under one linked deadline. On any failure they dispose the stream before
 * rethrowing, so the caller owns the stream only through a returned ServicePeer.
 */
using System.Buffers;
using System.Security.Authentication;
using System.Security.Cryptography;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>Proves both directions of a service connection in its fixed order.</summary>
internal static class ServiceHandshake
{
    /// <summary>Reads the prelude and the mandatory Hello, then answers with the Welcome verdict.</summary>
    internal static async Task<ServicePeer> AcceptAsync(
        Stream stream,
        ServiceDiscovery identity,
        byte[] capability,
        Action verifyPeer,
        CancellationToken token)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The deadline covers the prelude, the Hello and the reply together, not each read
            // separately, and cancelling the caller's token cancels it too.
            deadline.CancelAfter(ServiceProtocol.FirstSubscriberDeadline);
            var supplied = new byte[48];
            try
            {
                await stream.ReadExactlyAsync(supplied, deadline.Token).ConfigureAwait(false);
                // The peer proves itself before its bytes are believed, so a
                // thief that only connects learns nothing and holds nothing.
                verifyPeer();
                // FixedTimeEquals returns false when lengths differ, so this passes only when the
                // capability is exactly 32 bytes, matching bytes 16 to 47.
                if (new Guid(supplied.AsSpan(0, 16)) != identity.Epoch ||
                    !CryptographicOperations.FixedTimeEquals(
                        supplied.AsSpan(16), capability))
                {
                    throw new AuthenticationException("The local service capability or epoch is invalid.");
                }
            }
            finally
            {
                // The received prelude is wiped whether verification succeeds or throws.
                CryptographicOperations.ZeroMemory(supplied);
            }

            var first = await ServiceFrameCodec.ReadAsync(stream, deadline.Token).ConfigureAwait(false);
            // A null result from ReadAsync also lands here and is reported as Corrupt.
            if (first is not HelloMessage hello)
            {
                throw new ServiceProtocolException(ServiceErrorCode.Corrupt);
            }

            // Service and version are checked first, so a Hello with a wrong version and a wrong
            // store id yields Incompatible, not StoreMismatch.
            var error = hello.Service != identity.Service || hello.ProtocolVersion != identity.ProtocolVersion
                    ? ServiceErrorCode.Incompatible
                : hello.ExpectedStoreId != identity.StoreId ? ServiceErrorCode.StoreMismatch
                : (ServiceErrorCode?)null;
            if (error is { } code)
            {
                // Only these two verdicts are sent to the peer as an error frame; a bad first
                // frame or digest throws without any reply.
                await ServiceFrameCodec.WriteAsync(stream,
                    new ProtocolErrorMessage(new ServiceError(code, Guid.NewGuid())),
                    deadline.Token).ConfigureAwait(false);
                throw new ServiceProtocolException(code);
            }
            // The digest must be exactly 64 hexadecimal characters in either case.
            if (hello.ClientBuildDigest is null || hello.ClientBuildDigest.Length != 64 ||
                !hello.ClientBuildDigest.All(Uri.IsHexDigit))
            {
                throw new ServiceProtocolException(ServiceErrorCode.InvalidDigest);
            }
            var welcome = new WelcomeMessage(
                identity.Service, identity.ProtocolVersion, identity.StoreId, identity.Epoch,
                Guid.NewGuid(), identity.BuildDigest, identity.LayoutId);
            await ServiceFrameCodec.WriteAsync(stream, welcome, deadline.Token).ConfigureAwait(false);
            return new ServicePeer(stream, hello, welcome);
        }
        catch
        {
            // This catches cancellation too, and the bare throw keeps the original exception after
            // the stream is closed.
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Presents the prelude and Hello, then learns the service's verdict.</summary>
    internal static async Task<ServicePeer> ConnectAsync(
        Stream stream,
        ServiceDiscovery identity,
        byte[] capability,
        HelloMessage hello,
        CancellationToken token)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(ServiceProtocol.FirstSubscriberDeadline);
            var prelude = new byte[48];
            try
            {
                // A Guid is 16 bytes, so this fails only if the buffer were shorter than that.
                if (!identity.Epoch.TryWriteBytes(prelude))
                {
                    throw new InvalidOperationException("The authentication prelude cannot hold its epoch.");
                }
                // The capability fills the buffer from offset 16; CopyTo throws if it exceeds 32
                // bytes.
                capability.CopyTo(prelude, 16);
                await stream.WriteAsync(prelude, deadline.Token).ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(prelude);
            }
            await ServiceFrameCodec.WriteAsync(stream, hello, deadline.Token).ConfigureAwait(false);
            var answer = await ServiceFrameCodec.ReadAsync(stream, deadline.Token).ConfigureAwait(false);
            // A null read is reported as Unavailable, kept apart from a malformed reply.
            if (answer is null)
            {
                throw new ServiceProtocolException(ServiceErrorCode.Unavailable);
            }
            if (answer is ProtocolErrorMessage rejected)
            {
                throw new ServiceProtocolException(rejected.Error.Code);
            }
            // The Welcome must echo every identity field this side expects and carry a nonzero
            // connection id; anything else is Corrupt.
            if (answer is not WelcomeMessage welcome || welcome.Epoch != identity.Epoch ||
                welcome.Service != identity.Service || welcome.ProtocolVersion != identity.ProtocolVersion ||
                welcome.StoreId != identity.StoreId || welcome.ConnectionId == Guid.Empty ||
                welcome.BuildDigest != identity.BuildDigest ||
                welcome.LayoutId != identity.LayoutId)
            {
                throw new ServiceProtocolException(ServiceErrorCode.Corrupt);
            }
            return new ServicePeer(stream, hello, welcome);
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
