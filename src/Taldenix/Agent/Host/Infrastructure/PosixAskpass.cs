using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// The sudo askpass of POSIX launches. A launch made for a conversation, whose PATH offers sudo,
/// gets a channel of its own: a Unix socket in the channels folder, named to the child in
/// <see cref="ChannelVariable"/>, with SUDO_ASKPASS pointing at the helper tool. When sudo wants the
/// password it runs the helper with its prompt; the helper passes the prompt over the channel
/// (<see cref="Answer"/>), the host asks the user in that conversation and the helper prints the
/// answer for sudo.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class PosixAskpass(PasswordRequests requests, string helper, string channelsDirectory, ILogger? logger)
{
    /// <summary>The child's variable naming its channel; the helper answers as askpass when it is set.</summary>
    internal const string ChannelVariable = "TALDENIX_ASKPASS_CHANNEL";

    private static readonly IExecutableResolver Executables = new PosixExecutableResolver(PosixConstants.Current);

    /// <summary>The password gate over the host's pending prompts and its sessions.</summary>
    internal static PasswordRequests Requests(IServiceProvider provider) =>
        new(provider.GetRequiredService<PendingPrompts>(), provider.GetRequiredService<ICoreSessions>);

    /// <summary>The folder of the channels, beside the headless control point in the settings home.</summary>
    internal static string ChannelsDirectory(IServiceProvider provider) =>
        Path.Combine(provider.GetRequiredService<SettingsLocations>().HomeDirectory, "askpass");

    /// <summary>
    /// The askpass of one launch; without a conversation to ask in, or without sudo on the launch's
    /// PATH, it opens no channel and sets nothing.
    /// </summary>
    internal AskpassLaunch Prepare(SandboxProcessRequest request, ResourceOwner owner, string effectivePath)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(owner);
        if (owner.Conversation is not { } conversation
            || Executables.Resolve("sudo", request.WorkingDirectory, effectivePath) is null)
            return new AskpassLaunch(null, null, [], logger ?? Log.Logger);
        var command = string.Join(' ', request.Arguments.Prepend(request.Executable));
        Directory.CreateDirectory(channelsDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Path.Combine(channelsDirectory, Guid.NewGuid().ToString("N")[..16] + ".sock");
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(path));
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            listener.Listen(4);
        }
        catch
        {
            listener.Dispose();
            File.Delete(path);
            throw;
        }
        return new AskpassLaunch(listener, path,
            [new("SUDO_ASKPASS", helper), new(ChannelVariable, path)],
            logger ?? Log.Logger,
            (challenge, token) => requests.AskAsync(new PasswordAsk(conversation, "sudo", command, challenge), token));
    }

    /// <summary>
    /// The helper's side: sends sudo's prompt over the channel and writes the answer out. Zero
    /// when an answer came, one when the user refused or the host is gone.
    /// </summary>
    internal static int Answer(string channel, string prompt, TextWriter output)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            socket.Connect(new UnixDomainSocketEndPoint(channel));
        }
        catch (SocketException)
        {
            return 1;
        }
        using var stream = new NetworkStream(socket, ownsSocket: false);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(stream, Encoding.UTF8, false, -1, leaveOpen: true);
        // The prompt travels as one line, so line breaks inside it become spaces.
        writer.WriteLine(prompt.ReplaceLineEndings(" "));
        if (reader.ReadLine() is not { } answer)
            return 1;
        output.WriteLine(answer);
        return 0;
    }
}

/// <summary>
/// The askpass of one launch: the variables it adds to the child and, once the child runs, its
/// channel answering each request until the launch is disposed.
/// </summary>
[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class AskpassLaunch(
    Socket? listener,
    string? path,
    IReadOnlyList<KeyValuePair<string, string>> environment,
    ILogger logger,
    Func<string, CancellationToken, Task<string?>>? ask = null) : IDisposable
{
    private const int PromptLimit = 4096;
    private readonly CancellationTokenSource stopping = new();

    /// <summary>The variables the child gets, applied after the plan's own.</summary>
    internal IReadOnlyList<KeyValuePair<string, string>> Environment { get; } = environment;

    /// <summary>Starts answering the channel; before the child runs nothing is served.</summary>
    internal void Started(int processId)
    {
        if (listener is null || ask is null)
            return;
        _ = Task.Run(() => ServeAsync(listener, ask, processId));
    }

    private async Task ServeAsync(Socket channel, Func<string, CancellationToken, Task<string?>> answer, int processId)
    {
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                var client = await channel.AcceptAsync(stopping.Token).ConfigureAwait(false);
                _ = Task.Run(() => AnswerAsync(client, answer, processId));
            }
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // The launch was disposed, which closes the channel.
        }
    }

    private async Task AnswerAsync(Socket client, Func<string, CancellationToken, Task<string?>> answer, int processId)
    {
        using var _ = client;
        try
        {
            await using var stream = new NetworkStream(client, ownsSocket: false);
            using var reader = new StreamReader(stream, Encoding.UTF8, false, PromptLimit, leaveOpen: true);
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
            var prompt = await reader.ReadLineAsync(stopping.Token).ConfigureAwait(false);
            if (prompt is null)
                return;
            if (prompt.Length > PromptLimit)
                prompt = prompt[..PromptLimit];
            // A refusal closes the connection without a line, which the helper reports to sudo.
            if (await answer(prompt, stopping.Token).ConfigureAwait(false) is { } password)
                await writer.WriteLineAsync(password).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The process ended while its request was open.
        }
        catch (Exception error)
        {
            logger.Warning(error, "The password request of process {ProcessId} failed", processId);
        }
    }

    /// <summary>Closes the channel, ends any open request and removes the socket file.</summary>
    public void Dispose()
    {
        if (stopping.IsCancellationRequested)
            return;
        stopping.Cancel();
        listener?.Dispose();
        if (path is not null)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }
}
