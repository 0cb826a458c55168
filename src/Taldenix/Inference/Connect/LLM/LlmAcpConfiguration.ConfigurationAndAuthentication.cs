/*
 * Holds the JSON-bound settings for an ACP agent connection: runtime profile, state,
 * authentication and an optional tool relay. The authentication form is chosen by a "type"
 * discriminator among external, agent and terminal. Every record refuses unknown JSON members, and
 * each overrides ToString to print a fixed placeholder instead of its values.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAcpConfiguration
{
    /// <summary>
    /// Required members pass through CallerData.Required on every init, whether the JSON
    /// deserializer or an object initializer sets them.
    /// </summary>
    public required LlmAgentRuntimeProfile Profile
    {
        get;
        init { field = CallerData.Required(value); }
    }

    public required LlmAgentRuntimeStateConfiguration State
    {
        get;
        init { field = CallerData.Required(value); }
    }

    public required LlmAcpAuthenticationConfiguration Authentication
    {
        get;
        init { field = CallerData.Required(value); }
    }

    public LlmAcpToolRelayConfiguration? ToolRelay
    {
        get;
        init { field = value; }
    }

    /// <summary>
    /// Defaults to 1 when the JSON or the initializer leaves it out.
    /// </summary>
    public uint ProtocolVersion
    {
        get;
        init { field = value; }
    } = 1;

    public override string ToString() => "LlmAcpConfiguration { <configuration> }";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAcpToolRelayConfiguration(
    [property: JsonRequired]
    string ManagedHostExecutable
)
{
    /// <summary>
    /// The initializer applies CallerData.Path to the constructor argument, and the init accessor
    /// applies it again to any later with or JSON assignment, so the stored value always goes
    /// through it.
    /// </summary>
    [JsonRequired]
    public string ManagedHostExecutable
    {
        get;
        init => field = CallerData.Path(value);
    } = CallerData.Path(ManagedHostExecutable);

    public override string ToString() => "LlmAcpToolRelayConfiguration { <configuration> }";
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LlmAcpExternalAuthentication), "external")]
[JsonDerivedType(typeof(LlmAcpAgentAuthentication), "agent")]
[JsonDerivedType(typeof(LlmAcpTerminalAuthentication), "terminal")]
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public abstract record LlmAcpAuthenticationConfiguration;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAcpExternalAuthentication : LlmAcpAuthenticationConfiguration
{
    public override string ToString() => "LlmAcpExternalAuthentication { <configuration> }";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAcpAgentAuthentication(
    [property: JsonRequired]
    string MethodId
) : LlmAcpAuthenticationConfiguration
{
    /// <summary>
    /// As with ManagedHostExecutable, MethodId goes through CallerData.Id both from the constructor
    /// parameter and on every init.
    /// </summary>
    [JsonRequired]
    public string MethodId
    {
        get;
        init => field = CallerData.Id(value);
    } = CallerData.Id(MethodId);

    public override string ToString() => "LlmAcpAgentAuthentication { <configuration> }";
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAcpTerminalAuthentication(
    [property: JsonRequired]
    string MethodId
) : LlmAcpAuthenticationConfiguration
{
    [JsonRequired]
    public string MethodId
    {
        get;
        init => field = CallerData.Id(value);
    } = CallerData.Id(MethodId);

    public override string ToString() => "LlmAcpTerminalAuthentication { <configuration> }";
}
