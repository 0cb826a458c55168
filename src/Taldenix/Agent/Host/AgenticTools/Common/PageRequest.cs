using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>The shared schema fragment for maxBytes and cursor.</summary>
/// <param name="MaxBytes">The one-page UTF-8 content budget, between the minimum and the maximum.</param>
/// <param name="Cursor">The continuation token, or null to start at the range start.</param>
public sealed record PageRequest(int MaxBytes, string Cursor)
{
    /// <summary>The shared package's lowest accepted MaxBytes value.</summary>
    public const int MinimumBytes = 4096;

    /// <summary>The shared package's default for a request that omits maxBytes.</summary>
    public const int DefaultBytes = 32_768;

    /// <summary>The shared package's highest accepted MaxBytes value.</summary>
    public const int MaximumBytes = 32_768;

    /// <summary>The default request: one default-size page from the range start.</summary>
    public static PageRequest Default { get; } = new(DefaultBytes, null);

    /// <summary>Reads the request from the raw input, applying the defaults.</summary>
    public static PageRequest Read(JsonElement input) =>
        new(input.TryGetProperty("maxBytes", out var bytes) ? (int)bytes.GetDouble() : DefaultBytes,
            input.TryGetProperty("cursor", out var cursor) ? cursor.GetString() : null);

    /// <summary>The two page properties every paged tool adds to its schema.</summary>
    public static JsonObject SchemaProperties() => new()
    {
        ["maxBytes"] = new JsonObject
        {
            ["type"] = "integer",
            ["minimum"] = MinimumBytes,
            ["maximum"] = MaximumBytes
        },
        ["cursor"] = new JsonObject
        {
            ["type"] = "string",
            ["minLength"] = 1
        }
    };
}
