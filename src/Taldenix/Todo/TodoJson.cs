/*
 * Holds the shared task-text limit and the JSON options used to read input and write results.
 */
namespace Taldenix.Todo;
using System.Text.Json;

public static class TodoJson
{
    /// <summary>
    /// Counts UTF-8 bytes, not characters, so multibyte text reaches 4096 sooner.
    /// </summary>
    public static bool ValidText(string value) => !string.IsNullOrWhiteSpace(value) && System.Text.Encoding.UTF8.GetByteCount(value) <= 4096;

    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        RespectRequiredConstructorParameters = true,
    };
}
