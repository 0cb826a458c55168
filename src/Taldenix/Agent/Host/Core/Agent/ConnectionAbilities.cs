using System.Runtime.CompilerServices;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Common;
using Taldenix.Inference.Connect.LLM;
using LibraryRuntimePolicy = Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind;
using LlmProviderCapabilities = Taldenix.Inference.Connect.LLM.LlmProviderCapabilities;
using LibraryCapabilities = Taldenix.Inference.Connect.LLM.LlmAgentCapabilities;
using RuntimeOwnership = Taldenix.Agent.Sdk.Inference.LlmAgentOwnership;
using RuntimeCapabilities = Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities;
using RuntimePolicy = Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// The host-tool verdict for one already-resolved connection.
/// </summary>
public sealed record ConnectionAbilities(LlmProviderCapabilities ProviderCapabilities)
{
    /// <summary>Whether this connection gives the agent host tools.</summary>
    public bool HostTools => ProviderCapabilities.SupportsAgentToolUse != Taldenix.Inference.Common.InferenceSupport.Unsupported;

    /// <summary>Selects the runtime policy for the connection's capabilities, or throws when none can be selected.</summary>
    public static LibraryRuntimePolicy RuntimePolicyFor(LibraryCapabilities capabilities)
        => InferenceMirror.ToLibrary(
            ConnectionPolicies.SelectRuntimePolicy(InferenceMirror.Optional(capabilities, InferenceMirror.ToSdk))
            ?? throw new NotSupportedException("This runtime accepts no runtime policy that Taldenix can select."));

    /// <summary>Whether the connection's capabilities say it can pass a runtime policy.</summary>
    public static bool IsProviderConfigured(LibraryCapabilities capabilities)
        => ConnectionPolicies.IsProviderConfigured(InferenceMirror.Optional(capabilities, InferenceMirror.ToSdk));

    /// <summary>The ownership that the connection's capabilities declare.</summary>
    public static RuntimeOwnership OwnershipOf(LibraryCapabilities capabilities)
        => ConnectionPolicies.OwnershipOf(InferenceMirror.ToSdk(capabilities));

    /// <summary>Wraps the provider's capabilities.</summary>
    internal static ConnectionAbilities FromProvider(LlmProviderCapabilities capabilities)
    {
        // Null is rejected here so HostTools never dereferences a missing capability set.
        ArgumentNullException.ThrowIfNull(capabilities);
        return new(capabilities);
    }
}
