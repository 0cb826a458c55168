using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

using SdkInference = Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>
/// The publisher used by the implementation that calculates the inference tree.
/// </summary>
public interface IInferencePublisher
{
    /// <summary>
    /// Opens replacement preparation; current ordinary work remains unchanged.
    /// </summary>
    /// <param name="candidate">The required replacement identity.</param>
    void Prepare(InferencePublication candidate);

    /// <summary>
    /// Promotes the already-prepared candidate without a caller-visible gap.
    /// </summary>
    /// <param name="generation">The identity that must be waiting.</param>
    void Activate(InferenceGenerationIdentity generation);

    /// <summary>
    /// Publishes the calculated tree or withdraws so nobody is served.
    /// </summary>
    /// <param name="publication">The calculated active availability.</param>
    void Publish(InferencePublication publication);

    /// <summary>
    /// Removes a calculated generation without disturbing a replacement.
    /// </summary>
    /// <param name="generation">The calculated generation being withdrawn.</param>
    /// <param name="replacing">Whether replacement preparation remains open.</param>
    void Withdraw(InferenceGenerationIdentity generation, bool replacing);
}

/// <summary>
/// Serving capability derived from Inference's own truth once per calculation.
/// </summary>
public interface IInferenceView
{
    /// <summary>
    /// The current serving capability.
    /// </summary>
    InferenceAvailability Availability { get; }

    /// <summary>
    /// The calculated tree, withdrawn when Availability is Unavailable.
    /// </summary>
    InferencePublication Current { get; }

    /// <summary>
    /// Syncs consumers of any inference-tree change, including continuity.
    /// </summary>
    IChangeNotifier Changes { get; }

    /// <summary>
    /// Suspends until the candidate is proven ready and still current.
    /// </summary>
    /// <param name="generation">The exact waiting generation.</param>
    /// <param name="cancellationToken">Cancels the suspension.</param>
    Task WaitForActiveAsync(
        InferenceGenerationIdentity generation,
        CancellationToken cancellationToken);
}

/// <summary>
/// Whether ordinary core inference is available.
/// </summary>
public enum InferenceAvailability
{
    /// <summary>
    /// No active or replacement core inference generation is available.
    /// </summary>
    Unavailable,

    /// <summary>
    /// A core generation may serve ordinary inference calls.
    /// </summary>
    Active,

    /// <summary>
    /// A validated replacement is preparing, but ordinary work remains unavailable.
    /// </summary>
    Replacing,
}

/// <summary>
/// Lifecycle state of one inventory engine, distinct from the reachability of its provider account.
/// </summary>
public enum InferenceEngineState
{
    /// <summary>
    /// The inventory entry is available but its engine is not running.
    /// </summary>
    Unloaded,

    /// <summary>
    /// The engine is starting or restarting.
    /// </summary>
    Loading,

    /// <summary>
    /// The engine is available.
    /// </summary>
    Loaded,

    /// <summary>
    /// The engine is blocked from loading.
    /// </summary>
    Failed,

    /// <summary>
    /// Loaded provider work must stop before core publishes replacement inventory.
    /// </summary>
    Stopping,
}

/// <summary>
/// Reachability of a serving connection's provider account.
/// </summary>
public enum InferenceConnectionState
{
    /// <summary>
    /// The connection is configured and its service is reachable.
    /// </summary>
    Available,

    /// <summary>
    /// The provider cannot be reached.
    /// </summary>
    ProviderUnavailable,

    /// <summary>
    /// The provider is missing a required account sign-in.
    /// </summary>
    SignedOut,

    /// <summary>
    /// Access cannot be established without starting protected discovery work.
    /// The connection is listed as a candidate until the user starts access.
    /// </summary>
    Unknown,

    /// <summary>
    /// An engine connection whose engine kind this application does not register; the entry is kept unchanged.
    /// </summary>
    UnknownEngineKind,

    /// <summary>
    /// A connection this version cannot read; the entry is kept unchanged.
    /// </summary>
    UnknownProvider,
}

/// <summary>
/// String tags that identify the kind of an inference payload; renaming a value changes the tag
/// other code matches on.
/// </summary>
public static class InferencePayloadKinds
{
    /// <summary>
    /// Tags a payload carrying one chat message.
    /// </summary>
    public const string ChatMessage = "inference.chat-message";
    /// <summary>
    /// Tags a payload carrying agent context.
    /// </summary>
    public const string AgentContext = "inference.agent-context";
    /// <summary>
    /// Tags a payload carrying live agent context, kept apart from the plain agent-context tag.
    /// </summary>
    public const string LiveAgentContext = "inference.live-agent-context";
    /// <summary>
    /// Tags a payload recording attachments left out of the request.
    /// </summary>
    public const string OmittedAttachments = "inference.omitted-attachments";
    /// <summary>
    /// Tags a payload carrying agent session configuration.
    /// </summary>
    public const string AgentSessionConfiguration = "inference.agent-session-configuration";
    /// <summary>
    /// Tags a payload carrying agent resources.
    /// </summary>
    public const string AgentResources = "inference.agent-resources";
}
