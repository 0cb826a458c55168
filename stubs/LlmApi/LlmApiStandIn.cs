// Stand-in for the hosted LLM HTTP APIs (OpenAI Responses and the Responses-shaped Codex and Grok
// routes), which can't be had here. A small HTTP server on 127.0.0.1 at a free port: point a
// connection's Endpoint at BaseUrl. It answers POST {base}/responses as an SSE stream in the
// Responses event shape, GET {base}/models (a 128k-token context_length), and POST {base}/embeddings. Replies come from the
// request: the last user text is echoed back; a user text whose first line has the fixed form
// `call <tool> {json arguments}` naming a declared function tool is answered with that function
// call; a turn whose last input is a function_call_output is answered with "tool result: <output>".
// Embeddings are a letter histogram of each input, scaled to unit length.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Stubs.LlmApi;

public sealed class LlmApiStandIn : IAsyncDisposable
{
    private readonly HttpListener listener;
    private readonly Task loop;
    private int responses;

    public LlmApiStandIn(string model = "stand-in-model", int port = 0)
    {
        Model = model;
        // A free port is probed and then bound; another process may take it in between, so the
        // bind is tried again on a fresh port a few times. A given port is bound as it is.
        var given = port != 0;
        for (var attempt = 1; ; attempt++)
        {
            if (!given)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { listener.Start(); }
            catch (HttpListenerException) when (attempt < 5 && !given) { listener.Close(); continue; }
            BaseUrl = $"http://127.0.0.1:{port}/v1";
            break;
        }
        loop = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public string Model { get; }

    /// <summary>The wait between two streamed words of an answer, as a slower model would take (none by default).</summary>
    public TimeSpan Pace { get; set; }

    /// <summary>Each request answered, "METHOD /path", with the Authorization header seen.</summary>
    public List<(string Request, string? Authorization)> Requests { get; } = [];

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(($"{request.HttpMethod} {path}", request.Headers["Authorization"]));
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync().ConfigureAwait(false);
            var body = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
            switch (request.HttpMethod, path)
            {
                case ("GET", "/v1/models"):
                    await WriteJsonAsync(response, new JsonObject
                    {
                        ["object"] = "list",
                        ["data"] = new JsonArray(new JsonObject { ["id"] = Model, ["object"] = "model", ["owned_by"] = "stand-in", ["context_length"] = 128_000 })
                    }).ConfigureAwait(false);
                    break;
                case ("POST", "/v1/embeddings") when body is not null:
                    await WriteJsonAsync(response, Embeddings(body)).ConfigureAwait(false);
                    break;
                case ("POST", "/v1/responses") when body is not null:
                    await StreamResponseAsync(response, body).ConfigureAwait(false);
                    break;
                default:
                    response.StatusCode = 404;
                    await WriteJsonAsync(response, new JsonObject { ["error"] = new JsonObject { ["message"] = "Not found", ["type"] = "invalid_request_error" } }).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception exception) when (exception is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away while the answer was written.
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    private static JsonObject Embeddings(JsonObject body)
    {
        var inputs = body["input"] switch
        {
            JsonArray array => array.Select(item => item!.GetValue<string>()).ToArray(),
            JsonValue value => [value.GetValue<string>()],
            _ => [],
        };
        var dimensions = body["dimensions"]?.GetValue<int>() ?? 26;
        var data = new JsonArray();
        for (var index = 0; index < inputs.Length; index++)
        {
            var vector = new double[dimensions];
            foreach (var letter in inputs[index].ToLowerInvariant().Where(char.IsAsciiLetterLower))
                vector[(letter - 'a') % dimensions] += 1;
            var length = Math.Sqrt(vector.Sum(v => v * v));
            data.Add(new JsonObject
            {
                ["object"] = "embedding",
                ["index"] = index,
                ["embedding"] = new JsonArray([.. vector.Select(v => (JsonNode)(length == 0 ? 0 : v / length))])
            });
        }
        var tokens = inputs.Sum(input => input.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        return new JsonObject
        {
            ["object"] = "list",
            ["data"] = data,
            ["model"] = body["model"]?.GetValue<string>(),
            ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens }
        };
    }

    private async Task StreamResponseAsync(HttpListenerResponse response, JsonObject body)
    {
        var model = body["model"]?.GetValue<string>() ?? Model;
        var id = $"resp_{Interlocked.Increment(ref responses)}";
        var input = body["input"] as JsonArray ?? [];
        var last = input.LastOrDefault() as JsonObject;
        var userText = input.OfType<JsonObject>().LastOrDefault(item => item["role"]?.GetValue<string>() == "user") is { } user ? Text(user["content"]) : string.Empty;
        var tools = (body["tools"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(tool => tool["type"]?.GetValue<string>() == "function").Select(tool => tool["name"]?.GetValue<string>()).ToHashSet();

        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        var stream = response.OutputStream;
        async Task Send(JsonObject item)
        {
            var bytes = Encoding.UTF8.GetBytes($"data: {item.ToJsonString()}\n\n");
            await stream.WriteAsync(bytes).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        JsonObject Resource(string status, JsonArray output) => new()
        {
            ["id"] = id, ["object"] = "response", ["model"] = model, ["status"] = status, ["output"] = output,
            ["usage"] = status == "completed" ? new JsonObject { ["input_tokens"] = Words(userText), ["output_tokens"] = 1, ["total_tokens"] = Words(userText) + 1 } : null
        };
        await Send(new JsonObject { ["type"] = "response.created", ["response"] = Resource("in_progress", []) }).ConfigureAwait(false);

        JsonObject item;
        var call = last?["type"]?.GetValue<string>() == "function_call_output" ? null : ToolCall(userText, tools);
        if (call is { } requested)
        {
            var callId = $"call_{id}";
            item = new JsonObject { ["type"] = "function_call", ["id"] = $"fc_{id}", ["call_id"] = callId, ["name"] = requested.Name, ["arguments"] = "", ["status"] = "in_progress" };
            await Send(new JsonObject { ["type"] = "response.output_item.added", ["output_index"] = 0, ["item"] = item.DeepClone() }).ConfigureAwait(false);
            await Send(new JsonObject { ["type"] = "response.function_call_arguments.delta", ["output_index"] = 0, ["item_id"] = $"fc_{id}", ["delta"] = requested.Arguments }).ConfigureAwait(false);
            item["arguments"] = requested.Arguments;
            item["status"] = "completed";
        }
        else
        {
            var answer = last?["type"]?.GetValue<string>() == "function_call_output"
                ? "tool result: " + Text(last["output"])
                : userText;
            item = new JsonObject { ["type"] = "message", ["id"] = $"msg_{id}", ["role"] = "assistant", ["status"] = "in_progress", ["content"] = new JsonArray() };
            await Send(new JsonObject { ["type"] = "response.output_item.added", ["output_index"] = 0, ["item"] = item.DeepClone() }).ConfigureAwait(false);
            // The answer streams a word at a time, as a model's deltas would.
            foreach (var piece in Pieces(answer))
            {
                if (Pace > TimeSpan.Zero) await Task.Delay(Pace).ConfigureAwait(false);
                await Send(new JsonObject { ["type"] = "response.output_text.delta", ["output_index"] = 0, ["content_index"] = 0, ["item_id"] = $"msg_{id}", ["delta"] = piece }).ConfigureAwait(false);
            }
            item["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = answer, ["annotations"] = new JsonArray() });
            item["status"] = "completed";
        }
        await Send(new JsonObject { ["type"] = "response.output_item.done", ["output_index"] = 0, ["item"] = item.DeepClone() }).ConfigureAwait(false);
        await Send(new JsonObject { ["type"] = "response.completed", ["response"] = Resource("completed", [item]) }).ConfigureAwait(false);
        await stream.WriteAsync("data: [DONE]\n\n"u8.ToArray()).ConfigureAwait(false);
    }

    /// <summary>`call name {json}` as the text's first line (the host may add turn context after the prompt) asks for a
    /// declared function tool; anything else is plain text.</summary>
    private static (string Name, string Arguments)? ToolCall(string text, HashSet<string?> tools)
    {
        var trimmed = text.Trim().Split('\n')[0].Trim();
        if (!trimmed.StartsWith("call ", StringComparison.Ordinal)) return null;
        var rest = trimmed[5..].TrimStart();
        var space = rest.IndexOf(' ');
        var name = space < 0 ? rest : rest[..space];
        var arguments = space < 0 ? "{}" : rest[(space + 1)..].Trim();
        if (!tools.Contains(name)) return null;
        try { return JsonNode.Parse(arguments) is JsonObject ? (name, arguments) : null; }
        catch (JsonException) { return null; }
    }

    private static string Text(JsonNode? content) => content switch
    {
        JsonValue value => value.ToString(),
        JsonArray parts => string.Concat(parts.OfType<JsonObject>().Select(part => part["text"]?.GetValue<string>() ?? string.Empty)),
        _ => string.Empty,
    };

    private static int Words(string text) => Math.Max(1, text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

    private static IEnumerable<string> Pieces(string text)
    {
        var start = 0;
        for (var index = 1; index <= text.Length; index++)
            if (index == text.Length || text[index] == ' ')
            {
                yield return text[start..index];
                start = index;
            }
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Closing also closes the connections left open, whose streams may already be gone, and
        // can throw when another listener in the process released the same endpoint; the
        // stand-in is gone either way.
        try { listener.Stop(); } catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or IOException) { }
        try { listener.Close(); } catch (Exception error) when (error is HttpListenerException or ObjectDisposedException or IOException) { }
        try { await loop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { }
    }
}
