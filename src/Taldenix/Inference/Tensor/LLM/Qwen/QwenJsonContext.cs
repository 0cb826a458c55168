using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

/// <summary>Source-generated metadata for the tool-call arguments and tool list Qwen reads and writes.</summary>
[JsonSerializable(typeof(Dictionary<string, object?>))]
[JsonSerializable(typeof(QwenToolJson[]))]
internal sealed partial class QwenJsonContext : JsonSerializerContext;
