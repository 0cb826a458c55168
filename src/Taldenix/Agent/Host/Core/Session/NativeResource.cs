using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// One resource together with everything the leases know about it.
/// </summary>
internal sealed record NativeResource(NativeResourceKey Key, LlmAgentResource Reported,
    Guid? RunId, bool Live, bool StopRequested, bool StartEvicted, string LatestCursor)
{
    /// <summary>True once the engine has reported a terminal state, surfaced or not.</summary>
    internal bool Finished
        => Reported.State is LlmAgentResourceState.Completed or LlmAgentResourceState.Stopped
            or LlmAgentResourceState.Failed;
}
