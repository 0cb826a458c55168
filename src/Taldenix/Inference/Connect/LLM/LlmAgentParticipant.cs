/*
 * Immutable records describing how one agent runtime is logged in: a scope naming the setup
 * identity, transport, profile and working directory; a terminal request that launches a child
 * program for that scope; borrowed prompt and terminal collaborators; a snapshot of observed login
 * state; and caller options. Constructors and init accessors both route each value through the
 * same CallerData or RuntimeAuthData helper. Instances built by constructor, by `with` or by
 * System.Text.Json therefore get the same handling. Every ToString returns fixed text, keeping
 * field values out of logs and string interpolation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Record equality compares Data as ReadOnlyMemory, which matches the same underlying buffer,
/// offset and length rather than equal byte contents. Two outputs holding separately copied
/// identical bytes are therefore not equal.
/// </summary>
public sealed record LlmAgentResourceOutput(
    LlmAgentResourceOutputStatus Status,
    ReadOnlyMemory<byte> Data,
    string NextCursor,
    string EarliestCursor,
    bool Closed);

/// <summary>Resolved setup identity for managing one runtime's OAuth participant.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentRuntimeLoginScope
{
    /// <summary>
    /// Private fields back the init accessors, so the constructor and the init path apply one
    /// helper per value.
    /// </summary>
    private readonly SetupConfigurationIdentity identity;
    private readonly LlmTransport transport;
    private readonly string profileId;
    private readonly string workingDirectory;

    public LlmAgentRuntimeLoginScope(
        SetupConfigurationIdentity Identity,
        LlmTransport Transport,
        string ProfileId,
        string WorkingDirectory)
    {
        identity = CallerData.Required(Identity);
        transport = RuntimeAuthData.Transport(Transport);
        profileId = CallerData.Id(ProfileId);
        workingDirectory = CallerData.Path(WorkingDirectory);
    }

    /// <summary>
    /// JsonRequired makes deserialization fail when this property is absent. The type's Disallow
    /// setting makes it fail on any unknown property.
    /// </summary>
    [JsonRequired]
    public SetupConfigurationIdentity Identity { get => identity; init => identity = CallerData.Required(value); }

    [JsonRequired]
    public LlmTransport Transport { get => transport; init => transport = RuntimeAuthData.Transport(value); }

    [JsonRequired]
    public string ProfileId { get => profileId; init => profileId = CallerData.Id(value); }

    [JsonRequired]
    public string WorkingDirectory { get => workingDirectory; init => workingDirectory = CallerData.Path(value); }

    /// <summary>
    /// Fixed text, because default record printing would list every property, including the profile
    /// id and working directory.
    /// </summary>
    public override string ToString() => "LlmAgentRuntimeLoginScope { <scoped-state> }";
}

/// <summary>
/// Description of a child terminal contract owned by one browserless connector.
/// </summary>
public sealed record LlmAgentRuntimeLoginTerminalRequest
{
    private readonly LlmAgentRuntimeLoginScope scope;
    private readonly string executable;
    private readonly IReadOnlyList<string> arguments;
    private readonly IReadOnlyList<LlmAgentEnvironmentVariable> environment;

    public LlmAgentRuntimeLoginTerminalRequest(
        LlmAgentRuntimeLoginScope Scope,
        string Executable,
        IReadOnlyList<string> Arguments,
        IReadOnlyList<LlmAgentEnvironmentVariable> Environment)
    {
        scope = CallerData.Required(Scope);
        executable = CallerData.Path(Executable);
        arguments = CallerData.List(Arguments);
        // Environment goes through RuntimeAuthData rather than CallerData, matching how Transport
        // is handled in the scope.
        environment = RuntimeAuthData.Environment(Environment);
    }

    public LlmAgentRuntimeLoginScope Scope { get => scope; init => scope = CallerData.Required(value); }
    public string Executable { get => executable; init => executable = CallerData.Path(value); }
    public IReadOnlyList<string> Arguments { get => arguments; init => arguments = CallerData.List(value); }
    public IReadOnlyList<LlmAgentEnvironmentVariable> Environment
    {
        get => environment;
        init => environment = RuntimeAuthData.Environment(value);
    }

    /// <summary>
    /// Redacted because default record printing would show the executable, arguments and
    /// environment entries.
    /// </summary>
    public override string ToString() => "LlmAgentRuntimeLoginTerminalRequest { <redacted> }";
}

/// <summary>
/// Caller-scoped collaborators used only by OAuth initiation.
/// </summary>
public sealed record LlmAgentRuntimeLoginServices
{
    /// <summary>
    /// Both collaborators are optional and are stored as given. Record equality compares them with
    /// their own Equals, which is reference equality unless the implementation overrides it.
    /// </summary>
    public ILlmAuthPrompt? DevicePrompt { get; init; }

    public ILlmAgentRuntimeLoginTerminalFactory? Terminals { get; init; }

    public override string ToString() => "LlmAgentRuntimeLoginServices { <borrowed> }";
}

/// <summary>
/// Logged-in-state probe observed without retaining account tokens or refresh
/// credentials.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentRuntimeAuthenticationSnapshot
{
    private readonly LlmTransport transport;
    private readonly string profileId;
    private readonly bool? authenticated;
    private readonly string accountId;
    /// <summary>
    /// Defaults to an empty array, so a snapshot created without AcpMethods exposes an empty list
    /// rather than null.
    /// </summary>
    private readonly IReadOnlyList<LlmAcpAuthenticationMethod> acpMethods = Array.Empty<LlmAcpAuthenticationMethod>();
    private readonly string unavailableReason;

    /// <summary>
    /// `required` makes object initializers set Transport and ProfileId, since this type has no
    /// constructor taking them.
    /// </summary>
    public required LlmTransport Transport { get => transport; init => transport = RuntimeAuthData.Transport(value); }

    public required string ProfileId { get => profileId; init => profileId = CallerData.Id(value); }

    /// <summary>
    /// Nullable, so a snapshot can hold true, false or no value. AccountId and UnavailableReason
    /// are stored as given, with no helper applied.
    /// </summary>
    public bool? Authenticated { get => authenticated; init => authenticated = value; }

    public string AccountId { get => accountId; init => accountId = value; }

    public IReadOnlyList<LlmAcpAuthenticationMethod> AcpMethods
    {
        get => acpMethods;
        init => acpMethods = CallerData.List(value);
    }

    public string UnavailableReason { get => unavailableReason; init => unavailableReason = value; }

    public override string ToString() => "LlmAgentRuntimeAuthenticationSnapshot { <observation> }";
}

/// <summary>
/// Caller input for starting the login of one explicitly requested runtime. It
/// carries no token or prompt transcript.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentRuntimeLoginOptions
{
    private readonly string workingDirectory;
    private readonly LlmAgentRuntimeLoginServices services;

    public required string WorkingDirectory { get => workingDirectory; init => workingDirectory = CallerData.Path(value); }

    /// <summary>
    /// Services is assigned without a helper, unlike WorkingDirectory, so a null value is stored as
    /// is.
    /// </summary>
    public LlmAgentRuntimeLoginServices? Services { get => services; init => services = value!; }

    public override string ToString() => "LlmAgentRuntimeLoginOptions { <runtime-inputs> }";
}
