/*
 * Converts LlmAgentRuntimePolicy values to and from a JSON object whose "Kind" string selects the
 * variant. Read buffers the whole value, dispatches on Kind, and builds either an empty
 * provider-configured policy or a host-controlled one from five required properties checked
 * through Required and Defined. Write emits Kind and, for the host variant, the same five
 * properties, with enums written by their member names. Property names, Kind values and enum names
 * all match case-sensitively, and a missing, mistyped or unknown value throws JsonException rather
 * than taking a default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Agent;

internal sealed class RuntimePolicyJsonConverter : JsonConverter<LlmAgentRuntimePolicy>
{
    public override LlmAgentRuntimePolicy Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the entire value and moves the reader past it, so the serializer
        // continues at the next token. Only strings and booleans are copied out, so disposing the
        // document afterwards is harmless.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("A runtime policy must be an object.");
        }

        // The match is ordinal, so "hostcontrolled" falls to the default arm and throws.
        return Required(root, "Kind", JsonValueKind.String).GetString() switch
        {
            "ProviderConfigured" => new LlmAgentProviderRuntimePolicy(),
            "HostControlled" => new LlmAgentHostRuntimePolicy
            {
                WritableRoots =
                [
                    .. Required(root, "WritableRoots", JsonValueKind.Array).EnumerateArray()
                        .Select(entry => entry.ValueKind == JsonValueKind.String
                            ? entry.GetString()!
                            : throw new JsonException("A writable root must be a string."))
                ],
                NetworkAllowed = Required(root, "NetworkAllowed")
                    .GetBoolean(),
                Sandbox = Defined<LlmAgentSandboxMode>(root, "Sandbox"),
                ApprovalPolicy = Defined<LlmAgentApprovalPolicy>(root, "ApprovalPolicy"),
                AllowRuntimeBackgroundWork = Required(root, "AllowRuntimeBackgroundWork")
                    .GetBoolean()
            },
            _ => throw new JsonException("Unknown runtime policy kind.")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        LlmAgentRuntimePolicy value,
        JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        writer.WriteStartObject();
        // Read looks properties up by name, so the order in which they are written here does not
        // matter.
        writer.WriteString("Kind", value.Kind.ToString());
        switch (value)
        {
            case LlmAgentHostRuntimePolicy host:
                writer.WriteStartArray("WritableRoots");
                foreach (var root in host.WritableRoots)
                {
                    writer.WriteStringValue(root);
                }
                writer.WriteEndArray();
                writer.WriteBoolean("NetworkAllowed", host.NetworkAllowed);
                // Name throws for a value with no declared member, such as a cast of 99. Write
                // therefore never emits a name that Defined would refuse on the way back in.
                writer.WriteString("Sandbox", Name(host.Sandbox));
                writer.WriteString("ApprovalPolicy", Name(host.ApprovalPolicy));
                writer.WriteBoolean(
                    "AllowRuntimeBackgroundWork",
                    host.AllowRuntimeBackgroundWork);
                break;
            case LlmAgentProviderRuntimePolicy:
                break;
            default:
                throw new JsonException("Unknown runtime policy variant.");
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// A null kind accepts any value kind, and the caller's own accessor does the typing. An absent
    /// property and one of the wrong kind produce the same message.
    /// </summary>
    private static JsonElement Required(
        JsonElement owner,
        string name,
        JsonValueKind? kind = null)
    {
        if (!owner.TryGetProperty(name, out var value)
            || (kind is not null && value.ValueKind != kind))
        {
            throw new JsonException($"A runtime policy has no valid {name}.");
        }

        return value;
    }

    private static T Defined<T>(JsonElement owner, string name) where T : struct, Enum
    {
        // TryParse also accepts numeric strings such as "3". IsDefined then rejects any number
        // that has no declared member, so "3" passes only if 3 is a declared value.
        return Enum.TryParse<T>(
                Required(owner, name, JsonValueKind.String).GetString(),
                ignoreCase: false,
                out var value) && Enum.IsDefined(value)
            ? value
            : throw new JsonException($"A runtime policy has no valid {name}.");
    }

    private static string Name<T>(T value) where T : struct, Enum =>
        Enum.GetName(value)
            ?? throw new JsonException(
                $"A runtime policy has an undefined {typeof(T).Name}.");
}
