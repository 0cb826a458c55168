/*
 * Drives one browser window through the browser's DevTools WebSocket protocol for a single agent
 * action, then reports what the page shows. ActAsync checks the action and the chosen window, and
 * reads the debugging port and browser path from an endpoint file. It attaches to every page
 * target and keeps the one visible page whose outer frame matches the window. It converts between
 * window and viewport coordinates, sends input through Protocol, then extracts visible elements
 * mapped back to window coordinates. Socket and protocol failures come back as unsuccessful
 * observations.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.AgenticTools.Common;

internal static class ChromiumBrowser
{
    internal static async Task<SystemBrowserObservation> ActAsync(
        string name,
        string endpointFile,
        SystemBrowserAction action,
        IReadOnlyList<Window> windows,
        Func<IReadOnlyList<Window>> capture,
        CancellationToken cancellationToken)
    {
        // The open address is checked before anything else, so a bad address is reported even when
        // no window or endpoint is available.
        if (action.Action == "open" &&
            (!Uri.TryCreate(action.Address, UriKind.Absolute, out var address) ||
             !BrowserPage.IsAddress(address)))
            return Observation("The address cannot be opened.");
        if (action.Action is not ("open" or "click" or "type" or "scroll" or "key" or "read"))
            return Observation("That action is not supported.");
        if (action.Action == "key") BrowserPage.Key(action.Key ?? string.Empty);
        // With no window id and exactly one window, that window is used. Otherwise the id must
        // match, and SingleOrDefault throws if two windows share it.
        var window = action.WindowId == null && windows.Count == 1
            ? windows[0]
            : windows.SingleOrDefault(w => w.Id == action.WindowId);
        if (window == null) return Observation("Name the window.");
        if (!File.Exists(endpointFile))
            return Observation(
                $"{name} is not accepting remote control. Turn on remote debugging at " +
                $"chrome://inspect/#remote-debugging in {name}.");
        var endpoint = await File.ReadAllLinesAsync(endpointFile, cancellationToken).ConfigureAwait(false);
        // The endpoint file must hold the port on its first line and a path starting with
        // /devtools/browser/ on its second. Anything shorter or malformed is reported the same way
        // as a missing file.
        if (endpoint.Length < 2 || !int.TryParse(endpoint[0], out var port) || port is < 1 or > 65535 ||
            !endpoint[1].StartsWith("/devtools/browser/", StringComparison.Ordinal))
            return Observation(
                $"{name} is not accepting remote control. Turn on remote debugging at " +
                $"chrome://inspect/#remote-debugging in {name}.");
        using var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(
                    new Uri($"ws://127.0.0.1:{port}{endpoint[1]}"), cancellationToken)
                .ConfigureAwait(false);
            var protocol = new Protocol(socket);
            // This call has a null session, so it goes to the browser itself. Each page found is
            // then attached in flatten mode, and its session id routes later calls to that page.
            var targets = await protocol.CallAsync("Target.getTargets", new { }, null, cancellationToken)
                .ConfigureAwait(false);
            string? session = null;
            // This stays a default element until a matching page is found. It is read only after
            // the null-session check below.
            var metrics = new JsonElement();
            foreach (var target in targets.GetProperty("targetInfos").EnumerateArray())
                if (target.GetProperty("type").GetString() == "page")
                {
                    var attached = await protocol.CallAsync(
                            "Target.attachToTarget",
                            new { targetId = target.GetProperty("targetId").GetString(), flatten = true },
                            null, cancellationToken)
                        .ConfigureAwait(false);
                    var candidate = attached.GetProperty("sessionId").GetString();
                    var result = await protocol.CallAsync("Runtime.evaluate", new
                    {
                        expression = "({visible:document.visibilityState==='visible'," +
                                     "ratio:devicePixelRatio,x:screenX,y:screenY,width:outerWidth," +
                                     "height:outerHeight,innerWidth,innerHeight})",
                        returnByValue = true
                    }, candidate, cancellationToken).ConfigureAwait(false);
                    // Pages whose script result has no value, or that are not visible, are skipped
                    // without error.
                    if (result.TryGetProperty("result", out var resultDetails) &&
                        resultDetails.TryGetProperty("value", out var value) &&
                        value.GetProperty("visible").GetBoolean())
                    {
                        // Reconcile the desktop's DPI-scaled frame against the
                        // viewport the browser reports, under two hypotheses: the
                        // explorer reports logical pixels (scale 1) or physical
                        // pixels already scaled by the DPI (scale devicePixelRatio).
                        var ratio = value.GetProperty("ratio").GetDouble();
                        var origin = (X: value.GetProperty("x").GetDouble(),
                            Y: value.GetProperty("y").GetDouble(),
                            Width: value.GetProperty("width").GetDouble(),
                            Height: value.GetProperty("height").GetDouble());
                        // The tolerance is 2 units per edge. For example, with ratio 1.5, screenX
                        // 100 and outerWidth 800, a window at X 150 with width 1200 matches under
                        // scale 1.5 but not under scale 1.
                        bool Matches(double scale) =>
                            Math.Abs(window.X - (origin.X * scale)) <= 2d &&
                            Math.Abs(window.Y - (origin.Y * scale)) <= 2d &&
                            Math.Abs(window.Width - (origin.Width * scale)) <= 2d &&
                            Math.Abs(window.Height - (origin.Height * scale)) <= 2d;
                        if (Matches(1d) || Matches(ratio))
                        {
                            // A second visible page matching the same frame makes the target
                            // ambiguous, so the caller is asked to name the window instead of
                            // acting on either.
                            if (session != null) return Observation("Name the window.");
                            session = candidate;
                            metrics = value.Clone();
                        }
                    }
                }

            if (session == null) return Observation("Name the window.");
            // The scales map browser outer-frame units to window units. For example, window width
            // 1200 over outer width 800 gives scaleX 1.5.
            var scaleX = window.Width / metrics.GetProperty("width").GetDouble();
            var scaleY = window.Height / metrics.GetProperty("height").GetDouble();
            // Half the width difference is taken as the side border. The top inset is whatever
            // height remains after the viewport and one border. For example, widths 800 and 784
            // give border 8, and heights 600 and 520 then give top 72.
            var border = Math.Max(0d,
                (metrics.GetProperty("width").GetDouble() - metrics.GetProperty("innerWidth").GetDouble()) / 2d);
            var top = Math.Max(0d,
                metrics.GetProperty("height").GetDouble() - metrics.GetProperty("innerHeight").GetDouble() -
                border);
            // The action point is treated as an offset from the window's corner in window units.
            // With the numbers above, X 300 becomes 300 / 1.5 - 8 = 192 viewport pixels.
            var px = (action.X ?? 0d) / scaleX - border;
            var py = (action.Y ?? 0d) / scaleY - top;
            // Only clicks need a point. It must have both coordinates, be finite, and lie inside
            // the viewport, so a click on the frame or outside the page is refused.
            if (action.Action == "click" && !(action.X.HasValue && action.Y.HasValue &&
                                              double.IsFinite(px) &&
                                              double.IsFinite(py) && px >= 0d && py >= 0d &&
                                              px < metrics.GetProperty("innerWidth").GetDouble() &&
                                              py < metrics.GetProperty("innerHeight").GetDouble()))
                return Observation("The point is outside the page.");
            // Cancellation is honoured up to this point. After it, every action except read runs
            // with no token, so a press cannot be sent without its release.
            cancellationToken.ThrowIfCancellationRequested();
            var observation = action.Action == "read" ? cancellationToken : CancellationToken.None;
            switch (action.Action)
            {
                case "open":
                    await protocol.CallAsync("Page.navigate", new { url = action.Address }, session, observation)
                        .ConfigureAwait(false);
                    break;
                case "click":
                    await protocol.CallAsync("Input.dispatchMouseEvent",
                            new { type = "mousePressed", x = px, y = py, button = "left", clickCount = 1 }, session,
                            observation)
                        .ConfigureAwait(false);
                    await protocol.CallAsync("Input.dispatchMouseEvent",
                            new { type = "mouseReleased", x = px, y = py, button = "left", clickCount = 1 }, session,
                            observation)
                        .ConfigureAwait(false);
                    break;
                case "type":
                    if (action.Text == null) return Observation("Text is required.");
                    await protocol.CallAsync("Input.insertText", new { text = action.Text }, session, observation)
                        .ConfigureAwait(false);
                    break;
                case "scroll":
                    // The delta is in window units. It is divided by scaleY into viewport units
                    // and applied at the centre of the viewport.
                    if (action.Delta is not { } delta || !double.IsFinite(delta))
                        return Observation("A scroll delta is required.");
                    await protocol.CallAsync("Input.dispatchMouseEvent", new
                    {
                        type = "mouseWheel",
                        x = metrics.GetProperty("innerWidth").GetDouble() / 2,
                        y = metrics.GetProperty("innerHeight").GetDouble() / 2,
                        deltaX = 0,
                        deltaY = delta / scaleY
                    }, session, observation).ConfigureAwait(false);
                    break;
                case "key":
                    var key = BrowserPage.Key(action.Key);
                    // Keys outside this list are sent with code 0, carrying only the key value
                    // from BrowserPage.Key.
                    var code = action.Key switch
                    {
                        "return" => 13,
                        "tab" => 9,
                        "left" => 37,
                        "up" => 38,
                        "right" => 39,
                        "down" => 40,
                        "home" => 36,
                        "end" => 35,
                        "pageup" => 33,
                        "pagedown" => 34,
                        _ => 0
                    };
                    // Only return carries text ("\r") on keyDown. Every key gets a matching keyUp
                    // below.
                    await protocol.CallAsync("Input.dispatchKeyEvent", new
                    {
                        type = "keyDown",
                        key,
                        windowsVirtualKeyCode = code,
                        text = action.Key == "return" ? "\r" : null
                    }, session, observation).ConfigureAwait(false);
                    await protocol.CallAsync("Input.dispatchKeyEvent",
                            new { type = "keyUp", key, windowsVirtualKeyCode = code },
                            session, observation)
                        .ConfigureAwait(false);
                    break;
            }

            // The script lists every element under body that has a nonzero box and is not hidden.
            // Each entry has a role (an explicit role, else the tag name), a name (aria-label, alt
            // or inner text), and its box multiplied by devicePixelRatio.
            const string elements =
                "JSON.stringify(Array.from(document.querySelectorAll('body *')).filter(e => {\n" +
                "  const r=e.getBoundingClientRect(); const s=getComputedStyle(e);\n" +
                "  return r.width>0 && r.height>0 && s.visibility!=='hidden' && s.display!=='none';\n" +
                "}).map(e => {const r=e.getBoundingClientRect();return {\n" +
                "  role:e.getAttribute('role')||e.tagName.toLowerCase(),\n" +
                "  name:e.getAttribute('aria-label')||e.getAttribute('alt')||e.innerText||'',\n" +
                "  x:r.x*devicePixelRatio,y:r.y*devicePixelRatio,\n" +
                "  width:r.width*devicePixelRatio,height:r.height*devicePixelRatio\n" +
                "}}))";
            var extracted = await protocol.CallAsync("Runtime.evaluate", new
            {
                expression = elements,
                returnByValue = true
            }, session, observation).ConfigureAwait(false);
            // The script returns a JSON string, which is parsed into mutable nodes so the
            // coordinates can be rewritten in place.
            var content = JsonNode.Parse(
                extracted.GetProperty("result").GetProperty("value").GetString()!)!.AsArray();
            var pixelRatio = metrics.GetProperty("ratio").GetDouble();
            foreach (var element in content)
            {
                var value = element!.AsObject();
                // This inverts the point mapping used for clicks. Device pixels are divided by the
                // ratio, offset by the border or top inset, then scaled to window units.
                value["x"] = (value["x"]!.GetValue<double>() / pixelRatio + border) * scaleX;
                value["y"] = (value["y"]!.GetValue<double>() / pixelRatio + top) * scaleY;
                value["width"] = value["width"]!.GetValue<double>() / pixelRatio * scaleX;
                value["height"] = value["height"]!.GetValue<double>() / pixelRatio * scaleY;
            }

            // A read returns the images it was given. Any other action captures the windows again
            // so the images show its effect.
            var shown = action.Action == "read" ? windows : capture();
            return new SystemBrowserObservation(true, null, name, content.ToJsonString(),
                shown.Select(w => w.Image).ToArray());
        }
        catch (WebSocketException exception)
        {
            // Only socket and protocol failures are caught here. Cancellation and other exceptions
            // reach the caller.
            return Observation($"{name} declined Taldenix's connection: {exception.Message}");
        }
        catch (BrowserProtocolException exception)
        {
            return Observation($"Control of {name} was refused: {exception.Message}");
        }

        // A failed observation carries the message and the browser name but no content and no
        // images.
        SystemBrowserObservation Observation(string message) =>
            new(false, message, name, null, []);
    }

    /// <summary>A window the browser can be controlled through.</summary>
    /// <param name="Id">The identity that must be repeated to act on the window.</param>
    /// <param name="X">The left edge inside the virtual screen.</param>
    /// <param name="Y">The top edge inside the virtual screen.</param>
    /// <param name="Width">The width, inside the virtual screen and in its coordinate units.</param>
    /// <param name="Height">The height, inside the virtual screen and in its coordinate units.</param>
    /// <param name="Image">The window as it is now, its frame placed over the virtual screen.</param>
    internal sealed record Window(string Id, double X, double Y, double Width, double Height,
        DesktopWindow Image);

    /// <summary>
    /// Calls on one socket must not overlap, because replies are matched by id and any other
    /// message read here is discarded.
    /// </summary>
    private sealed class Protocol(ClientWebSocket socket)
    {
        /// <summary>
        /// The id is incremented before each request, so the first request is numbered 1.
        /// </summary>
        private int id;

        internal async Task<JsonElement> CallAsync(
            string method, object parameters, string? sessionId, CancellationToken cancellationToken)
        {
            var request = ++id;
            // A null sessionId is serialized as-is and addresses the browser. A session id
            // addresses an attached page.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id = request, method, @params = parameters, sessionId });
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken)
                .ConfigureAwait(false);
            // Messages longer than the 16 KB buffer arrive in fragments, which are appended until
            // EndOfMessage.
            var buffer = new byte[16 * 1024];
            while (true)
            {
                using var output = new MemoryStream();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken)
                        .ConfigureAwait(false);
                    // A close frame while waiting means no reply can arrive, so it is raised as a
                    // protocol failure.
                    if (received.MessageType == WebSocketMessageType.Close)
                        throw new BrowserProtocolException();
                    output.Write(buffer, 0, received.Count);
                } while (!received.EndOfMessage);

                using var document = JsonDocument.Parse(output.ToArray());
                var reply = document.RootElement;
                // Events, which have no id, and replies to other requests are skipped until the
                // reply to this request arrives.
                if (!reply.TryGetProperty("id", out var replyId) || replyId.GetInt32() != request) continue;
                // Any error reply becomes a protocol failure that carries no message of its own.
                if (reply.TryGetProperty("error", out _)) throw new BrowserProtocolException();
                // The result is cloned because the JsonDocument is disposed when this iteration
                // ends.
                return reply.GetProperty("result").Clone();
            }
        }
    }

    /// <summary>
    /// ActAsync catches this and turns it into a refusal observation.
    /// </summary>
    private sealed class BrowserProtocolException : Exception;
}
