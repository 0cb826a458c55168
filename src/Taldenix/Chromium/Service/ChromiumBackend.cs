/*
 * Runs the Chromium service through one owned lifecycle and maps controller requests onto the
 * runtime. RunAsync takes ownership for the start, exposes the dispatcher through a control host,
 * and forwards runtime page events to that host. It then waits for draining before running the
 * shutdown steps. ChromiumDispatcher parses each request body as JSON, checks the runtime state,
 * and sends browser work to the CEF UI thread. It turns results into byte streams and failures
 * into service results.
 */
using Taldenix.Chromium.Service.Platform;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using System.Text.Json;
using Taldenix.Chromium.Contracts;

namespace Taldenix.Chromium.Service;

/// <summary>
/// The service-owned Chromium application. It serves controllers through the
/// standard service lifecycle and publishes Chromium page events to subscribers.
/// </summary>
internal static class ChromiumBackend
{
    /// <summary>
    /// Handles the standard service lifecycle until shutdown completes.
    /// </summary>
    internal static async Task<int> RunAsync(
        ServiceStart start,
        IServicePlatform platform,
        ChromiumRuntime runtime)
    {
        var owner = await platform.TryOwnAsync(start);
        // When ownership is not obtained, the process does no work and exits with code 0.
        if (owner is null)
        {
            return 0;
        }

        await using (owner)
        {
            var dispatcher = new ChromiumDispatcher(runtime);
            await using var control = new ServiceControlHost(
                owner.Epoch,
                ChromiumDispatcher.Operations,
                dispatcher.HandleAsync,
                owner.StagingPath,
                null,
                TimeProvider.System.GetTimestamp());
            // From here on, page events from the runtime are published through the control host;
            // before this assignment the runtime drops them.
            runtime.Publish = (name, payload) =>
                control.PublishEventAsync(name, payload);

            await owner.PublishAsync();
            using var peers = new ServicePeerHost(owner, control);
            // Waits until the control host starts draining; everything after this is shutdown.
            await control.Draining;

            // The named steps stop accepting peers, shut down CEF with its pages, and then dispose
            // the control host and join the existing peers.
            var cleanup = await ServiceProcessShutdown.RunAsync(
            [
                new("accept", (_) => peers.StopAcceptingAsync()),
                new("cef", (_) => runtime.ShutdownAsync()),
                new("subscribers", async (_) =>
                {
                    await control.DisposeAsync();
                    await peers.JoinPeersAsync();
                }),
            ]);
            // A failed cleanup ends the process with code 1 without calling CompleteAsync on the
            // owner.
            if (!cleanup.Succeeded)
            {
                Environment.Exit(1);
            }

            await owner.CompleteAsync();
        }

        return 0;
    }
}

/// <summary>
/// Translates controller operations into runtime calls; it holds no state beyond the runtime it
/// wraps.
/// </summary>
internal sealed class ChromiumDispatcher(ChromiumRuntime runtime)
{
    /// <summary>
    /// Operation names handed to the control host. HandleAsync and Dispatch branch on the same
    /// strings, and Dispatch throws for any name it does not match.
    /// </summary>
    internal static IReadOnlySet<string> Operations { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "chromium.initialize",
            "chromium.create",
            "chromium.close",
            "chromium.navigate",
            "chromium.resize",
            "chromium.shutdown",
            "chromium.mouse",
            "chromium.key",
            "chromium.text",
            "chromium.focus",
            "chromium.evaluate",
            "chromium.capture",
        };

    internal async ValueTask<ServiceOperationResult> HandleAsync(
        ServiceRequestContext context,
        CancellationToken token)
    {
        try
        {
            // The body is parsed before any state check, so a malformed body fails as an internal
            // error even during shutdown.
            using var body = await JsonDocument.ParseAsync(context.Body, cancellationToken: token);
            var json = body.RootElement;
            var operation = context.Request.Operation;
            // Every operation is refused once shutdown has begun; initialize and shutdown are the
            // only ones allowed before CEF is running.
            runtime.RequireServing();
            if (operation == "chromium.initialize")
            {
                return Json(new ChromiumInitialized(
                    await runtime.InitializeAsync(
                        Parse<InitializeChromium>(json).Root,
                        token)));
            }

            if (operation == "chromium.shutdown")
            {
                await runtime.ShutdownAsync();
                return Json(new { });
            }

            runtime.RequireRunning();
            if (operation == "chromium.create")
            {
                // The outer await gets the creation task from the UI thread. WaitAsync bounds only
                // this wait by the token, not the creation itself.
                return Json(new BrowserCreated(
                    await (await runtime.OnUiAsync(() => runtime.Create(Parse<CreateBrowser>(json))))
                        .WaitAsync(token)));
            }

            // All remaining operations name a page by browserId; a missing or non-GUID value
            // throws and becomes an internal error.
            var id = json.GetProperty("browserId").GetGuid();
            var bytes = await (await runtime.OnUiAsync(() => Dispatch(operation, runtime.Page(id), json)))
                .WaitAsync(token);
            return Bytes(bytes);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as Missing, with no body and no error.
            return new ServiceOperationResult(ServiceResultStatus.Missing, null, null, null);
        }
        catch (Exception exception)
        {
            // Any other failure is reported with a fresh error GUID and the exception message.
            var status = ServiceResultStatus.InternalError;
            var error = new ServiceError(
                ServiceErrorCode.InternalError,
                Guid.NewGuid(),
                exception.Message);
            return new ServiceOperationResult(status, null, null, error);
        }
    }

    /// <summary>
    /// Runs on the UI thread. Close and navigate finish when their page task does. Resize, mouse,
    /// key, text and focus return an empty JSON object as soon as the call returns. Evaluate and
    /// capture produce their own bytes.
    /// </summary>
    private static Task<byte[]> Dispatch(
        string operation,
        ServicePage page,
        JsonElement body)
    {
        switch (operation)
        {
            case "chromium.close":
                return EmptyAfter(page.Close());
            case "chromium.navigate":
                return EmptyAfter(page.Navigate(Parse<NavigateBrowser>(body).Address));
            case "chromium.resize":
                page.Resize(Parse<ResizeBrowser>(body));
                break;
            case "chromium.mouse":
                page.Mouse(Parse<MouseBrowser>(body));
                break;
            case "chromium.key":
                page.Key(Parse<KeyBrowser>(body));
                break;
            case "chromium.text":
                page.Text(Parse<TextBrowser>(body).Text);
                break;
            case "chromium.focus":
                page.Focus(Parse<FocusBrowser>(body).Focused);
                break;
            case "chromium.evaluate":
                return EvaluateAsync(page, Parse<EvaluateBrowser>(body).Script);
            case "chromium.capture":
                return CaptureAsync(page);
            default:
                throw new InvalidOperationException("The Chromium operation is not supported.");
        }
        return Task.FromResult(JsonSerializer.SerializeToUtf8Bytes(new { }));
    }

    private static async Task<byte[]> EmptyAfter(Task task)
    {
        await task;
        return JsonSerializer.SerializeToUtf8Bytes(new { });
    }

    private static async Task<byte[]> EvaluateAsync(ServicePage page, string script)
    {
        // awaitPromise makes a returned promise settle before the reply, and returnByValue asks
        // for the value itself as JSON rather than a remote object handle.
        var bytes = await page.DevTools(
            "Runtime.evaluate",
            new { expression = script, awaitPromise = true, returnByValue = true });
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        // A script error becomes an exception. It prefers the thrown value's description and falls
        // back to the details text.
        if (root.TryGetProperty("exceptionDetails", out var exception))
        {
            var message = exception.TryGetProperty("exception", out var inner)
                && inner.TryGetProperty("description", out var description)
                    ? description.GetString()
                    : exception.GetProperty("text").GetString();
            throw new InvalidOperationException(message);
        }

        var result = root.GetProperty("result");
        // When the result has no value, such as for undefined, the literal null is sent; otherwise
        // the raw JSON text is passed through unchanged.
        var value = result.TryGetProperty("value", out var property) ? property.GetRawText() : "null";
        return JsonSerializer.SerializeToUtf8Bytes(
            new BrowserEvaluation(value),
            typeof(BrowserEvaluation),
            ChromiumWire.Json);
    }

    private static async Task<byte[]> CaptureAsync(ServicePage page)
    {
        using var document = JsonDocument.Parse(await page.DevTools(
            "Page.captureScreenshot",
            new { format = "png" }));
        // The reply carries the PNG as base64, so the response body is the decoded PNG bytes, not
        // JSON.
        var data = document.RootElement.GetProperty("data").GetString()!;
        return Convert.FromBase64String(data);
    }

    private static T Parse<T>(JsonElement value)
    {
        var parsed = JsonSerializer.Deserialize<T>(value, ChromiumWire.Json);
        // A JSON null deserializes to null, which is rejected here instead of being passed on.
        if (parsed is null)
        {
            throw new JsonException("The Chromium request is empty.");
        }
        return parsed;
    }

    private static ServiceOperationResult Json<T>(T value) =>
        Bytes(JsonSerializer.SerializeToUtf8Bytes(value, ChromiumWire.Json));

    /// <summary>
    /// Wraps the bytes in a read-only stream with status Written.
    /// </summary>
    private static ServiceOperationResult Bytes(byte[] bytes) =>
        new(ServiceResultStatus.Written, new MemoryStream(bytes, writable: false), null, null);
}
