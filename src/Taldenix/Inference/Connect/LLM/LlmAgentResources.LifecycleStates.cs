/*
 * Resource lifecycle enums: change kinds, the status of an output read, the resource state and the
 * outcome of a stop request.
 */
namespace Taldenix.Inference.Connect.LLM;

public enum LlmAgentResourceChange
{
    Added,
    Updated,
    Ended
}

public enum LlmAgentResourceOutputStatus
{
    Data,
    NoData,
    Gap,
    Unavailable
}

public enum LlmAgentResourceState
{
    Pending,
    Running,
    Paused,
    Completed,
    Failed,
    Stopped,
    Unknown
}

public enum LlmAgentResourceStopStatus
{
    Requested,
    Exited,
    Unsupported,
    Failed,
    Unknown
}
