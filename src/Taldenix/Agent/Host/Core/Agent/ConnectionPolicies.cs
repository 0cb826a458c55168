namespace Taldenix.Agent.Host.Core.Agent;

using Taldenix.Agent.Sdk.Inference;

/// <summary>Applies connection-owned runtime and context policy to a model capability profile.</summary>
public static class ConnectionPolicies {
	/// <summary>Selects the runtime policy for a connection agent profile.</summary>
	/// <param name="capabilities">The connection agent capabilities.</param>
	/// <returns>The selected runtime policy.</returns>
	public static LlmAgentRuntimePolicyKind? SelectRuntimePolicy(LlmAgentCapabilities? capabilities) {
		// Missing capabilities default to host control. Host ownership or any host-controlled
		// support wins over provider configuration, so provider runtime is chosen only when the
		// profile lacks context capture and lists provider configuration alone.
		if (capabilities is null || OwnershipOf(capabilities) == LlmAgentOwnership.Host
		    || capabilities.SupportedRuntimePolicies.Contains(LlmAgentRuntimePolicyKind.HostControlled)) {
			return LlmAgentRuntimePolicyKind.HostControlled;
		}
		// Null means no supported runtime policy is available for this connection.
		return capabilities.SupportedRuntimePolicies.Contains(LlmAgentRuntimePolicyKind.ProviderConfigured)
			? LlmAgentRuntimePolicyKind.ProviderConfigured
			: null;
	}

	/// <summary>Determines whether a connection has selected provider-owned runtime.</summary>
	/// <param name="capabilities">The connection agent capabilities.</param>
	/// <returns><see langword="true"/> for provider-configured runtime.</returns>
	public static bool IsProviderConfigured(LlmAgentCapabilities? capabilities)
		=> SelectRuntimePolicy(capabilities) == LlmAgentRuntimePolicyKind.ProviderConfigured;

	/// <summary>Determines whether Context exposes Adjust for a connection runtime.</summary>
	/// <param name="capabilities">The model capabilities.</param>
	/// <returns><see langword="true"/> when the connection supports host compaction.</returns>
	public static bool OffersHostCompaction(LlmProviderCapabilities? capabilities) =>
		capabilities is null || capabilities.SupportsAgentSessions != InferenceSupport.Unsupported
			&& capabilities.Agent.SupportsCompactNow != InferenceSupport.Unsupported;

	/// <summary>Selects ownership from host context-capture support.</summary>
	/// <param name="capabilities">The connection agent capabilities.</param>
	/// <returns>The ownership model.</returns>
	public static LlmAgentOwnership OwnershipOf(LlmAgentCapabilities capabilities) =>
		capabilities.SupportsContextCapture == InferenceSupport.Unsupported
			? LlmAgentOwnership.Provider : LlmAgentOwnership.Host;

	/// <summary>Determines whether a model can activate the provider-owned runtime target.</summary>
	/// <param name="capabilities">The model capabilities.</param>
	/// <returns><see langword="true"/> for provider-configured runtime.</returns>
	public static bool IsProviderConfigured(LlmProviderCapabilities? capabilities)
		=> capabilities is not null
			&& capabilities.SupportsAgentSessions != InferenceSupport.Unsupported
			&& IsProviderConfigured(capabilities.Agent);
}
