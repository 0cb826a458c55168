/*
 * Supplies System.Text.Json metadata for the connection, agent, context-cache, embedding and
 * shell-result types of the LLM layer, so they can be serialized through one fixed context instead
 * of runtime reflection over their members. Each covered type has a public typed property that
 * asks Options for its JsonTypeInfo on first access and keeps the result in a field. The Create_
 * methods build that info: each first lets a converter known to the options take over the type,
 * and otherwise assembles object metadata from a property initializer and, where construction
 * needs arguments, a constructor-parameter initializer. Shell outcomes are read and written
 * polymorphically, with a "type" discriminator choosing between the exit and timeout records.
 */
namespace Taldenix.Inference.Connect.LLM;

// Metadata mode means the context describes types (creators, getters, setters, parameters) and the
// serializer walks that description; no direct write routine is supplied, which is why every
// SerializeHandler below is null. The listed converters are placed in the context's options, so
// any type they handle (the agent context converter, and CallerAuthorityConverter closed over six
// runtime, login, authentication and prompt types) is processed by that converter rather than by
// member metadata. Each JsonSerializable entry below adds one root type that this context can
// resolve; types reachable from those roots are covered as well.
[global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata, Converters = new global::System.Type[] { typeof(global::Taldenix.Inference.Connect.LLM.Internal.LlmAgentContextJsonConverter), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLaunchInputs>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginServices>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeLoginTerminalFactory>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAgentRuntimeAuthentication>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginTerminalRequest>), typeof(global::Taldenix.Inference.Connect.LLM.Internal.CallerAuthorityConverter<global::Taldenix.Inference.Connect.LLM.ILlmAuthPrompt>) })]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.Nodes.JsonObject))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmVertexCacheStaging))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureApiMode))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureAuthenticationMode))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureCloud))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureTokenAudience))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureEntraConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalSecret))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeProfile))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCapabilities))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeStateConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentIsolatedRuntimeState))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentAdoptedRuntimeState))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpToolRelayConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotEndpointMode))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpExternalAuthentication))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAgentAuthentication))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpTerminalAuthentication))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationFlow))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAcpAuthenticationMethod))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotAuthenticationConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotExplicitGitHubToken))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmCopilotRuntimeAccount))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginScope))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeAuthenticationSnapshot))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginOptions))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedLoginState))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimeLoginResult))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateCommitResult))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmConnection))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.XaiMultiAgentControls))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTurnRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmFileCapabilities))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreate))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheCreateCorrelation))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCache))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUsage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheList))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCachePage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheDeleteResult))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheUnavailableReason))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmContextCacheMutation))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoiceKind))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionResult))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationContent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedContentBlock))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBody))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionCancelled))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionChoice))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPermissionSelected))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolLocation))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedContent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedDiff))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentedTerminal))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentAnnotations))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedText))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedImage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedAudio))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceLink))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceText))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedResourceBytes))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentPresentedEmbeddedResource))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileReadRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTextFileWriteResult))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalExit))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalOutput))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentation))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostRuntimePolicy))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentProviderRuntimePolicy))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentClientToolDefinition))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentShellTool))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAccountUsageSnapshot))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmSetupConfiguration))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Common.LLM.LlmHostedTool))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallStartedEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCitationsSnapshotEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCompactedEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentImageOutputEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSelectionChangedEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolPresentationEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationEvent))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationKind))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContentObservationMode))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(LlmChatMessage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(LlmTokenization))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(LlmToken))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingRequest))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingResult))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmEmbeddingUsage))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContext))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.AgentContextFormat3))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyAgentContext))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextEntry))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextStatus))]
[global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Taldenix.Inference.Connect.LLM.ConnectContinuationScopeIdentity))]
[global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    // Holds the exit-outcome info once the LlmShellExitedOutcome property has fetched it; null
    // until the first access.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome>? _LlmShellExitedOutcome;

    // Holds the base shell-outcome info after first access through LlmShellOutcome; both derived
    // outcome types are reached through the info cached here when read polymorphically.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellOutcome>? _LlmShellOutcome;

    // Holds the skill info after the first read of the LlmShellSkill property; null before that.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellSkill>? _LlmShellSkill;

    // Binds at run time straight to the ExitCode setter by name, so the property Setter below can
    // assign the value even if that setter is not publicly callable, without a reflection lookup
    // on each call. If the target has no method with this exact name and signature, calling it
    // throws MissingMethodException.
    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ExitCode")]
    private static extern void __set_LlmShellExitedOutcome_ExitCode(global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome obj, int value);

    // Exposes the timeout outcome's metadata, the second derived type that the base outcome's
    // discriminator list can produce.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellTimedOutOutcome> LlmShellTimedOutOutcome
    {
        // Uses the property's own compiler-provided backing field rather than a named one; the
        // first read asks Options for the info and later reads return the stored value.
        get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellTimedOutOutcome>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmShellTimedOutOutcome));
    }

    // Describes the three constructor arguments of LlmShellCommandResult in the order the
    // constructor takes them; the serializer fills an argument array by Position and passes it to
    // the creator. Stdout and Stderr are marked nullable while Outcome is not, and that flag is
    // only checked against a JSON null when the options enable nullable-annotation enforcement.
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmShellCommandResultCtorParamInit()
    {
        // Position values must stay 0, 1, 2 in the constructor's declaration order, or the creator
        // would receive values in the wrong slots.
        return [
            new()
                {
                    // The parameter name is how the serializer pairs this argument with the
                    // matching property; renaming the constructor parameter without this entry
                    // would break that pairing.
                    Name = "Stdout",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
            new()
                {
                    Name = "Stderr",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
            new()
                {
                    Name = "Outcome",
                    ParameterType = typeof(global::Taldenix.Inference.Common.LLM.LlmShellOutcome),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
        ];
    }

    // Typed access to the exit-outcome metadata; the cast is needed because GetTypeInfo returns
    // the non-generic JsonTypeInfo.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome> LlmShellExitedOutcome
    {
        // The ??= assignment means later reads skip the Options lookup; only the first read with a
        // null field goes to Options.
        get => _LlmShellExitedOutcome ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome));
    }

    // Builds the metadata for an exit outcome. The type is created only through its one-argument
    // constructor, its single ExitCode property is required, and JSON with members it does not
    // know is rejected.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome> Create_LlmShellExitedOutcome(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the options hold a converter that claims this type, that converter's info is used
        // as is and none of the object metadata below is built; OriginatingResolver is still set
        // afterwards in both cases.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome> jsonTypeInfo))
        {
            // ObjectCreator is null because no parameterless creation path exists; deserialization
            // must go through the parameterized creator, which unboxes args[0] as the int exit
            // code. The attribute provider factory looks up the (int) constructor by reflection
            // only when attributes on it are requested. The empty PolymorphismOptions mean this
            // type declares no subtypes of its own; it takes part in polymorphism only as a
            // derived type of LlmShellOutcome.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome((int)args[0]),
                PropertyMetadataInitializer = _ => LlmShellExitedOutcomePropInit(options),
                ConstructorParameterMetadataInitializer = LlmShellExitedOutcomeCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(int)], modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new()
                    {
                    },
            };
            // Assembles the final info from the creator, initializers and options; the property
            // and parameter initializers above run when the info needs them, not here.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // No per-type number handling is set, so ExitCode follows whatever number handling the
            // options themselves specify.
            jsonTypeInfo.NumberHandling = null;
            // Any JSON member that does not map to ExitCode makes deserialization throw a
            // JsonException; for example {"ExitCode":0,"extra":1} is refused instead of the extra
            // member being skipped.
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        // Records this context as the resolver that produced the info; this runs for the
        // converter-supplied info as well as for the info built here.
        jsonTypeInfo.OriginatingResolver = this;
        // Returns the same instance that the public property stores after Options hands it back.
        return jsonTypeInfo;
    }

    // Builds the one property description of an exit outcome. Reading uses a direct cast and
    // getter; writing goes through the accessor declared above; the value is marked required.
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmShellExitedOutcomePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Array size 1 matches the single property filled below; adding a property means enlarging
        // this array and filling the new slot.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

        // Describes ExitCode as a public, non-virtual int property with no custom converter or
        // ignore condition, so it is always written. With JsonPropertyName null, its JSON name is
        // PropertyName passed through the options' naming policy; with no policy set it appears as
        // "ExitCode".
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
        {
            // The attribute provider at the end of this block looks the property up by name and
            // type only on demand, so attributes on ExitCode stay reachable without a reflection
            // lookup when the info is built.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome)obj).ExitCode,
            Setter = static (obj, value) => __set_LlmShellExitedOutcome_ExitCode((global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExitCode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome).GetProperty("ExitCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), [], modifiers: null),
        };

        // Turns the value description into the live property info bound to these options.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Deserialization throws if ExitCode is absent from the JSON, so {} or {"type":"exit"}
        // with no code fails rather than producing an exit code of 0.
        properties[0].IsRequired = true;

        // Only this one entry is returned; any other JSON member falls under the Disallow rule set
        // on the type.
        return properties;
    }

    // The single constructor argument is a non-nullable int at position 0, matching the (int)
    // constructor that the creator calls.
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmShellExitedOutcomeCtorParamInit()
    {
        // The Name here pairs the argument with the ExitCode property described in the property
        // initializer, which is how the JSON value reaches the constructor.
        return [
            new()
                {
                    // Must stay equal to the property name so the value read for ExitCode is
                    // passed as the constructor argument.
                    Name = "ExitCode",
                    ParameterType = typeof(int),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
        ];
    }

    // Entry point for reading and writing shell outcomes through their common base; the info
    // cached here carries the discriminator table.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellOutcome> LlmShellOutcome
    {
        // The first read fetches and stores the info; later reads return the stored value without
        // asking Options again.
        get => _LlmShellOutcome ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellOutcome>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmShellOutcome));
    }

    // Builds polymorphic metadata for the shell-outcome base type. There is no creator, so the
    // base type itself cannot be materialized from JSON; a known discriminator must route reading
    // to one of the derived types.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellOutcome> Create_LlmShellOutcome(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered for LlmShellOutcome in the options replaces this whole
        // discriminator setup, including the "type" handling.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmShellOutcome>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellOutcome> jsonTypeInfo))
        {
            // With base-typed serialization, an LlmShellExitedOutcome with code 0 is written as
            // {"type":"exit","ExitCode":0} under default naming, and a timed-out outcome gets
            // "type":"timeout". When reading, "type":"exit" creates the exit record; an unknown
            // value such as "killed" throws because unrecognized discriminators are not ignored.
            // Serializing a runtime subtype missing from this list throws instead of being written
            // as the base. Adding an outcome type means adding a JsonDerivedType entry here with a
            // distinct discriminator value.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmShellOutcome> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmShellOutcomePropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = null,
                PolymorphismOptions = new()
                    {
                        IgnoreUnrecognizedTypeDiscriminators = false,
                        TypeDiscriminatorPropertyName = "type",
                        UnknownDerivedTypeHandling = global::System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
                        DerivedTypes =
                        {
                            new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Common.LLM.LlmShellExitedOutcome), "exit"),
                            new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Common.LLM.LlmShellTimedOutOutcome), "timeout"),
                        },
                    },
            };
            // Assembles the base info; the derived type infos are resolved from the options when
            // the serializer first needs to dispatch to them.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // No unmapped-member setting is applied here, so this base info keeps the options'
            // default; the Disallow rule for exit outcomes is set on the exit type's own info.
            jsonTypeInfo.NumberHandling = null;
        }

        // Marks this context as the source of the outcome info on both branches.
        jsonTypeInfo.OriginatingResolver = this;
        // Returns the info that the LlmShellOutcome property then caches.
        return jsonTypeInfo;
    }

    // The base outcome contributes no serializable members; all data, such as ExitCode, is
    // described on the derived types.
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmShellOutcomePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // An empty array is valid metadata, so the base type serializes with only the
        // discriminator.
        return [];
    }

    // Typed access to the skill metadata; the first read goes to Options and later reads use the
    // cached field.
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellSkill> LlmShellSkill
    {
        // The cast is needed because Options returns the non-generic JsonTypeInfo.
        get => _LlmShellSkill ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellSkill>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Common.LLM.LlmShellSkill));
    }

    // Builds the metadata for a skill record, which is created only through its three-string
    // constructor; JSON members that map to nothing are rejected.
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellSkill> Create_LlmShellSkill(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered for LlmShellSkill in the options takes priority over the object
        // metadata built below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Common.LLM.LlmShellSkill>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmShellSkill> jsonTypeInfo))
        {
            // The creator passes the three argument slots in order: the first may be null, the
            // other two are cast to non-nullable string. The constructor lookup for attributes
            // uses the same (string, string, string) signature and runs only when those attributes
            // are requested.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Common.LLM.LlmShellSkill> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Common.LLM.LlmShellSkill((string?)args[0], (string)args[1], (string)args[2]),
                PropertyMetadataInitializer = _ => LlmShellSkillPropInit(options),
                ConstructorParameterMetadataInitializer = LlmShellSkillCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Common.LLM.LlmShellSkill).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(string)], modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new()
                    {
                    },
            };
            // Combines creator, property initializer and constructor-parameter initializer into
            // the info for these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Leaves number handling to the options, as for the exit outcome.
            jsonTypeInfo.NumberHandling = null;
            // A skill JSON object carrying a member that is not one of the described properties
            // makes deserialization throw instead of dropping that member.
            jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
        }

        // Records this context as the producer of the skill info, whichever branch supplied it.
        jsonTypeInfo.OriginatingResolver = this;
        // The returned info is what the LlmShellSkill property stores on first access.
        return jsonTypeInfo;
    }
}
