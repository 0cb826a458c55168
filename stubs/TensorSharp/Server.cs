// Stand-in for TensorSharp's chat model server and the model types it hands out (TensorSharp is
// outside code that no registry serves, a whole inference engine). Nothing here runs a model:
// ModelService refuses to load one, the way a build without a usable backend does, and the
// request-side types (messages, tools, sampling, structured output, grammar) only carry what the
// callers put in them.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TensorSharp.Models;
using TensorSharp.Runtime.Grammar;
using TensorSharp.Runtime.Scheduling;

namespace TensorSharp.Runtime
{
    public interface ITokenizer
    {
        IReadOnlyList<int> Encode(string text, bool addSpecialTokens);
    }
}

namespace TensorSharp.Runtime.Speculative
{
    public sealed class SpeculationConfig
    {
        public bool Enabled { get; set; }
    }
}

namespace TensorSharp.Runtime.Scheduling
{
    public sealed record SchedulerConfig
    {
        public Speculative.SpeculationConfig? Speculation { get; init; }

        public static SchedulerConfig FromEnvironment() => new();

        public SchedulerConfig WithSpeculation(Speculative.SpeculationConfig speculation) => this with { Speculation = speculation };
    }
}

namespace TensorSharp.Runtime.Grammar
{
    public sealed class GrammarParseException(string message) : Exception(message);

    /// <summary>A compiled grammar: here only the JSON schema it was made from.</summary>
    public sealed class Grammar(string schemaJson)
    {
        public string SchemaJson { get; } = schemaJson;
    }

    public sealed class GrammarConstraint(Grammar grammar)
    {
        public Grammar Grammar { get; } = grammar;
        public string? Trigger { get; private set; }
        public bool CloseTag { get; private set; }

        public void ActivateAfter(string trigger, bool closeTag) => (Trigger, CloseTag) = (trigger, closeTag);
    }

    public static class GrammarLibrary
    {
        /// <summary>Checks that the schema is a JSON object and keeps it as the grammar.</summary>
        public static Grammar ForJsonSchema(string schemaJson, Runtime.ITokenizer tokenizer)
        {
            try
            {
                using var document = JsonDocument.Parse(schemaJson);
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new GrammarParseException("A JSON schema must be an object.");
            }
            catch (JsonException exception) { throw new GrammarParseException(exception.Message); }
            return new Grammar(schemaJson);
        }

        /// <summary>
        /// The tokenizer is ignored both here and in ForJsonSchema, and no token grammar is ever
        /// built, so a constraint from this stub limits no sampling, unlike the real library's
        /// grammar-constrained decoding.
        /// </summary>
        public static GrammarConstraint NewConstraint(Grammar grammar, Runtime.ITokenizer tokenizer) => new(grammar);
    }
}

namespace TensorSharp.Models
{
    public sealed class ModelConfig
    {
        public int NumLayers { get; init; }
    }

    public abstract class ModelBase
    {
        public abstract Runtime.ITokenizer Tokenizer { get; }
        public ModelConfig Config { get; init; } = new();
    }

    public abstract class Qwen4ExpModel : ModelBase;

    public abstract class Qwen4ExpCudaModel : ModelBase;
}

namespace TensorSharp.Models.Architecture
{
    public interface IVisionCapableModel
    {
        bool IsVisionEncoderLoaded { get; }
    }
}

namespace TensorSharp.Server
{
    public sealed class ToolCall
    {
        public string? Id { get; set; }
        public string Name { get; set; } = "";
        public Dictionary<string, object?>? Arguments { get; set; }
        public int Index { get; set; }
    }

    public sealed class ChatMessage
    {
        public string Role { get; set; } = "user";
        public string? Content { get; set; }
        public List<string>? ImagePaths { get; set; }
        public List<ToolCall>? ToolCalls { get; set; }
        public string? ToolCallId { get; set; }
    }

    /// <summary>One tool as the model sees it: its name, description and JSON-schema parameters.</summary>
    public sealed class ToolFunction
    {
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public JsonElement? Parameters { get; set; }

        /// <summary>Reads an OpenAI-style tools array ([{ "type": "function", "function": { ... } }] or bare functions).</summary>
        public static List<ToolFunction> ParseList(string json)
        {
            using var document = JsonDocument.Parse(json);
            var tools = new List<ToolFunction>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var function = item.TryGetProperty("function", out var inner) ? inner : item;
                tools.Add(new ToolFunction
                {
                    Name = function.GetProperty("name").GetString() ?? "",
                    Description = function.TryGetProperty("description", out var description) ? description.GetString() : null,
                    Parameters = function.TryGetProperty("parameters", out var parameters) ? parameters.Clone() : null,
                });
            }
            return tools;
        }
    }

    public sealed class SamplingConfig
    {
        public float Temperature { get; set; }
        public float TopP { get; set; } = 1;
        public int TopK { get; set; }
        public long? Seed { get; set; }
        public float PresencePenalty { get; set; }
        public float FrequencyPenalty { get; set; }
        public GrammarConstraint? Grammar { get; set; }

        public static SamplingConfig Greedy => new() { Temperature = 0, TopK = 1 };
    }

    public sealed class StructuredOutputFormat
    {
        public string Name { get; init; } = "";
        public string SchemaJson { get; init; } = "{}";
        public bool Strict { get; init; }
        public string? Description { get; init; }

        public static StructuredOutputFormat JsonSchema(string name, string schemaJson, bool strict, string? description) =>
            new() { Name = name, SchemaJson = schemaJson, Strict = strict, Description = description };
    }

    public sealed record StructuredOutputValidation(bool IsValid, IReadOnlyList<string> Errors, string? NormalizedContent = null);

    public static class StructuredOutputValidator
    {
        public static StructuredOutputValidation ValidateSchema(StructuredOutputFormat format)
        {
            try
            {
                using var document = JsonDocument.Parse(format.SchemaJson);
                return document.RootElement.ValueKind == JsonValueKind.Object
                    ? new(true, []) : new(false, ["The schema must be a JSON object."]);
            }
            catch (JsonException exception) { return new(false, [exception.Message]); }
        }

        /// <summary>Checks the output is JSON and returns it re-serialized without insignificant whitespace.</summary>
        public static StructuredOutputValidation NormalizeOutput(string output, StructuredOutputFormat format)
        {
            try
            {
                using var document = JsonDocument.Parse(output);
                return new(true, [], JsonSerializer.Serialize(document.RootElement));
            }
            catch (JsonException exception) { return new(false, [exception.Message]); }
        }
    }

    public static class StructuredOutputPrompt
    {
        /// <summary>Asks for JSON matching the schema in a system message placed first.</summary>
        public static List<ChatMessage> Apply(List<ChatMessage> messages, StructuredOutputFormat format) =>
            [new ChatMessage { Role = "system", Content = "Answer with JSON that matches this schema: " + format.SchemaJson }, .. messages];
    }

    public sealed class ParsedOutput
    {
        public string Content { get; set; } = "";
        public string Thinking { get; set; } = "";
        public List<ToolCall>? ToolCalls { get; set; }
    }

    public interface IOutputParser
    {
        void Init(bool enableThinking, List<ToolFunction>? tools);
        void SetGenerationPromptSuffix(string suffix);
        ParsedOutput? Add(string piece, bool isFinal);
    }

    /// <summary>Passes generated text through as content; thinking and tool-call parsing belong to the real engine.</summary>
    public static class OutputParserFactory
    {
        public static IOutputParser Create(string? architecture) => new PlainParser();

        public static string? GrammarActivationTrigger(string? architecture, bool enableThinking) => enableThinking ? "</think>" : null;

        private sealed class PlainParser : IOutputParser
        {
            public void Init(bool enableThinking, List<ToolFunction>? tools) { }
            public void SetGenerationPromptSuffix(string suffix) { }
            public ParsedOutput? Add(string piece, bool isFinal) => piece.Length == 0 ? null : new ParsedOutput { Content = piece };
        }
    }

    public sealed record ChatRenderRequest(List<ChatMessage> Messages, bool AddGenerationPrompt, string Architecture,
        List<ToolFunction>? Tools, bool EnableThinking, string? Suffix, string? Prefix);

    public interface IChatProtocol
    {
        string Render(ChatRenderRequest request);
    }

    public static class ChatProtocolRegistry
    {
        public static IChatProtocol? For(string architecture) => null;
    }

    public static class ChatTemplate
    {
        /// <summary>Renders messages as "role: content" lines; the GGUF template language belongs to the real engine.</summary>
        public static string RenderFromGgufTemplate(string? template, List<ChatMessage> messages, bool addGenerationPrompt,
            string architecture, List<ToolFunction>? tools, bool enableThinking) =>
            string.Join("\n", messages.Select(m => m.Role + ": " + m.Content)) + (addGenerationPrompt ? "\nassistant: " : "");
    }

    public sealed class ChatSession : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class ChatStreamUpdate
    {
        public bool Done { get; init; }
        public int PromptTokens { get; init; }
        public int EvalTokens { get; init; }
        public string? FinishReason { get; init; }
        public string? Piece { get; init; }
        public string? ThinkingPiece { get; init; }
        public bool IsParsed { get; init; }
        public IReadOnlyList<ToolCall>? ParsedToolCalls { get; init; }
        public string? RawGenerationSuffix { get; init; }
    }

    /// <summary>Loads and serves one chat model. This stand-in has no backend, so loading always fails.</summary>
    public sealed class ModelService(ILogger<ModelService> logger) : IDisposable
    {
        public int ContextTokens { get; private set; }
        public string? LoadedBackend { get; private set; }
        public string Architecture { get; private set; } = "";
        public string? ChatTemplate { get; private set; }
        /// <summary>
        /// Reading Model always throws here, because no model is ever loaded, whereas the real
        /// service hands back the model it has loaded.
        /// </summary>
        public ModelBase Model => throw new InvalidOperationException("No model is loaded.");
        public SchedulerConfig? SchedulerConfigOverride { get; set; }
        public string? DraftHeadActivationError { get; private set; }

        public void LoadModel(string modelPath, string? visionProjectorPath, string backend)
        {
            logger.LogWarning("TensorSharp stand-in asked to load {Model} on {Backend}", modelPath, backend);
            throw new NotSupportedException($"This TensorSharp build has no '{backend}' backend to run {Path.GetFileName(modelPath)}.");
        }

        public void UnloadModel() => (ContextTokens, LoadedBackend) = (0, null);

        /// <summary>
        /// This throws as soon as it is called, before any enumeration, because it is a plain
        /// method rather than an async iterator; the real service streams updates from the loaded
        /// model.
        /// </summary>
        public IAsyncEnumerable<ChatStreamUpdate> ChatStreamWithMetricsAsync(ChatSession session, List<ChatMessage> messages, int maxTokens,
            CancellationToken cancellationToken, SamplingConfig sampling, List<ToolFunction>? tools, bool enableThinking) =>
            throw new InvalidOperationException("No model is loaded.");

        public void Dispose() => UnloadModel();
    }
}
