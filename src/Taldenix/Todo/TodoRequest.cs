namespace Taldenix.Todo;
using System.Text.Json;

public sealed record TodoRequest(string Action, string? Text, Guid? Id, Guid[]? Ids, string? Reason, Guid[]? Order)
{
    public static TodoRequest Parse(JsonElement input)
    {
        string action = input.GetProperty("action").GetString()!; string[] fields = action switch
        { "list" or "clear-done" => [], "add" => ["taskText"], "complete" or "remove" => ["taskIds"], "reopen" => ["taskId"], "block" => ["taskId", "reason"], _ => ["order"] };
        // Properties outside the action's list are never read.
        if (fields.Any(field => !input.TryGetProperty(field, out _)))
            throw Invalid("Missing action fields.");
        Guid? id = fields.Contains("taskId") ? IdValue(input.GetProperty("taskId")) : null;
        Guid[]? ids = fields.Contains("taskIds") ? [.. input.GetProperty("taskIds").EnumerateArray().Select(IdValue)] : null;
        // An empty taskIds array is rejected, but an empty order array passes.
        if (ids is { Length: 0 }) throw Invalid("taskIds must name at least one task.");
        Guid[]? order = fields.Contains("order") ? [.. input.GetProperty("order").EnumerateArray().Select(IdValue)] : null;
        return For(action, StringValue(input, fields, "taskText"), id, ids, StringValue(input, fields, "reason"), order);
    }

    /// <summary>
    /// Parse also builds through here, so direct callers get the same trimming and length checks.
    /// </summary>
    public static TodoRequest For(string action, string? text = null, Guid? id = null, Guid[]? ids = null, string? reason = null, Guid[]? order = null)
        => new(action, TextValue(text, "taskText"), id, ids, TextValue(reason, "reason"), order);
    private static Guid IdValue(JsonElement value)
        => !Guid.TryParse(value.GetString(), out Guid id) || id == Guid.Empty ? throw Invalid("Expected a nonempty task GUID.") : id;
    private static string? StringValue(JsonElement input, string[] fields, string name)
        => fields.Contains(name) ? input.GetProperty(name).GetString() : null;
    private static string? TextValue(string? value, string name)
    {
        if (value is null) return null;
        string text = value.Trim();
        // Trimming comes first, so "  x  " is stored as "x" and whitespace-only text fails.
        return TodoJson.ValidText(text) ? text : throw Invalid(name + " must contain 1–4096 UTF-8 bytes of nonblank text.");
    }
    private static TodoException Invalid(string message) => new("invalid-input", message);
}
