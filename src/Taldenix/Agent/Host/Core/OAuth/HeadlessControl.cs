/*
 * Runs a line-based control channel over a Unix-domain socket, with RunCommandAsync as the client
 * and ServeAsync as the server. The client writes one command line. The server reads it,
 * dispatches it, writes answer lines, and ends with either "ok" or a single "error: " line. The
 * client copies those lines to its output and returns 0 only when the last line was "ok". The
 * server removes any leftover socket file before binding and deletes it again on exit. It answers
 * each accepted connection on its own task until the stopping token fires.
 */
namespace Taldenix.Agent.Host.Core.OAuth;

using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Taldenix.OAuthBroker.Client;
using Serilog;

/// <summary>
/// The headless control point a signed-in OAuth host listens on.
///
/// The point is a Unix socket under the settings home. One command per connection, line-oriented,
/// the answer ending with an "ok" or "error:" line: "status" reports the account and the broker,
/// "login" signs it in interactively (printing its code into the terminal), "logout" signs it out.
/// </summary>
public static class HeadlessControl
{
    /// <summary>The commands the CLI relays, in the order they belong in a usage line.</summary>
    public static readonly IReadOnlyList<string> Commands = ["login", "logout", "status"];

    /// <summary>
    /// The two protocol terminators both sides rely on: the client stops reading at either one and
    /// decides its exit code from them.
    /// </summary>
    private const string Ok = "ok";
    private const string ErrorPrefix = "error: ";

    /// <summary>The folder holding the socket.</summary>
    public static string Folder(string settingsHome) => Path.Combine(settingsHome, "headless");

    /// <summary>
    /// Client and server build this same path from the settings home, so they only meet when given
    /// the same settings home.
    /// </summary>
    public static string SocketPath(string settingsHome) => Path.Combine(Folder(settingsHome), "control.sock");

    /// <summary>Sends a command to the running instance and copies its answer out; non-zero when there is none.</summary>
    public static async Task<int> RunCommandAsync(string command, string settingsHome, TextWriter output)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            // Throws SocketException when the socket file is missing or nobody is listening, which
            // is treated as no running instance.
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath(settingsHome))).ConfigureAwait(false);
        }
        catch (SocketException)
        {
            await output.WriteLineAsync("No headless Taldenix is running for this account. Start it with: "
                + ExecutableName() + " --headless").ConfigureAwait(false);
            return 1;
        }

        // The stream does not own the socket, so the socket is closed only by the outer using,
        // after the writer and reader (both leaveOpen) are disposed.
        using var stream = new NetworkStream(socket, ownsSocket: false);
        // AutoFlush sends the command line at once. Without it the line could sit in the buffer
        // while the client waits for an answer that never comes.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(stream, Encoding.UTF8, true, -1, leaveOpen: true);
        await writer.WriteLineAsync(command).ConfigureAwait(false);

        string? last = null;
        // A null line means the server closed the connection, which ends the loop without an "ok".
        while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            last = line;
            // The "ok" terminator itself is not copied to the output.
            if (line == Ok)
            {
                break;
            }

            // Error lines are printed without their prefix, and that line also ends the answer.
            await output.WriteLineAsync(line.StartsWith(ErrorPrefix, StringComparison.Ordinal)
                ? line[ErrorPrefix.Length..]
                : line).ConfigureAwait(false);
            if (line.StartsWith(ErrorPrefix, StringComparison.Ordinal))
            {
                break;
            }
        }

        // For example, "Signed out." then "ok" gives 0. An unknown command gives "error: Unknown
        // command. Use login, logout, status." and returns 1. A connection dropped before "ok"
        // also returns 1.
        return last == Ok ? 0 : 1;
    }

    /// <summary>
    /// Listens on the control point until the instance closes, logging that it is up and how it is
    /// signed in.
    /// </summary>
    public static async Task ServeAsync(BrokerAccount account, string settingsHome, CancellationToken stopping)
    {
        var path = SocketPath(settingsHome);
        // A socket file left behind by an earlier run would make Bind fail because the address is
        // in use.
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(4);
        try
        {
            // The announcement runs before any connection is accepted. If it throws anything other
            // than a cancellation, the error leaves ServeAsync after the finally block deletes the
            // socket file.
            await AnnounceAsync(account, stopping).ConfigureAwait(false);
            while (!stopping.IsCancellationRequested)
            {
                // Cancelling the token makes AcceptAsync throw OperationCanceledException, which
                // the filtered catch below absorbs as a normal stop.
                var client = await listener.AcceptAsync(stopping).ConfigureAwait(false);
                // Held by its connection, released when that connection is answered.
                _ = Task.Run(() => AnswerAsync(client, account, stopping), stopping);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        finally
        {
            try
            {
                // A failed deletion is ignored; the next ServeAsync deletes the stale file before
                // binding.
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }

    private static async Task AnnounceAsync(BrokerAccount account, CancellationToken cancellationToken)
    {
        var view = await account.GetViewAsync(cancellationToken).ConfigureAwait(false);
        if (view.Status == BrokerAccountStatus.SignedOut)
        {
            Log.Information("Taldenix is running headless and is not signed in. Sign it in with: {Command} login",
                ExecutableName());
            return;
        }

        Log.Information("Taldenix is running headless; its Taldenix account sign-in is {Status}", view.Status);
    }

    private static async Task AnswerAsync(Socket client, BrokerAccount account, CancellationToken stopping)
    {
        // The client socket is disposed last, after the stream, writer and reader declared inside.
        using (client)
        {
            using var stream = new NetworkStream(client, ownsSocket: false);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(stream, Encoding.UTF8, true, -1, leaveOpen: true);
            try
            {
                // If the client closes without sending a line, the null command falls into the
                // default branch.
                var command = await reader.ReadLineAsync(stopping).ConfigureAwait(false);
                switch (command)
                {
                    case "status":
                        await StatusAsync(account, writer, stopping).ConfigureAwait(false);
                        break;
                    case "login":
                        await LoginAsync(account, writer, stopping).ConfigureAwait(false);
                        break;
                    case "logout":
                        await account.SignOutAsync(stopping).ConfigureAwait(false);
                        await writer.WriteLineAsync("Signed out.").ConfigureAwait(false);
                        break;
                    default:
                        await writer.WriteLineAsync(
                            "error: Unknown command. Use " + string.Join(", ", Commands) + ".")
                            .ConfigureAwait(false);
                        // Returning here skips "ok", so the error line is the last one the client
                        // sees and it exits with 1.
                        return;
                }

                await writer.WriteLineAsync(Ok).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or SocketException or OperationCanceledException)
            {
            }
            catch (Exception error) when (error is BrokerException or HttpRequestException
                or BrokerSignInRequiredException)
            {
                // Report a broker failure in this command's own answer rather than faulting into the server.
                Log.Warning("A headless {Kind} command failed: {Reason}", "terminal", error.Message);
                // Writing the error can itself fail when the connection is already gone; the
                // client then gets no terminator and returns 1.
                try
                {
                    await writer.WriteLineAsync(ErrorPrefix + error.Message).ConfigureAwait(false);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    private static async Task StatusAsync(BrokerAccount account, StreamWriter writer, CancellationToken cancellationToken)
    {
        // Refreshes the view from the broker; a signed-out account has no token to refresh.
        var view = await account.GetViewAsync(cancellationToken).ConfigureAwait(false);
        if (view.Status != BrokerAccountStatus.SignedOut)
        {
            view = await account.RefreshViewAsync(cancellationToken).ConfigureAwait(false);
        }

        await writer.WriteLineAsync("Build: " + Build()).ConfigureAwait(false);
        // When the view has no broker, the null host concatenates as empty text, leaving "Broker:
        // ".
        await writer.WriteLineAsync("Broker: " + view.Broker?.Host).ConfigureAwait(false);
        // Any status other than SignedOut, Pending or Disabled reads as signed in. The label falls
        // back to the account id when it is null.
        await writer.WriteLineAsync(view.Status switch
        {
            BrokerAccountStatus.SignedOut => "Account: not signed in",
            BrokerAccountStatus.Pending => "Account: " + (view.Label ?? view.AccountId)
                + ", waiting for the broker operator's approval",
            BrokerAccountStatus.Disabled => "Account: " + (view.Label ?? view.AccountId) + ", disabled",
            _ => "Account: " + (view.Label ?? view.AccountId) + ", signed in",
        }).ConfigureAwait(false);
    }

    private static async Task LoginAsync(BrokerAccount account, StreamWriter writer, CancellationToken cancellationToken)
    {
        // The callback writes the device code to this connection while the sign-in waits. Because
        // AutoFlush is on, the lines reach the CLI's terminal before approval arrives.
        var view = await account.SignInOnDeviceAsync(Environment.MachineName, async (device, broker, token) =>
        {
            await writer.WriteLineAsync("To sign in this Harness, approve code " + device.UserCode
                + " on a device signed in to your Taldenix account").ConfigureAwait(false);
            await writer.WriteLineAsync("(the phone app, or the Remote panel of another Harness: Approve a sign-in).")
                .ConfigureAwait(false);
            // ExpiresIn is divided by 60 for the minutes shown, so 900 prints 15.
            await writer.WriteLineAsync(
                $"The code expires in {device.ExpiresIn / 60} minutes. Waiting for approval...")
                .ConfigureAwait(false);
            Log.Information("Headless sign-in waits for approval of its code at {Broker}", broker.Host);
        }, cancellationToken).ConfigureAwait(false);
        // Only Approved names the account; any other returned status is reported by name.
        await writer.WriteLineAsync(view.Status == BrokerAccountStatus.Approved
            ? "Signed in as " + (view.Label ?? view.AccountId) + "."
            : $"Signed in; the account is {view.Status}.").ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the part before '+', so "1.4.0+abc123" becomes "1.4.0". With no entry assembly or no
    /// informational version attribute it gives "unknown".
    /// </summary>
    private static string Build() =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "unknown";

    /// <summary>
    /// Path.GetFileName returns null for a null ProcessPath, which selects the fallback name used
    /// in the printed start and sign-in hints.
    /// </summary>
    private static string ExecutableName() => Path.GetFileName(Environment.ProcessPath) ?? "Taldenix.Agent.Host.Desktop";
}
