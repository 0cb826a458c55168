/*
 * Stores image attachments as files in a scratch directory, and converts tool-call arguments and
 * tool definitions to and from JSON through source-generated serializer metadata. Create makes the
 * directory, Write fills it, and Dispose deletes it with everything written there.
 */
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

internal sealed class QwenImageFiles : IDisposable
{
    private readonly string _directory;
    public QwenImageFiles(string directory) => _directory = directory;

    public static QwenImageFiles Create(string scratchDirectory)
    {
        // The random GUID suffix gives each instance its own directory, so Dispose's recursive
        // delete touches only this instance's files.
        var directory = Path.Combine(scratchDirectory, "qwen-images-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return new QwenImageFiles(directory);
    }

    public string Write(LlmAttachment image)
    {
        var bytes = image.Data.Span;
        // The leading signature bytes pick the extension; any other content throws ModelCorrupt
        // before anything is written.
        var extension = bytes.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? ".png"
            : bytes.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? ".jpg"
            : throw new InferenceException(InferenceFailureCode.ModelCorrupt, "Qwen reads PNG and JPEG images only.");
        // Naming by the SHA-256 of the content maps identical images to one path, so a repeat
        // Write returns it without rewriting.
        var path = Path.Combine(_directory, Convert.ToHexStringLower(SHA256.HashData(bytes)) + extension);
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose()
    {
        // Failures while deleting are swallowed, so Dispose never throws.
        try { Directory.Delete(_directory, recursive: true); }
        catch (Exception) { }
    }
}

internal static class QwenJson
{
    /// <summary>
    /// A JSON null literal deserializes to null, which falls back to an empty dictionary.
    /// </summary>
    public static Dictionary<string, object?> ReadArguments(string json) =>
        JsonSerializer.Deserialize(json, QwenJsonContext.Default.DictionaryStringObject)
        ?? new Dictionary<string, object?>();
    public static string WriteArguments(Dictionary<string, object?> arguments) =>
        JsonSerializer.Serialize(arguments, QwenJsonContext.Default.DictionaryStringObject);
    public static string WriteTools(IReadOnlyList<LlmToolDefinition> tools) =>
        JsonSerializer.Serialize(tools.Select(tool => new QwenToolJson(
            tool.Name,
            tool.Description ?? string.Empty,
            tool.InputSchema)).ToArray(),
            QwenJsonContext.Default.QwenToolJsonArray);
}

internal sealed record QwenToolJson(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("description")] string Description,
    [property: System.Text.Json.Serialization.JsonPropertyName("parameters")] JsonElement Parameters);
