using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Identifies the namespace and complete invocation for an extension request.</summary>
public sealed record ComposerInvocationCall(string NamespaceId, ComposerInvocation Request);

/// <summary>Represents one command execution request with explicit nullable context.</summary>
public sealed record CommandExecution(string CommandId, Guid? ProjectId, Guid? SessionId, JsonElement Arguments)
{
    /// <summary>Gets the JSON arguments supplied to the command.</summary>
    public JsonElement Arguments { get; init; } = Arguments;

    /// <summary>Creates a command execution.</summary>
    public static CommandExecution From(string commandId, CommandInvocation request)
    {
        // A null request throws here, before any field is read, rather than surfacing as a
        // NullReferenceException inside the constructor call.
        ArgumentNullException.ThrowIfNull(request);
        // The extension identifier is not carried; ToInvocation takes it back as a parameter to
        // rebuild the command identity.
        return new(commandId, request.ProjectId, request.SessionId, request.Arguments);
    }

    /// <summary>Creates a command invocation with the supplied extension identifier.</summary>
    public CommandInvocation ToInvocation(string extensionId)
        => new(new(extensionId, CommandId), ProjectId, SessionId, Arguments);
}

/// <summary>Represents one turn context application without leaking rich SDK contracts across JSON-RPC.</summary>
public sealed record TurnContextApplication(
    string HandlerId,
    ConversationOwner Owner,
    Guid ProjectId,
    string? Prompt,
    string? BaseInstructions,
    string? Instructions,
    SessionSnapshot? Session,
    BackgroundWorkerSnapshot? Worker,
    IReadOnlyList<AvailableAgentTool>? AvailableTools)
{
    /// <summary>Gets user-request metadata.</summary>
    public required IReadOnlyList<AgentUserRequest>? UserRequests { get; init; }

    /// <summary>Creates a turn application.</summary>
    public static TurnContextApplication From(string handlerId, AgentTurnContext turn)
    {
        // A null turn throws here, before any of its members are read.
        ArgumentNullException.ThrowIfNull(turn);
        // UserRequests is a required init member, so it must be set here; it is copied from the
        // turn and may still be null.
        return new(handlerId, turn.Owner, turn.ProjectId, turn.Prompt, turn.BaseInstructions, turn.Instructions, turn.Session, turn.Worker, turn.AvailableTools) { UserRequests = turn.UserRequests };
    }

    /// <summary>Converts the request into an SDK turn context.</summary>
    public AgentTurnContext ToTurn()
        => new(ProjectId, Prompt, BaseInstructions, Instructions, Session, Worker, Owner) { AvailableTools = AvailableTools, UserRequests = UserRequests };
}

/// <summary>Asks the host for a sandbox-resolved worker path.</summary>
public sealed record WorkerFilesParams(Guid WorkerId);

/// <summary>Identifies one worker-file operation relative to a worker path handle.</summary>
public sealed record PathParams(Guid HandleId, string Path);

/// <summary>Identifies one worker directory operation relative to a worker path handle.</summary>
public sealed record DirectoryParams(Guid HandleId, string Directory);
