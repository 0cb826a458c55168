/*
 * Holds one agent tool call as an immutable record: its identifier, an optional name, title, kind
 * and status, raw JSON input and output, and lists of content and locations.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM
{
    public sealed record LlmAgentToolPresentation
    {
        public LlmAgentToolPresentation(string callId, string name)
        {
            CallId = callId;
            Name = name;
        }

        /// <summary>
        /// System.Text.Json deserialization throws if the JSON omits this property.
        /// </summary>
        [JsonRequired]
        public string CallId { get; init; }

        public string? Name { get; init; }

        public string? Title { get; init; }

        public string? Kind { get; init; }

        public string? Status { get; init; }

        public JsonElement? RawInput { get; init; }

        public JsonElement? RawOutput { get; init; }

        /// <summary>
        /// Starts as an empty list when not set.
        /// </summary>
        public IReadOnlyList<LlmAgentToolPresentationContent> Content { get; init; } = [];

        public IReadOnlyList<LlmAgentToolLocation> Locations { get; init; } = [];
    }
}
