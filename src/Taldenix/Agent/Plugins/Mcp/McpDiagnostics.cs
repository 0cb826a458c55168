using System.Text;
using System.Threading.Channels;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// The log of one server runtime: every line is redacted of the secrets its configuration resolved, kept in
/// the plugin's own log and appended to the tool source's log in order. It also keeps the tail of the
/// server's standard error for the text of a failed start.
/// </summary>
internal sealed class McpDiagnostics : IAsyncDisposable
{
    private const int StandardErrorLines = 20;
    private const string Redacted = "[redacted]";

    private readonly Func<IReadOnlyList<ToolSourceLogEntry>, CancellationToken, ValueTask> append;
    private readonly Action<McpOperation, ToolProgress> progress;
    private readonly Action<ToolSourceLogEntry>? ghosted;
    private readonly Action<ToolSourceLogEntry>? log;
    private readonly string label;
    private readonly Channel<ToolSourceLogEntry> entries = Channel.CreateUnbounded<ToolSourceLogEntry>(new() { SingleReader = true });
    private readonly Lock gate = new();
    private readonly HashSet<string> secrets = new(StringComparer.Ordinal);
    private readonly Queue<string> standardError = new();
    private readonly Task pump;
    private Task captured = Task.CompletedTask;

    internal McpDiagnostics(
        Func<IReadOnlyList<ToolSourceLogEntry>, CancellationToken, ValueTask> append,
        Action<McpOperation, ToolProgress> progress,
        Action<ToolSourceLogEntry>? ghosted,
        Action<ToolSourceLogEntry>? log,
        string label)
    {
        this.append = append;
        this.progress = progress;
        this.ghosted = ghosted;
        this.log = log;
        this.label = label;
        pump = Task.Run(PumpAsync, CancellationToken.None);
    }

    internal void Log(string channel, ToolSourceLogLevel level, string text)
    {
        ToolSourceLogEntry entry = new(channel, level, DateTimeOffset.UtcNow, Redact(text));
        log?.Invoke(entry);
        // An entry that arrives after disposal is only kept where the plugin log keeps it.
        if (!entries.Writer.TryWrite(entry)) ghosted?.Invoke(entry);
    }

    internal void Progress(McpOperation operation, ToolProgress report) => progress(operation, report);

    internal string Redact(string text)
    {
        lock (gate)
        {
            // Longer secrets go first, so one that contains another is replaced whole.
            foreach (string secret in secrets.OrderByDescending(secret => secret.Length))
            {
                text = text.Replace(secret, Redacted, StringComparison.Ordinal);
            }
        }
        return text;
    }

    internal void AddSecret(string? secret)
    {
        // Very short values would redact ordinary words.
        if (secret is not { Length: >= 4 }) return;
        lock (gate) secrets.Add(secret);
    }

    /// <summary>A configured value that resolved to something else resolved a secret.</summary>
    internal void AddResolved(string configured, string resolved)
    {
        if (!string.Equals(configured, resolved, StringComparison.Ordinal)) AddSecret(resolved);
    }

    /// <summary>Reads the server's standard error to its end, logging each line and keeping the last ones.</summary>
    internal Task CaptureAsync(Stream stream, CancellationToken cancellationToken)
    {
        Task reading = ReadStandardErrorAsync(stream, cancellationToken);
        lock (gate) captured = reading;
        return reading;
    }

    private async Task ReadStandardErrorAsync(Stream stream, CancellationToken cancellationToken)
    {
        using StreamReader reader = new(stream, Encoding.UTF8);
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            lock (gate)
            {
                standardError.Enqueue(line);
                if (standardError.Count > StandardErrorLines) standardError.Dequeue();
            }
            Log("stderr", ToolSourceLogLevel.Information, line);
        }
    }

    /// <summary>The last lines of standard error, once it has ended or the wait has passed; null when there were none.</summary>
    internal async Task<string?> StandardErrorSummaryAsync(TimeSpan wait)
    {
        Task reading;
        lock (gate) reading = captured;
        try
        {
            await reading.WaitAsync(wait).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is TimeoutException or OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        string[] lines;
        lock (gate) lines = [.. standardError.Where(line => line.Length > 0)];
        return lines.Length == 0 ? null : Redact(string.Join("\n", lines));
    }

    private async Task PumpAsync()
    {
        List<ToolSourceLogEntry> batch = [];
        while (await entries.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            while (entries.Reader.TryRead(out ToolSourceLogEntry? entry)) batch.Add(entry);
            try
            {
                await append(batch.ToArray(), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // The tool source may already be gone; its log is not the only copy.
                foreach (ToolSourceLogEntry entry in batch) ghosted?.Invoke(entry);
            }
            batch.Clear();
        }
    }

    public override string ToString() => label;

    public async ValueTask DisposeAsync()
    {
        entries.Writer.TryComplete();
        await pump.ConfigureAwait(false);
    }
}
