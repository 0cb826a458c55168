// Stand-in for the TeltaLia terminal library (no registry serves it): the transport seam that
// Taldenix's TerminalView feeds, written from its callers. Only the members the program calls.
namespace TeltaLia.Terminal
{
    /// <summary>The grid a session is sized to, in cells and in pixels.</summary>
    public readonly record struct TerminalSessionDimensions(int Columns, int Rows, int PixelWidth, int PixelHeight);

    /// <summary>What a transport is started with; the id picks the transport from a factory.</summary>
    public interface ITerminalTransportOptions
    {
        string TransportId { get; }
    }

    /// <summary>Carries the bytes of one terminal session to and from whatever runs behind it.</summary>
    public interface ITerminalTransport : IDisposable
    {
        bool IsRunning { get; }

        /// <summary>Output from the far side: a buffer and the number of bytes in it.</summary>
        event Action<byte[], int>? DataReceived;

        event Action<int>? ProcessExited;

        ValueTask StartAsync(ITerminalTransportOptions options, CancellationToken cancellationToken = default);

        void SendInput(ReadOnlySpan<byte> utf8);

        void Resize(TerminalSessionDimensions dimensions);

        ValueTask StopAsync();
    }

    public interface ITerminalTransportFactory
    {
        ITerminalTransport Create(ITerminalTransportOptions options);
    }

    /// <summary>A pseudo-terminal the library could run a local shell in.</summary>
    public interface IPty : IDisposable
    {
    }

    public interface IPtyFactory
    {
        IPty Create();
    }
}

namespace TeltaLia.Terminal.Pty.Unix
{
    /// <summary>
    /// Stand-in: the Unix PTY. Nothing in this program starts a local shell through TeltaLia (its
    /// terminal views run over the host transport), so it holds no descriptor to release.
    /// </summary>
    public sealed class UnixPty : IPty
    {
        public void Dispose()
        {
        }
    }
}

namespace TeltaLia.Terminal.Pty.Windows
{
    /// <summary>Stand-in: the ConPTY side, see <see cref="TeltaLia.Terminal.Pty.Unix.UnixPty"/>.</summary>
    public sealed class WindowsPty : IPty
    {
        public void Dispose()
        {
        }
    }
}

namespace TeltaLia.Terminal.Transport.Ssh
{
    /// <summary>Supplies SSH credentials for a host, or null to refuse.</summary>
    public interface ISshCredentialProvider
    {
        ValueTask<System.Net.NetworkCredential?> GetCredentialAsync(string host, int port, CancellationToken cancellationToken = default);
    }

    /// <summary>Decides whether a server's host key is trusted.</summary>
    public interface ISshHostKeyValidator
    {
        bool IsTrusted(string host, int port, string keyType, byte[] key);
    }

    /// <summary>Offers no credentials, so an SSH session without its own fails to authenticate.</summary>
    public sealed class NullSshCredentialProvider : ISshCredentialProvider
    {
        public ValueTask<System.Net.NetworkCredential?> GetCredentialAsync(string host, int port, CancellationToken cancellationToken = default) =>
            ValueTask.FromResult<System.Net.NetworkCredential?>(null);
    }
}

namespace TeltaLia.Terminal.Transport.Ssh.SshNet
{
    /// <summary>
    /// Trusts a host key only when the user's OpenSSH known_hosts lists it for that host
    /// (plain host names, "[host]:port" entries; hashed entries are not matched).
    /// </summary>
    public sealed class KnownHostsSshHostKeyValidator(string? path = null) : ISshHostKeyValidator
    {
        private readonly string path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "known_hosts");

        public bool IsTrusted(string host, int port, string keyType, byte[] key)
        {
            if (!File.Exists(path))
                return false;
            string name = port == 22 ? host : $"[{host}]:{port}";
            string encoded = Convert.ToBase64String(key);
            foreach (var line in File.ReadLines(path))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 3 || fields[0].StartsWith('#'))
                    continue;
                if (fields[0].Split(',').Contains(name, StringComparer.OrdinalIgnoreCase) && fields[1] == keyType && fields[2] == encoded)
                    return true;
            }
            return false;
        }
    }
}
