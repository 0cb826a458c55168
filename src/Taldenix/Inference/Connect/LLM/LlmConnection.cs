/*
 * Declares the immutable records and enums that describe an LLM connection and how it
 * authenticates: Azure clouds and identities, Copilot agent runtimes, agent-protocol login
 * methods, and staged runtime login results. It also declares the source-generated JSON context
 * that serializes these types. The Azure authentication, identity and managed-identity hierarchies
 * have private constructors, so only their nested records can derive from them.
 * IAcpConfigurationExtensions classifies any IAcpConfiguration by searching its type and assembly
 * names, and that classification alone picks the execution mode. LlmAgentContextParsing
 * deserializes agent contexts through ConnectLlmJson and validates them before callers read a
 * continuation scope identity from them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// Provider is the only required member and everything else defaults to null, so a connection
    /// can be built from the provider alone. Azure-specific settings sit in a nested record rather
    /// than in flat fields.
    /// </summary>
    public record LlmConnection(
        LlmProvider Provider,
        string? ApiKey = null,
        string? DefaultModel = null,
        string? BaseUrl = null,
        string? ApiVersion = null,
        LlmAzureConfiguration? Azure = null,
        LlmAgentRuntimeProfile? AgentRuntime = null
    );

    public enum LlmCopilotEndpointMode
    {
        GitHub,
        Enterprise,
        Emu,
    }

    /// <summary>
    /// Implements IAcpConfiguration, so the AuthorityKind and ExecutionMode extension properties
    /// apply to it, and their result depends on this type's full name and its assembly name. Both
    /// directory defaults are relative paths. Every other member defaults to null.
    /// </summary>
    public record LlmCopilotConfiguration(
        LlmCopilotAuthenticationConfiguration? Authentication = null,
        string ConfigurationDirectory = ".connect/copilot",
        string? CliPath = null,
        IReadOnlyList<string>? CliArguments = null,
        IReadOnlyList<string>? EnvironmentArguments = null,
        string WorkingDirectory = ".",
        string? GitHubHost = null,
        string? Model = null,
        LlmCopilotEndpointMode? EndpointMode = null,
        string? EnterpriseSlug = null,
        LlmAgentRuntimeStateConfiguration? RuntimeState = null,
        int? AutomaticRetryLimit = null
        ) : IAcpConfiguration;

    public enum LlmAzureApiMode
    {
        Responses,
        Chat,
    }

    /// <summary>
    /// Serialized through LlmAzureCloudJsonConverter rather than as a plain object. As a readonly
    /// record struct, two values with the same CloudAuthority string compare equal, so a
    /// deserialized value matches the matching static preset by value.
    /// </summary>
    [JsonConverter(typeof(LlmAzureCloudJsonConverter))]
    public readonly record struct LlmAzureCloud(string CloudAuthority)
    {
        /// <summary>
        /// Each preset is created once by a static property initializer, and the getter returns
        /// that stored value on every read.
        /// </summary>
        public static LlmAzureCloud Global { get; } = new("microsoftonline.com");

        /// <summary>
        /// Some presets hold plain authority names rather than host names; the struct keeps either
        /// kind exactly as given.
        /// </summary>
        public static LlmAzureCloud Organizations { get; } = new("organizations");

        public static LlmAzureCloud OrganizationsOnly { get; } = new("organizations-only");

        public static LlmAzureCloud Consumers { get; } = new("consumers");

        public static LlmAzureCloud AzureChina { get; } = new("microsoftonline.cn");
        public static LlmAzureCloud AzureGermany { get; } = new("microsoftonline.de");
        public static LlmAzureCloud AzurePublicModelServices { get; } = new("partner.microsoftonline.cn");

        public static LlmAzureCloud AzureGovernmentCommunity { get; } = new("microsoftonline.us");

        public static LlmAzureCloud AzureGovernmentHigh { get; } = new("high.microsoftonline.us");

        public static LlmAzureCloud AzureGovernmentDefense { get; } = new("dod.microsoftonline.us");

        public static LlmAzureTokenAudience EntraAgentIdentityPlatform { get; } = new("<entra-agent-identity-platform-app-id>");

        public static LlmAzureTokenAudience EntraAgentIdentityPlatformTransient { get; } = new("<entra-agent-identity-platform-transient-app-id>");
    }

    /// <summary>
    /// The private constructor is reachable only from nested types, so the four nested records are
    /// the complete set of authentication cases, and a switch over them is exhaustive.
    /// </summary>
    public abstract record LlmAzureAuthenticationMode
    {
        private LlmAzureAuthenticationMode()
        {
        }

        /// <summary>
        /// TenantId is optional only in this case; every Entra-based case below requires it.
        /// </summary>
        public sealed record ApiKey(
            LlmAzureCloud Cloud,
            string? TenantId = null
        ) : LlmAzureAuthenticationMode;

        /// <summary>
        /// AllowInteractiveFallback defaults to false, so a caller has to opt in to it explicitly.
        /// </summary>
        public sealed record EntraApplication(
            LlmAzureCloud Cloud,
            string TenantId,
            LlmAzureIdentitySelection Identity,
            bool AllowInteractiveFallback = false
        ) : LlmAzureAuthenticationMode;

        /// <summary>
        /// Carries its own ApiMode and a token Audience. The API mode therefore appears both here
        /// and on LlmAzureConfiguration, and nothing in these records makes the two agree.
        /// </summary>
        public sealed record EntraAgentIdentity(
            LlmAzureCloud Cloud,
            LlmAzureTokenAudience Audience,
            string TenantId,
            LlmAzureApiMode ApiMode,
            LlmAzureIdentitySelection Identity
        ) : LlmAzureAuthenticationMode;

        /// <summary>
        /// Identity is typed as the UserAssignedManagedIdentity case, so the compiler rejects
        /// secrets, certificates, workload identities and system-assigned identities for this mode.
        /// </summary>
        public sealed record SovereignAgent(
            LlmAzureCloud Cloud,
            string TenantId,
            LlmAzureApiMode ApiMode,
            LlmAzureIdentitySelection.UserAssignedManagedIdentity Identity
        ) : LlmAzureAuthenticationMode;
    }

    /// <summary>
    /// Converted by LlmAzureIdentitySelectionJsonConverter. The private constructor limits
    /// derivation to the nested cases, and each of those cases is also registered individually with
    /// ConnectLlmJsonContext.
    /// </summary>
    [JsonConverter(typeof(LlmAzureIdentitySelectionJsonConverter))]
    public abstract record LlmAzureIdentitySelection
    {
        private LlmAzureIdentitySelection()
        {
        }

        /// <summary>
        /// WithSendCertificateChain defaults to false here, as it does in the certificate and
        /// workload cases.
        /// </summary>
        public sealed record ServicePrincipalSecret(
            string ClientId,
            string ClientSecret,
            bool WithSendCertificateChain = false
        ) : LlmAzureIdentitySelection;

        /// <summary>
        /// The certificate is referenced by path and optional password; this record only stores
        /// them and loads nothing.
        /// </summary>
        public sealed record ServicePrincipalCertificate(
            string ClientId,
            string CertificatePath,
            string? CertificatePassword = null,
            bool WithSendCertificateChain = false
        ) : LlmAzureIdentitySelection;

        /// <summary>
        /// Unlike the other identities, this case carries its own TenantId and AuthorityHost,
        /// separate from the TenantId on the enclosing authentication mode.
        /// </summary>
        public sealed record WorkloadIdentity(
            string ClientId,
            string TenantId,
            string TokenFilePath,
            string AuthorityHost,
            bool WithSendCertificateChain = false
        ) : LlmAzureIdentitySelection;

        /// <summary>
        /// Has no members, so all instances compare equal by value.
        /// </summary>
        public sealed record SystemAssignedManagedIdentity : LlmAzureIdentitySelection;

        /// <summary>
        /// Wraps the managed-identity id, which can be given in any of the three
        /// LlmAzureManagedIdentityId forms.
        /// </summary>
        public sealed record UserAssignedManagedIdentity(
            LlmAzureManagedIdentityId Id
        ) : LlmAzureIdentitySelection;
    }

    /// <summary>
    /// Each case wraps one string and differs only by type. Record equality includes the type, so a
    /// ClientId and a ResourceId with the same Value are not equal.
    /// </summary>
    [JsonConverter(typeof(LlmAzureManagedIdentityIdJsonConverter))]
    public abstract record LlmAzureManagedIdentityId
    {
        private LlmAzureManagedIdentityId()
        {
        }

        public sealed record ClientId(string Value) : LlmAzureManagedIdentityId;
        public sealed record ResourceId(string Value) : LlmAzureManagedIdentityId;
        public sealed record ObjectId(string Value) : LlmAzureManagedIdentityId;
    }

    /// <summary>
    /// ResourceName and Deployment are plain strings stored exactly as given. Authentication holds
    /// one of the closed LlmAzureAuthenticationMode cases.
    /// </summary>
    public record LlmAzureConfiguration(
        string ResourceName,
        string Deployment,
        LlmAzureApiMode ApiMode,
        LlmAzureAuthenticationMode Authentication,
        bool VertexCachingEnabled = false
    );

    /// <summary>
    /// Both controls are free-form strings rather than enums or numbers, and both default to null.
    /// </summary>
    public sealed record XaiMultiAgentControls(
        string? ReasoningEffort = null,
        string? ParallelToolCalls = null
    );
}

namespace Taldenix.Inference.Connect.LLM.Internal
{
    public enum LlmAcpAuthenticationFlow
    {
        Agent,
        TerminalRuntimeLogin,
    }

    /// <summary>
    /// Flow selects between the Agent and TerminalRuntimeLogin cases. Arguments, Label and both
    /// output patterns are optional strings.
    /// </summary>
    public sealed record LlmAcpAuthenticationMethod(
        string MethodId,
        LlmAcpAuthenticationFlow Flow,
        IReadOnlyList<string>? Arguments = null,
        string? Label = null,
        string? TerminalOutputPattern = null,
        string? SuccessOutputPattern = null
    );

    /// <summary>
    /// Every member has a default. A parameterless instance therefore means no agent method, agent
    /// and terminal authentication both off, and SkipAlreadyAuthenticated on, which is the only
    /// default set to true.
    /// </summary>
    public record LlmAcpAuthenticationConfiguration(
        string? AgentAuthenticationMethodId = null,
        bool AllowAgentAuthentication = false,
        bool UseAgentTerminalAuthentication = false,
        bool SkipAlreadyAuthenticated = true,
        string? DefaultMethodId = null,
        IReadOnlyList<LlmAcpAuthenticationMethod>? Methods = null
    );

    public sealed record LlmAcpExternalAuthentication(
        string AuthorizationEndpoint,
        string TokenEndpoint
    );

    /// <summary>
    /// ArgumentOverrides is separate from the Arguments inside Options, and both are optional.
    /// </summary>
    public sealed record LlmAcpAgentAuthentication(
        string MethodId,
        IReadOnlyList<string>? ArgumentOverrides = null,
        LlmAgentRuntimeLoginOptions? Options = null,
        string? Label = null,
        string? SuccessOutputPattern = null
    );

    /// <summary>
    /// Holds a complete method description, whereas LlmAcpAgentAuthentication refers to a method
    /// only by MethodId.
    /// </summary>
    public sealed record LlmAcpTerminalAuthentication(
        LlmAcpAuthenticationMethod Method,
        LlmAgentRuntimeLoginOptions? Options = null
    );
}

namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// JsonIgnore on the Value property keeps the token itself out of serialized JSON. Only the
    /// environment variable name is written, and it defaults to GITHUB_TOKEN.
    /// </summary>
    public sealed record LlmCopilotExplicitGitHubToken(
        [property: JsonIgnore] string Value,
        string TokenEnvironmentVariable = "GITHUB_TOKEN"
    );

    public sealed record LlmCopilotRuntimeAccount(
        string? AccountId = null
    );

    /// <summary>
    /// Both ways of authenticating are optional, and nothing here stops both from being set.
    /// </summary>
    public sealed record LlmCopilotAuthenticationConfiguration(
        LlmCopilotExplicitGitHubToken? ExplicitGitHubToken = null,
        LlmCopilotRuntimeAccount? RuntimeAccount = null
    );

    public enum LlmAgentRuntimeLoginScope
    {
        Global,
        ProviderAccount,
        ProviderAccountTransaction,
    }
}

namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// Only Scope and ConfigurationDirectory are required. UpdatedAtUtc is a DateTimeOffset, so the
    /// offset is kept alongside the instant.
    /// </summary>
    public sealed record LlmAgentRuntimeAuthenticationSnapshot(
        LlmAgentRuntimeLoginScope Scope,
        string ConfigurationDirectory,
        string? Issuer = null,
        string? AccountId = null,
        string? PlanType = null,
        DateTimeOffset? UpdatedAtUtc = null
    );

    /// <summary>
    /// Scope defaults to Global, so options built without arguments use the global login scope.
    /// </summary>
    public sealed record LlmAgentRuntimeLoginOptions(
        IReadOnlyList<string>? Arguments = null,
        string? MethodId = null,
        LlmAgentRuntimeLoginScope Scope = LlmAgentRuntimeLoginScope.Global
    );

    /// <summary>
    /// Identifies a staged login by its scope, a reservation id and the directory that holds it.
    /// </summary>
    public sealed record LlmAgentStagedLoginState(
        LlmAgentRuntimeLoginScope Scope,
        string ReservationId,
        string DirectoryPath
    );

    /// <summary>
    /// Captures the full command line, the exit code and both output streams. Authentication and
    /// StagedState are null unless the producer supplies them.
    /// </summary>
    public sealed record LlmAgentRuntimeLoginResult(
        string CommandLine,
        int ExitCode,
        string StandardOutput,
        string StandardError,
        LlmAgentRuntimeAuthenticationSnapshot? Authentication = null,
        LlmAgentStagedLoginState? StagedState = null
    );

    public enum LlmAgentStagedStateDisposition
    {
        Committed,
        Discarded,
    }

    /// <summary>
    /// Disposition records whether the staged state was committed or discarded. The authentication
    /// snapshot is optional in both cases.
    /// </summary>
    public sealed record LlmAgentStagedStateSnapshot(
        LlmAgentStagedStateDisposition Disposition,
        LlmAgentRuntimeAuthenticationSnapshot? Authentication = null
    );

    /// <summary>
    /// Carries only the authentication that was in place before the commit; it is null when none is
    /// supplied.
    /// </summary>
    public sealed record LlmAgentStagedStateCommitResult(
        LlmAgentRuntimeAuthenticationSnapshot? PreviousAuthentication = null
    );
}

namespace Taldenix.Inference.Connect.LLM.Internal
{
    /// <summary>
    /// AgentNegotiated is also the fallback that AuthorityKindForType returns when no type in the
    /// chain matches.
    /// </summary>
    public enum LlmAcpAuthorityKind
    {
        AgentNegotiated,
        AzureApplication,
        AzureAgent,
    }

    /// <summary>
    /// Only the AzureApplication authority kind maps to NativeAutonomous; the other two kinds map
    /// to ScopedConnect.
    /// </summary>
    public enum LlmAcpExecutionMode
    {
        ScopedConnect,
        NativeAutonomous,
    }

    public enum LlmAcpContinuationProfile
    {
        ScopedConnect,
        RequesterThread,
    }

    /// <summary>
    /// MarkToolsCallable defaults to true and AllowNonConnectPermissionFallback defaults to false.
    /// </summary>
    public sealed record LlmAcpToolRelayConfiguration(
        bool MarkToolsCallable = true,
        bool AllowNonConnectPermissionFallback = false
    );

    public static class IAcpConfigurationExtensions
    {
        /// <summary>
        /// A C# extension block: it adds AuthorityKind and ExecutionMode as properties on any
        /// IAcpConfiguration. Both are computed again on every read, and nothing is cached.
        /// </summary>
        extension(IAcpConfiguration configuration)
        {
            // Uses the runtime type from GetType rather than the interface, so the concrete
            // class's name is tested before any of its base classes.
            public LlmAcpAuthorityKind AuthorityKind => AuthorityKindForType(configuration.GetType());

            // Reads AuthorityKind and maps it in a single comparison. For example, a type
            // classified as AzureAgent gets ScopedConnect, not NativeAutonomous.
            public LlmAcpExecutionMode ExecutionMode =>
                configuration.AuthorityKind == LlmAcpAuthorityKind.AzureApplication
                    ? LlmAcpExecutionMode.NativeAutonomous
                    : LlmAcpExecutionMode.ScopedConnect;
        }

        /// <summary>
        /// Walks from the given type up its base-class chain and never inspects interfaces. At each
        /// level the AzureApplication test runs before the Azure-plus-Agent test, so a type named
        /// XAzureApplicationAgent is classified AzureApplication. Matching ignores case and
        /// includes the assembly name. Once the chain passes object with no match, BaseType is null
        /// and the result is AgentNegotiated.
        /// </summary>
        private static LlmAcpAuthorityKind AuthorityKindForType(Type? configurationType)
        {
            if (configurationType is null)
            {
                return LlmAcpAuthorityKind.AgentNegotiated;
            }

            // Example: type My.AzureAgentConfig in assembly Hosts gives "My.AzureAgentConfig
            // Hosts". That string contains Azure and Agent but not AzureApplication, so the result
            // is AzureAgent.
            var typeName = $"{configurationType.FullName} {configurationType.Assembly.GetName().Name}";

            if (typeName.Contains("AzureApplication", StringComparison.OrdinalIgnoreCase))
            {
                return LlmAcpAuthorityKind.AzureApplication;
            }

            if (typeName.Contains("Azure", StringComparison.OrdinalIgnoreCase)
                && typeName.Contains("Agent", StringComparison.OrdinalIgnoreCase))
            {
                return LlmAcpAuthorityKind.AzureAgent;
            }

            // Recursion depth equals the inheritance depth and ends after object.
            return AuthorityKindForType(configurationType.BaseType);
        }
    }
}

namespace Taldenix.Inference.Connect.LLM.Internal
{
    public static class LlmAgentContextParsing
    {
        /// <summary>
        /// Deserializes through ConnectLlmJson and then always runs ValidateCompleteScopedResend.
        /// Anything that validation throws reaches the caller, and no context is returned.
        /// </summary>
        public static LlmAgentContext ParseForScopedResend(ReadOnlySpan<byte> utf8Json)
        {
            var context = ConnectLlmJson.DeserializeLlmAgentContext(utf8Json);
            context.ValidateCompleteScopedResend();
            return context;
        }

        /// <summary>
        /// Validation runs only when the context holds at least one message, so an empty-message
        /// context is returned unvalidated. Callers should check CanDescribeNativeContinuation
        /// before reading a scope identity.
        /// </summary>
        public static LlmAgentContext ParseForNativeContinuation(ReadOnlySpan<byte> utf8Json)
        {
            var context = ConnectLlmJson.DeserializeLlmAgentContext(utf8Json);
            if (context.Messages.Count > 0)
            {
                context.ValidateCompleteScopedResend();
            }

            return context;
        }

        extension(LlmAgentContext context)
        {
            // True only when the scope identity is known and ContinuationScopeIdentity is
            // non-null. This is the guard that NativeContinuationScopeIdentity relies on.
            public bool CanDescribeNativeContinuation =>
                context.HasKnownScopeIdentity &&
                context.ContinuationScopeIdentity is not null;

            // The null-forgiving operator is backed by the CanDescribeNativeContinuation check,
            // which has already tested the identity for null. When that check fails, the getter
            // throws InvalidOperationException instead of returning null.
            public ConnectContinuationScopeIdentity NativeContinuationScopeIdentity =>
                context.CanDescribeNativeContinuation
                    ? context.ContinuationScopeIdentity!
                    : throw new InvalidOperationException("An unvalidated LlmAgentContext cannot identify a native continuation scope.");
        }
    }
}

namespace Taldenix.Inference.Connect.LLM.Internal
{
    /// <summary>
    /// Every method name below repeats ExtensionPrefix as a literal instead of building on it, so
    /// changing the prefix means editing each constant by hand.
    /// </summary>
    public static class AcpProtocol
    {
        public const string ExtensionPrefix = "_connect/";

        public const string ContinuationMetadataMethod = "_connect/connection/metadata";

        public const string ModelSelectAbortMethod = "_connect/model/select-abort";

        public const string ModelSelectAbortResumeMethod = "_connect/model/select-abort/resume";

        /// <summary>
        /// These nested static classes only group the commit-resume method names, which share one
        /// path under the prefix.
        /// </summary>
        public static class ContinuationStore
        {
            public static class CommitResume
            {
                public const string GetMethod = "_connect/continuation-store/commit-resume/get";

                public const string CloseMethod = "_connect/continuation-store/commit-resume/close";

                public const string ClearMethod = "_connect/continuation-store/commit-resume/clear";
            }
        }

        /// <summary>
        /// Both members default to null, so the metadata can carry the agent context, the drift
        /// baseline, both, or neither.
        /// </summary>
        public sealed record ContinuationMetadata(
            LlmAgentContext? AgentContext = null,
            ConnectContinuationDriftBaseline? ContinuationDriftBaseline = null
        );
    }
}

namespace Taldenix.Inference.Connect.LLM
{
    // Source generation runs in metadata-only mode, so no fast-path serializers are emitted and
    // the listed converters handle LlmAgentContext and each CallerAuthorityConverter<T> type. Each
    // JsonSerializable entry makes type metadata available from this context. The Azure
    // polymorphic bases and every one of their nested cases are listed separately. A type
    // serialized at the top level must have an entry here for this context to resolve it.
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata, Converters = new Type[] { typeof(LlmAgentContextJsonConverter), typeof(CallerAuthorityConverter<LlmAgentRuntimeLaunchInputs>), typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginServices>), typeof(CallerAuthorityConverter<ILlmAgentRuntimeLoginTerminalFactory>), typeof(CallerAuthorityConverter<ILlmAgentRuntimeAuthentication>), typeof(CallerAuthorityConverter<LlmAgentRuntimeLoginTerminalRequest>), typeof(CallerAuthorityConverter<ILlmAuthPrompt>) })]
    [JsonSerializable(typeof(JsonObject))]
    [JsonSerializable(typeof(LlmVertexCacheStaging))]
    [JsonSerializable(typeof(LlmAzureConfiguration))]
    [JsonSerializable(typeof(LlmAzureApiMode))]
    [JsonSerializable(typeof(LlmAzureAuthenticationMode))]
    [JsonSerializable(typeof(LlmAzureCloud))]
    [JsonSerializable(typeof(LlmAzureTokenAudience))]
    [JsonSerializable(typeof(LlmAzureEntraConfiguration))]
    [JsonSerializable(typeof(LlmAzureIdentitySelection))]
    [JsonSerializable(typeof(LlmAzureIdentitySelection.ServicePrincipalSecret))]
    [JsonSerializable(typeof(LlmAzureIdentitySelection.ServicePrincipalCertificate))]
    [JsonSerializable(typeof(LlmAzureIdentitySelection.WorkloadIdentity))]
    [JsonSerializable(typeof(LlmAzureIdentitySelection.SystemAssignedManagedIdentity))]
    [JsonSerializable(typeof(LlmAzureIdentitySelection.UserAssignedManagedIdentity))]
    [JsonSerializable(typeof(LlmAzureManagedIdentityId))]
    [JsonSerializable(typeof(LlmAzureManagedIdentityId.ClientId))]
    [JsonSerializable(typeof(LlmAzureManagedIdentityId.ResourceId))]
    [JsonSerializable(typeof(LlmAzureManagedIdentityId.ObjectId))]
    [JsonSerializable(typeof(LlmAgentRuntimeProfile))]
    [JsonSerializable(typeof(LlmAgentCapabilities))]
    [JsonSerializable(typeof(LlmAgentRuntimeStateConfiguration))]
    [JsonSerializable(typeof(LlmAgentIsolatedRuntimeState))]
    [JsonSerializable(typeof(LlmAgentAdoptedRuntimeState))]
    [JsonSerializable(typeof(LlmAcpConfiguration))]
    [JsonSerializable(typeof(LlmAcpToolRelayConfiguration))]
    [JsonSerializable(typeof(LlmCopilotEndpointMode))]
    [JsonSerializable(typeof(LlmCopilotConfiguration))]
    [JsonSerializable(typeof(LlmAcpAuthenticationConfiguration))]
    [JsonSerializable(typeof(LlmAcpExternalAuthentication))]
    [JsonSerializable(typeof(LlmAcpAgentAuthentication))]
    [JsonSerializable(typeof(LlmAcpTerminalAuthentication))]
    [JsonSerializable(typeof(LlmAcpAuthenticationFlow))]
    [JsonSerializable(typeof(LlmAcpAuthenticationMethod))]
    [JsonSerializable(typeof(LlmCopilotAuthenticationConfiguration))]
    [JsonSerializable(typeof(LlmCopilotExplicitGitHubToken))]
    [JsonSerializable(typeof(LlmCopilotRuntimeAccount))]
    [JsonSerializable(typeof(LlmAgentRuntimeLoginScope))]
    [JsonSerializable(typeof(LlmAgentRuntimeAuthenticationSnapshot))]
    [JsonSerializable(typeof(LlmAgentRuntimeLoginOptions))]
    [JsonSerializable(typeof(LlmAgentStagedLoginState))]
    [JsonSerializable(typeof(LlmAgentRuntimeLoginResult))]
    [JsonSerializable(typeof(LlmAgentStagedStateDisposition))]
    [JsonSerializable(typeof(LlmAgentStagedStateSnapshot))]
    [JsonSerializable(typeof(LlmAgentStagedStateCommitResult))]
    [JsonSerializable(typeof(LlmConnection))]
    [JsonSerializable(typeof(XaiMultiAgentControls))]
    [JsonSerializable(typeof(LlmAgentTurnRequest))]
    [JsonSerializable(typeof(LlmFileCapabilities))]
    [JsonSerializable(typeof(LlmContextCacheCreate))]
    [JsonSerializable(typeof(LlmContextCacheCreateCorrelation))]
    [JsonSerializable(typeof(LlmContextCache))]
    [JsonSerializable(typeof(LlmContextCacheUsage))]
    [JsonSerializable(typeof(LlmContextCacheList))]
    [JsonSerializable(typeof(LlmContextCachePage))]
    [JsonSerializable(typeof(LlmContextCacheDeleteResult))]
    [JsonSerializable(typeof(LlmContextCacheUnavailableReason))]
    [JsonSerializable(typeof(LlmContextCacheMutation))]
    [JsonSerializable(typeof(LlmAgentShellRequest))]
    [JsonSerializable(typeof(LlmAgentPermissionChoiceKind))]
    [JsonSerializable(typeof(LlmAgentPermissionResult))]
    [JsonSerializable(typeof(LlmAgentToolPresentationContent))]
    [JsonSerializable(typeof(LlmAgentPresentedContentBlock))]
    [JsonSerializable(typeof(LlmAgentPresentedResourceBody))]
    [JsonSerializable(typeof(LlmAgentPermissionCancelled))]
    [JsonSerializable(typeof(LlmAgentCallbackScope))]
    [JsonSerializable(typeof(LlmAgentPermissionChoice))]
    [JsonSerializable(typeof(LlmAgentPermissionRequest))]
    [JsonSerializable(typeof(LlmAgentPermissionSelected))]
    [JsonSerializable(typeof(LlmAgentToolLocation))]
    [JsonSerializable(typeof(LlmAgentToolPresentedContent))]
    [JsonSerializable(typeof(LlmAgentToolPresentedDiff))]
    [JsonSerializable(typeof(LlmAgentToolPresentedTerminal))]
    [JsonSerializable(typeof(LlmAgentContentAnnotations))]
    [JsonSerializable(typeof(LlmAgentPresentedText))]
    [JsonSerializable(typeof(LlmAgentPresentedImage))]
    [JsonSerializable(typeof(LlmAgentPresentedAudio))]
    [JsonSerializable(typeof(LlmAgentPresentedResourceLink))]
    [JsonSerializable(typeof(LlmAgentPresentedResourceText))]
    [JsonSerializable(typeof(LlmAgentPresentedResourceBytes))]
    [JsonSerializable(typeof(LlmAgentPresentedEmbeddedResource))]
    [JsonSerializable(typeof(LlmAgentTextFileReadRequest))]
    [JsonSerializable(typeof(LlmAgentTextFileWriteRequest))]
    [JsonSerializable(typeof(LlmAgentTextFileWriteResult))]
    [JsonSerializable(typeof(LlmAgentEnvironmentVariable))]
    [JsonSerializable(typeof(LlmAgentTerminalCreateRequest))]
    [JsonSerializable(typeof(LlmAgentTerminalExit))]
    [JsonSerializable(typeof(LlmAgentTerminalOutput))]
    [JsonSerializable(typeof(LlmAgentToolPresentation))]
    [JsonSerializable(typeof(LlmAgentRuntimePolicy))]
    [JsonSerializable(typeof(LlmAgentHostRuntimePolicy))]
    [JsonSerializable(typeof(LlmAgentProviderRuntimePolicy))]
    [JsonSerializable(typeof(LlmAgentRuntimePolicyKind))]
    [JsonSerializable(typeof(LlmAgentClientToolDefinition))]
    [JsonSerializable(typeof(LlmAgentToolDefinition))]
    [JsonSerializable(typeof(LlmAgentShellTool))]
    [JsonSerializable(typeof(LlmAccountUsageSnapshot))]
    [JsonSerializable(typeof(LlmSetupConfiguration))]
    [JsonSerializable(typeof(Taldenix.Inference.Common.LLM.LlmInferenceRequest))]
    [JsonSerializable(typeof(Taldenix.Inference.Common.LLM.LlmHostedTool))]
    [JsonSerializable(typeof(LlmAgentHostedToolCallStartedEvent))]
    [JsonSerializable(typeof(LlmAgentHostedToolCallProgressEvent))]
    [JsonSerializable(typeof(LlmAgentHostedToolCallCompletedEvent))]
    [JsonSerializable(typeof(LlmAgentCitationEvent))]
    [JsonSerializable(typeof(LlmAgentCitationsSnapshotEvent))]
    [JsonSerializable(typeof(LlmAgentCompactedEvent))]
    [JsonSerializable(typeof(LlmAgentImageOutputEvent))]
    [JsonSerializable(typeof(LlmAgentResourceSelectionChangedEvent))]
    [JsonSerializable(typeof(LlmAgentToolPresentationEvent))]
    [JsonSerializable(typeof(LlmAgentContentObservationEvent))]
    [JsonSerializable(typeof(LlmAgentContentObservationKind))]
    [JsonSerializable(typeof(LlmAgentContentObservationMode))]
    [JsonSerializable(typeof(LlmChatMessage))]
    [JsonSerializable(typeof(LlmTokenization))]
    [JsonSerializable(typeof(LlmToken))]
    [JsonSerializable(typeof(LlmEmbeddingRequest))]
    [JsonSerializable(typeof(LlmEmbeddingResult))]
    [JsonSerializable(typeof(LlmEmbeddingUsage))]
    [JsonSerializable(typeof(LlmAgentContext))]
    [JsonSerializable(typeof(AgentContextFormat3))]
    [JsonSerializable(typeof(LegacyAgentContext))]
    [JsonSerializable(typeof(LlmAgentContextEntry))]
    [JsonSerializable(typeof(LlmAgentContextStatus))]
    [JsonSerializable(typeof(ConnectContinuationScopeIdentity))]
    internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver {
    }
}
