using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Inference.Connect.LLM;

internal static class JsonOptionsExtensions
{
    /// <summary>The typed metadata the options resolve for <typeparamref name="T"/>.</summary>
    internal static JsonTypeInfo<T> GetTypeInfo<T>(this JsonSerializerOptions options) =>
        (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));
}
