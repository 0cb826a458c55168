using System.Collections.Concurrent;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Serves an MCP server's elicitation requests to the user in this application.
///
/// <p><i>Form</i> mode becomes a <see cref="FormPrompt"/> the user fills in; <i>URL</i>
/// mode becomes a card that offers the server's page and stays until the server
/// confirms completion or the user dismisses it.  Every prompt says which server is
/// asking.</p>
///
/// <p>A card waiting for confirmation is matched to a completion notification by its
/// elicitation identifier, and by nothing else.</p>
/// </summary>
internal sealed class McpElicitation : IAsyncDisposable
{
    internal const string CompleteNotification = "notifications/elicitation/complete";
    /// <summary>
    /// The error code a server uses to report that elicitations must finish before a request can
    /// proceed. ShowRequired handles it.
    /// </summary>
    internal const int UrlElicitationRequired = -32042;
    internal const string FormVersion = "2025-06-18";
    internal const string UrlVersion = "2025-11-25";

    /// <summary>How long a URL card stays open.</summary>
    private static readonly TimeSpan CardTimeout = TimeSpan.FromMinutes(10);

    private readonly IPrompts prompts;
    private readonly IExternalBrowser browser;
    private readonly string server;
    private readonly Guid? projectId;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// URL cards waiting for a completion notification, keyed by elicitation identifier. An entry
    /// exists only while a watcher owns the card.
    /// </summary>
    private readonly ConcurrentDictionary<string, IUrlActionPromptLease> tracked = new(StringComparer.Ordinal);
    /// <summary>
    /// Identifiers in use, whether a card is being presented or waiting. This set always holds
    /// every key in tracked, so a duplicate identifier is refused before a second card appears.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> claimed = new(StringComparer.Ordinal);
    private readonly object workGate = new();
    private readonly HashSet<Task> work = [];
    /// <summary>
    /// Set to 1 once, by DisposeAsync.
    /// </summary>
    private int disposed;

    internal McpElicitation(IPrompts prompts, IExternalBrowser browser, string server, Guid? projectId, CancellationToken lifetime)
    {
        this.prompts = prompts;
        this.browser = browser;
        this.server = server;
        this.projectId = projectId;
        // Linked so that disposal can cancel background work without cancelling the caller's
        // token.
        this.lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    }

    /// <summary>Attaches the elicitation requests and the completion notification to a client.</summary>
    internal McpClientRequests Register(McpClientRequests requests) =>
        requests.Handle("elicitation/create", HandleAsync)
            .OnNotification(CompleteNotification, OnComplete)
            .OnUrlElicitationRequired(ShowRequired);

    // ---- an elicitation/create request ----------------------------------

    internal async Task<object?> HandleAsync(
        McpServerRequest request, CancellationToken cancellationToken)
    {
        // Form mode is 2025-06-18 and URL mode is 2025-11-25.  Under a negotiated version
        // that predates the feature, the request is answered as though the method did
        // not exist.
        if (string.CompareOrdinal(request.ProtocolVersion, FormVersion) < 0)
        {
            // Negotiated versions are dates in YYYY-MM-DD form, so ordinal comparison orders them
            // by date. For example, "2025-03-26" sorts before "2025-06-18" and gets this error.
            throw new McpRequestException(-32601, "Method not found");
        }

        var parameters = request.Parameters;
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("The elicitation parameters are not an object.");
        }

        // A missing or null mode means form mode. A mode of any other non-string kind is rejected
        // rather than defaulted.
        var mode = parameters.TryGetProperty("mode", out var modeElement) && modeElement.ValueKind != JsonValueKind.Null
            ? modeElement.ValueKind == JsonValueKind.String ? modeElement.GetString() : throw Invalid("The elicitation mode is not a string.")
            : "form";

        var message = parameters.TryGetProperty("message", out var messageElement)
            && messageElement.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(messageElement.GetString())
            ? messageElement.GetString()!
            : throw Invalid("The elicitation message is missing.");
        return mode switch
        {
            "form" => await FormAsync(message, parameters, cancellationToken).ConfigureAwait(false),
            "url" when string.CompareOrdinal(request.ProtocolVersion, UrlVersion) >= 0
                => await UrlAsync(ParseUrl(parameters, message), cancellationToken).ConfigureAwait(false),
            "url" => throw Invalid("URL elicitation is not part of the negotiated protocol version."),
            _ => throw Invalid("The elicitation mode is not supported."),
        };
    }

    private async Task<object?> FormAsync(string message, JsonElement parameters, CancellationToken cancellationToken)
    {
        if (!parameters.TryGetProperty("requestedSchema", out var schema))
        {
            throw Invalid("The elicitation has no requested schema.");
        }

        IReadOnlyList<FormField> fields = McpElicitationSchema.Parse(schema);

        // The title names the server so the user can tell which server is asking.
        var prompt = new FormPrompt(server + " asks for input", message, fields) { ProjectId = projectId };
        FormResult result;
        try
        {
            result = await prompts.AskFormAsync(prompt, cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // A schema this application cannot present is rejected.
            throw Invalid("The requested schema is not a valid form.");
        }

        // A result the user gave after the request was cancelled is not sent.
        cancellationToken.ThrowIfCancellationRequested();
        // Submitted values are checked again against the parsed fields. Values that fail, or a
        // missing value set, answer "cancel" rather than "accept".
        return result.Outcome switch
        {
            FormOutcome.Accepted when result.Values is { } values
                && McpElicitationSchema.Errors(fields, values).Count == 0
                => new { action = "accept", content = values },
            FormOutcome.Declined => new { action = "decline" },
            _ => new { action = "cancel" },
        };
    }

    // ---- URL mode --------------------------------------------------------

    /// <summary>
    /// Shows a URL-mode card and answers with how the user responded.  The destination
    /// shown is the one parsed out of the request; it is opened only from the card's
    /// action.
    /// </summary>
    private async Task<object?> UrlAsync(UrlRequest url, CancellationToken cancellationToken)
    {
        // An outstanding identifier may not be used again.
        if (!claimed.TryAdd(url.Id, 0))
        {
            throw Invalid("The elicitation identifier is already in use.");
        }

        try
        {
            var action = await PresentAsync(url, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return new { action };
        }
        finally
        {
            // A card that waits for its completion confirmation keeps its claim until it
            // resolves; every other identifier is freed when its exchange is over.
            if (!tracked.ContainsKey(url.Id))
            {
                claimed.TryRemove(url.Id, out _);
            }
        }
    }

    private async Task<string> PresentAsync(UrlRequest url, CancellationToken cancellationToken)
    {
        var prompt = new UrlActionPrompt(
                server + " asks you to open a link",
                url.Message + Environment.NewLine + "Target: " + url.Target.GetLeftPart(UriPartial.Path),
                new Uri(url.Target.GetLeftPart(UriPartial.Path)),
                [UrlPromptAction.OpenBrowser, UrlPromptAction.Cancel])
        {
            ProjectId = projectId,
            Timeout = CardTimeout,
            // https is the only scheme the card will launch.
            LaunchUri = url.Target.Scheme == Uri.UriSchemeHttps ? url.Target : null,
        };
        // The card is tied to the plugin lifetime, not the request token, so a watched card can
        // outlive the request that created it.
        var card = await prompts.ShowUrlActionAsync(prompt, lifetime.Token).ConfigureAwait(false);

        var watched = false;
        try
        {
            UrlPromptAction action;
            try
            {
                action = await card.ReadActionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The card went away without a decision.
                return "cancel";
            }
            // Any action other than opening the link, including Cancel, answers "decline"; so does
            // the browser action for a target the card will not launch.
            if (action is not (UrlPromptAction.OpenBrowser or UrlPromptAction.OpenDevice)
                || action == UrlPromptAction.OpenBrowser && prompt.LaunchUri is null)
            {
                return "decline";
            }

            // The browser is opened only when the user asks for it; otherwise the user
            // opens the link on another device.
            if (action == UrlPromptAction.OpenBrowser)
            {
                await browser.OpenAsync(url.Target, cancellationToken).ConfigureAwait(false);
            }

            var instruction = action == UrlPromptAction.OpenBrowser
                ? "Continue in your browser. This card completes when the server confirms."
                : "Continue on the device where you opened the link. This card completes when the server confirms.";
            // After the user acts, only Cancel remains on the card. Dismissing it ends the
            // watcher.
            await card.UpdateAsync(prompt with
            {
                Message = url.Message + Environment.NewLine + instruction,
                Actions = [UrlPromptAction.Cancel],
            }, cancellationToken).ConfigureAwait(false);

            // The card stays until the server's completion notification or the user's
            // dismissal.
            if (Volatile.Read(ref disposed) != 0 || !tracked.TryAdd(url.Id, card))
            {
                return "accept";
            }
            watched = true;
            // From here the watcher owns the card, and that includes disposing it and freeing its
            // claim.
            Run(() => WatchAsync(url.Id, card));
            return "accept";
        }
        finally
        {
            // A watched card is released by its watcher.
            if (!watched)
            {
                await card.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task WatchAsync(string id, IUrlActionPromptLease card)
    {
        try
        {
            // This returns when the user dismisses the card, when the plugin lifetime ends, or
            // when the card is completed or disposed elsewhere.
            await card.ReadActionAsync(lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // The pair is removed only if it still maps to this card. OnComplete may already have
            // taken it out.
            tracked.TryRemove(new KeyValuePair<string, IUrlActionPromptLease>(id, card));
            // This is the only place a watched card's claim is freed, so the identifier stays
            // reserved until the watcher ends.
            claimed.TryRemove(id, out _);
            await card.DisposeAsync().ConfigureAwait(false);
        }
    }

    // ---- the completion notification ------------------------------------

    /// <summary>Completes the card a notification names, if one is outstanding.</summary>
    internal void OnComplete(JsonElement parameters)
    {
        // An unknown identifier is ignored.
        if (!parameters.TryGetProperty("elicitationId", out var idElement)
            || idElement.ValueKind != JsonValueKind.String
            || idElement.GetString() is not { } id
            || !tracked.TryRemove(id, out var card))
        {
            return;
        }

        Task completion;
        try
        {
            completion = card.CompleteAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
            return;
        }

        // A failed completion is observed and dropped.
        _ = completion.ContinueWith(
            done => done.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    // ---- the request error that announces a missing elicitation ----------

    /// <summary>
    /// Turns the elicitations a <c>-32042</c> error lists into outstanding URL cards, and
    /// reports how many it started.
    /// </summary>
    internal int ShowRequired(JsonElement data, string protocolVersion)
    {
        // Under an older negotiated version nothing the server sends is read as this error.
        if (string.CompareOrdinal(protocolVersion, UrlVersion) < 0 || Volatile.Read(ref disposed) != 0)
        {
            return 0;
        }

        // A malformed list is ignored whole.
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("elicitations", out var list)
            || list.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        var shown = 0;
        // Entries are handled one by one. A bad entry is skipped without affecting the others.
        foreach (var item in list.EnumerateArray())
        {
            UrlRequest url;
            try
            {
                // The destination and the identifier come from this entry alone.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("mode", out var modeElement)
                    || modeElement.ValueKind != JsonValueKind.String
                    || modeElement.GetString() != "url"
                    || !item.TryGetProperty("message", out var messageElement)
                    || messageElement.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(messageElement.GetString()))
                {
                    continue;
                }
                url = ParseUrl(item, messageElement.GetString()!);
            }
            catch (McpRequestException)
            {
                continue;
            }

            // Identifiers already claimed by a request or an earlier error are not shown twice.
            // They are also not counted in the return value.
            if (!claimed.TryAdd(url.Id, 0))
            {
                // Already outstanding.
                continue;
            }
            shown++;
            // Cards are presented in the background so the count returns at once. Each card is
            // bound only to the plugin lifetime.
            Run(async () =>
            {
                try
                {
                    await PresentAsync(url, lifetime.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or InvalidOperationException or ArgumentException)
                {
                    // The plugin is unloading or the card could not be shown; no reply is
                    // owed for this error.
                }
                finally
                {
                    // A card that became watched keeps its claim. Any other outcome frees it here.
                    if (!tracked.ContainsKey(url.Id))
                    {
                        claimed.TryRemove(url.Id, out _);
                    }
                }
            });
        }
        return shown;
    }

    private static UrlRequest ParseUrl(JsonElement parameters, string message)
    {
        if (!parameters.TryGetProperty("elicitationId", out var idElement)
            || idElement.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(idElement.GetString()))
        {
            throw Invalid("The URL elicitation has no elicitationId.");
        }
        var id = idElement.GetString()!;

        if (parameters.TryGetProperty("url", out var urlElement)
            && urlElement.ValueKind == JsonValueKind.String
            && Uri.TryCreate(urlElement.GetString(), UriKind.Absolute, out var target)
            && target.Scheme is ("https" or "http")
            && target.UserInfo.Length == 0
            && target.Host.Length != 0)
        {
            return new UrlRequest(id, target, message);
        }
        throw Invalid("The URL elicitation target must be an absolute HTTP or HTTPS address without credentials.");
    }

    private static McpRequestException Invalid(string message) =>
        new(-32602, message);

    // ---- background work ---------------------------------------------------

    private void Run(Func<Task> run)
    {
        lock (workGate)
        {
            // The task is started and recorded under the same lock, and removal also takes the
            // lock. Because of that, DisposeAsync's snapshot never misses a running task, and it
            // never holds a task that has already finished and been removed twice.
            var task = Task.Run(run, CancellationToken.None);
            work.Add(task);
            // The task runs with CancellationToken.None so it always starts. It stops by observing
            // lifetime.
            _ = task.ContinueWith(done => { lock (workGate) { work.Remove(done); } }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    // ---- disposal ----------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes. Later or concurrent calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // Cancels the background work and waits for it to finish.
        await lifetime.CancelAsync().ConfigureAwait(false);
        Task[] inFlight;
        // The snapshot is copied under the lock because finishing tasks remove themselves from
        // work.
        lock (workGate) { inFlight = [.. work]; }
        try
        {
            await Task.WhenAll(inFlight).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // Cards still waiting for confirmation are released.
        foreach (var card in tracked)
        {
            // Removing by key and value skips any card that OnComplete or a watcher has already
            // taken, so no card is disposed here twice.
            if (tracked.TryRemove(card))
            {
                await card.Value.DisposeAsync().ConfigureAwait(false);
            }
        }
        // This runs last, after every user of lifetime.Token has finished or been released.
        lifetime.Dispose();
    }

    /// <summary>One URL-mode request, read out before any prompt value is built.</summary>
    private sealed record UrlRequest(string Id, Uri Target, string Message);
}
