using System.Runtime.CompilerServices;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Describes which observation, observed prompt, model-tool presentation,
/// permission mediation, local execution, system-prompt semantics, and shutdown
/// behaviors the inference API observes from and mediates for its configured agent runtime.
/// </summary>
/// <remarks>
/// This is the provider contract used by Connect's agent hosting capabilities to
/// decide what the host may observe, present, mediate, execute locally, or
/// attempt while cancelling. It does not advertise every native capability an
/// external agent might possess.
/// </remarks>
/// <param name="SupportsObservationCallbacks">
/// <c>true</c> when a provider can deliver provider-observable agent events; otherwise delivery is reported as unavailable.
/// </param>
/// <param name="ObservationCallbackScope">
/// The owner or registration scope of native update delivery, including whether an explicit mechanism is required.
/// </param>
/// <param name="ObservationMayUseMachineNotices">
/// <c>true</c> when the runtime may use requestor-local machine-readable
/// notices as observational signals. Shell-presented and
/// provider-observed content outputs are not machine-notice outputs.
/// </param>
/// <param name="ContentObservationMode">
/// How the selected provider exposes accepted prompt and inference-output content.
/// Transport is part of the content-observation contract. <see cref="LlmAgentContentObservationMode.CompositionOnly"/>
/// never observes undeclared local text. Plaintext content observation is deferred.
/// The mode is unavailable outside the accepted prompt-to-inference-output lifecycle.
/// </param>
/// <param name="ObservedContentKinds">
/// The explicit provider-observable content kinds for <c>ObservedPrompt</c>
/// and <c>ObservedInferenceOutput</c>. Empty for unavailable or composition-only observation.
/// </param>
/// <param name="SupportsToolPresentation">
/// <c>true</c> when a provider can expose Connect Agent tool lifecycle and
/// presented tool output to the model.
/// </param>
/// <param name="SupportsRuntimePolicy">
/// <c>true</c> when a provider can request runtime policy or configuration;
/// otherwise requests return <see cref="LlmAgentRuntimePolicyResult.NotSupported"/>.
/// </param>
/// <param name="RuntimePolicy">The concrete mediation request contract the provider supports.</param>
/// <param name="SupportsSystemPromptInjection">
/// <c>true</c> when <c>SystemPrompt</c> is applied as the runtime&apos;s complete
/// system instruction before the phase-one turn, rather than through a provider allowance.
/// </param>
/// <param name="SupportsPromptCancellation">
/// <c>true</c> when active prompt cancellation attempts are supported; otherwise Connect logs the request as ignored.
/// </param>
/// <param name="SupportsResponseTermination">
/// <c>true</c> when the provider can stop its current observed model response; otherwise Connect reports termination as unsupported.
/// </param>
/// <param name="SupportsStopServerAfterSchedulingCancel">
/// <c>true</c> when Connect may schedule a terminal provider cancellation
/// attempt immediately before provider shutdown. This does not promise that the in-flight provider
/// turn will unwind or emit terminal work. Provider <see cref="IsolatedInstance"/> portability is
/// separate; requiring normal process shutdown for Azure application cleanup does not imply it.
/// </param>
/// <param name="ToolLocation">Whether the provider operates in a requestor-owned filesystem, a third-party runtime filesystem, or is tool-incompatible.</param>
/// <param name="AcceptedStateLocation">Where accepted provider conversation state is hosted.</param>
/// <param name="InstanceOwnership">Whether the API owns a newly launched provider, adopts an operator process, or may choose between both.</param>
/// <param name="IsolatedInstance">Whether this provider configuration supports a Connect-owned isolated process under its supported OS/architecture policy. Provider portability is not a mutable capability of one process.</param>
/// <param name="HostedTools">The live hosted-tool families discovered on a hosted inference-output result, distinct from discovered local or remote tools.</param>
/// <param name="SupportsContextCache">True when provider-backed context-cache identity and lifecycle can be observed for endpoint invalidation.</param>
public sealed partial record LlmAgentCapabilities(
    bool SupportsObservationCallbacks,
    LlmAgentCallbackScope ObservationCallbackScope,
    bool ObservationMayUseMachineNotices,
    LlmAgentContentObservationMode ContentObservationMode,
    LlmAgentContentObservationKind ObservedContentKinds,
    bool SupportsToolPresentation,
    bool SupportsRuntimePolicy,
    LlmAgentRuntimePolicy RuntimePolicy,
    bool SupportsSystemPromptInjection,
    bool SupportsPromptCancellation,
    bool SupportsResponseTermination,
    bool SupportsStopServerAfterSchedulingCancel,
    LlmAgentToolLocation ToolLocation,
    LlmAgentAcceptedStateLocation AcceptedStateLocation,
    LlmAgentInstanceOwnership InstanceOwnership,
    bool IsolatedInstance,
    LlmHostedTool HostedTools = LlmHostedTool.None,
    bool SupportsContextCache = false);
