/*
 * Maps .NET types to System.Text.Json serialization metadata for the session layer: stored
 * sessions, project lists, roster data, navigation state, handoff records and the SDK and
 * inference types they carry. The attributes on SessionsJson name the root types the context is
 * built for and register RuntimePolicyJsonConverter with it. The resolver method answers each
 * lookup by comparing the requested Type against a fixed list and passing the caller's options to
 * the matching Create_ factory. A lookup for any type outside that list returns null, which leaves
 * the next step to the caller. The method keeps no state and depends only on its two arguments.
 * CS8618, the warning about non-nullable members a constructor leaves unset, is turned off for the
 * whole file and turned back on at its end.
 */
#pragma warning disable CS8618

namespace Taldenix.Agent.Host.Core.Session
{
    using ns = System;
    using js = System.Text.Json.Serialization;
    using jss = System.Text.Json.Serialization.Metadata;
    using cs = global::System.Collections.Generic;
    using Taldenix.Agent.Host.Core.Agent;
    using Taldenix.Agent.Host.Core.Inference;
    using Taldenix.Agent.Host.Core.Permissions;
    using Taldenix.Agent.Host.Core.Projects;

    // The Converters entry puts RuntimePolicyJsonConverter into this context's own options, so it
    // applies whenever serialization goes through them. Each JsonSerializable attribute names a
    // root type the context must handle. Where a TypeInfoPropertyName is given, it also sets the
    // factory name, so LlmUsage from Agent.Sdk.Inference is created by Create_SdkLlmUsage. The
    // prefix matters for names used twice: LlmAgentRuntimePolicyKind and LlmOperationSupport exist
    // in both Agent.Sdk.Inference and Inference.Connect.LLM, and each pair needs two different
    // factory names.
    [js::JsonSourceGenerationOptions(Converters = new global::System.Type[] {typeof(RuntimePolicyJsonConverter), })]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration))]
    [js::JsonSerializable(typeof(SessionManager.RosterData))]
    [js::JsonSerializable(typeof(Taldenix.Agent.Host.Core.Projects.Project[]))]
    [js::JsonSerializable(typeof(SessionsNavigation))]
    [js::JsonSerializable(typeof(StoredSession[]))]
    [js::JsonSerializable(typeof(StoredSession[]))]
    [js::JsonSerializable(typeof(SessionDisplayHandoff))]
    [js::JsonSerializable(typeof(SessionConfigurationHandoff))]
    [js::JsonSerializable(typeof(SessionObservationsHandoff))]
    [js::JsonSerializable(typeof(SessionResourcesHandoff))]
    [js::JsonSerializable(typeof(SessionProviderHandoff))]
    [js::JsonSerializable(typeof(SessionPreparedProviderHandoff))]
    [js::JsonSerializable(typeof(NativeResource[]))]
    [js::JsonSerializable(typeof(Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy))]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage), TypeInfoPropertyName="SdkLlmUsage")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), TypeInfoPropertyName="SdkLlmAgentContextStatus")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities), TypeInfoPropertyName="SdkLlmAgentCapabilities")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextImport), TypeInfoPropertyName="SdkLlmAgentContextImport")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentOwnership), TypeInfoPropertyName="SdkLlmAgentOwnership")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind), TypeInfoPropertyName="SdkLlmAgentRuntimePolicyKind")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmAttachment), TypeInfoPropertyName="SdkLlmAttachment")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmBinaryKind), TypeInfoPropertyName="SdkLlmBinaryKind")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource), TypeInfoPropertyName="SdkLlmContextMeasurementSource")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOperationSupport), TypeInfoPropertyName="SdkLlmOperationSupport")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement), TypeInfoPropertyName="SdkLlmOutputLimitEnforcement")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities), TypeInfoPropertyName="SdkLlmProviderCapabilities")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel), TypeInfoPropertyName="SdkLlmReasoningLevel")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolCapabilities), TypeInfoPropertyName="SdkLlmToolCapabilities")]
    [js::JsonSerializable(typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode), TypeInfoPropertyName="SdkLlmToolChoiceMode")]
    [js::JsonSerializable(typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>), TypeInfoPropertyName="SdkIReadOnlyListLlmAttachment")]
    [js::JsonSerializable(typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>), TypeInfoPropertyName="SdkIReadOnlySetLlmAgentRuntimePolicyKind")]
    [js::JsonSerializable(typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName="SdkIReadOnlySetLlmReasoningLevel")]
    [js::JsonSerializable(typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode>), TypeInfoPropertyName="SdkIReadOnlySetLlmToolChoiceMode")]
    [js::JsonSerializable(typeof(ns::Nullable<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>), TypeInfoPropertyName="SdkNullableLlmReasoningLevel")]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "11.0.15.2348")]
    internal sealed partial class SessionsJson : js::JsonSerializerContext, jss::IJsonTypeInfoResolver
    {
        // This is an explicit interface implementation, so it is reached only through
        // IJsonTypeInfoResolver, for example when the context is set as a TypeInfoResolver or
        // chained with other resolvers. Each test uses ==, so matching is by exact Type identity.
        // typeof(List<string>) does not hit the IReadOnlyList<string> branch and gets null, and a
        // subclass of a listed type gets no metadata. No two branches test the same Type, so their
        // order changes only how many comparisons run before a hit, not which factory answers.
        jss::JsonTypeInfo? jss::IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            // bool and bool? are separate Type objects. A member declared bool? asks for
            // Nullable<bool>, which the next branch answers, not this one.
            if (type == typeof(bool)) {
                return Create_Boolean(options);
            }

            if (type == typeof(ns::Nullable<bool>)) {
                return Create_NullableBoolean(options);
            }

            // decimal, double, int and long are the only numeric primitives with branches. A
            // lookup for float, short or byte falls through every test and gets null.
            if (type == typeof(decimal)) {
                return Create_Decimal(options);
            }

            if (type == typeof(ns::Nullable<decimal>)) {
                return Create_NullableDecimal(options);
            }

            if (type == typeof(double)) {
                return Create_Double(options);
            }

            if (type == typeof(ns::Nullable<double>)) {
                return Create_NullableDouble(options);
            }

            // AgentSessionConfiguration is also named in the class attributes, so it can be
            // serialized as a top-level value as well as found here by type.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionConfiguration)) {
                return Create_AgentSessionConfiguration(options);
            }

            // Types from the Agent, Inference, Permissions and Projects namespaces follow. The
            // using directives shorten their names in the attributes, but these tests still spell
            // out the full global:: path.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Agent.AgentSessionFingerprint)) {
                return Create_AgentSessionFingerprint(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayload)) {
                return Create_InferencePayload(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Inference.InferencePayloadFormat)) {
                return Create_InferencePayloadFormat(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Permissions.DenyRule)) {
                return Create_DenyRule(options);
            }

            // Project and Project[] are different Types, so each needs its own branch. Serializing
            // a Project[] goes to the array factory, and each element of that array needs
            // Project's metadata.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Projects.Project)) {
                return Create_Project(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Projects.Project[])) {
                return Create_ProjectArray(options);
            }

            // The Session namespace's own types start here. Most of them, such as
            // AttachmentClassification, are not named in the class attributes, yet a lookup for
            // any of them still succeeds because each has a branch.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.AttachmentClassification)) {
                return Create_AttachmentClassification(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.AttachmentPreviewDescriptor)) {
                return Create_AttachmentPreviewDescriptor(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.AttachmentPreviewStatus)) {
                return Create_AttachmentPreviewStatus(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.Attention)) {
                return Create_Attention(options);
            }

            // ChatMessage, ChatToolCall and ChatToolResult each resolve separately. A request for
            // one never returns another's metadata, even when one holds the others as members.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.ChatMessage)) {
                return Create_ChatMessage(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.ChatToolCall)) {
                return Create_ChatToolCall(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.ChatToolResult)) {
                return Create_ChatToolResult(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.ExecutionContextConfiguration)) {
                return Create_ExecutionContextConfiguration(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.HumanQuestionView)) {
                return Create_HumanQuestionView(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.InputAcceptance)) {
                return Create_InputAcceptance(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.InputOrigin)) {
                return Create_InputOrigin(options);
            }

            // InputOrigin and InputOriginKind have different factories. One name being a prefix of
            // the other has no effect, because comparison is on Type identity and not on names.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.InputOriginKind)) {
                return Create_InputOriginKind(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt)) {
                return Create_InputSubmissionAttempt(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.NativeContextHandle)) {
                return Create_NativeContextHandle(options);
            }

            // NativeResource[] is named in the class attributes. With this element branch and the
            // array branch after it, both a single NativeResource and an array of them resolve,
            // while a List<NativeResource> does not.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.NativeResource)) {
                return Create_NativeResource(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.NativeResource[])) {
                return Create_NativeResourceArray(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.NativeRuntimeBinding)) {
                return Create_NativeRuntimeBinding(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.PeerMessageKind)) {
                return Create_PeerMessageKind(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.PeerMessageView)) {
                return Create_PeerMessageView(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.PeerQuestionView)) {
                return Create_PeerQuestionView(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster)) {
                return Create_ProjectRoster(options);
            }

            // SessionAttention and Attention are separate entries. Resolving one does not supply
            // the other, so a type that holds both needs both branches.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionAttention)) {
                return Create_SessionAttention(options);
            }

            // The handoff records named in the class attributes resolve across the next several
            // branches, in alphabetical rather than attribute order. SessionProviderRestoration,
            // further down, has a branch without being one of those attributes.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionConfigurationHandoff)) {
                return Create_SessionConfigurationHandoff(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionDisplayHandoff)) {
                return Create_SessionDisplayHandoff(options);
            }

            // RosterData is nested inside SessionManager, so the test must use
            // SessionManager.RosterData. Its factory name Create_RosterData leaves out the outer
            // class.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionManager.RosterData)) {
                return Create_RosterData(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)) {
                return Create_SessionObservationsHandoff(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionPreparedProviderHandoff)) {
                return Create_SessionPreparedProviderHandoff(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionProviderHandoff)) {
                return Create_SessionProviderHandoff(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionProviderRestoration)) {
                return Create_SessionProviderRestoration(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionResourcesHandoff)) {
                return Create_SessionResourcesHandoff(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionRowView)) {
                return Create_SessionRowView(options);
            }

            // SessionsNavigation is a root type in the class attributes. This branch is how a
            // lookup through the resolver interface reaches the same metadata.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.SessionsNavigation)) {
                return Create_SessionsNavigation(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptInput)) {
                return Create_StoredPromptInput(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.StoredPromptQueueSnapshot)) {
                return Create_StoredPromptQueueSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.StoredQueuedPrompt)) {
                return Create_StoredQueuedPrompt(options);
            }

            // StoredSession and StoredSession[] each resolve. A lookup for StoredSession[] is the
            // fiftieth comparison in this chain, so the search time grows with the number of
            // branches above it.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession)) {
                return Create_StoredSession(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[])) {
                return Create_StoredSessionArray(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails)) {
                return Create_WorkerDetails(options);
            }

            // WorkStopOperation, WorkStopState and WorkStopView are three separate entries. Each
            // must be looked up under its own Type.
            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.WorkStopOperation)) {
                return Create_WorkStopOperation(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.WorkStopState)) {
                return Create_WorkStopState(options);
            }

            if (type == typeof(global::Taldenix.Agent.Host.Core.Session.WorkStopView)) {
                return Create_WorkStopView(options);
            }

            // Types from the Taldenix.Agent.Sdk namespace start here. Only the Sdk.Inference types
            // given a TypeInfoPropertyName in the attributes carry the Sdk prefix.
            // InferenceSupport, LlmCompactionSide and the other types from that namespace keep
            // their plain names.
            if (type == typeof(global::Taldenix.Agent.Sdk.AgentToolResult)) {
                return Create_AgentToolResult(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.BackgroundWorkerOutcome)) {
                return Create_BackgroundWorkerOutcome(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.BackgroundWorkerTurn)) {
                return Create_BackgroundWorkerTurn(options);
            }

            // CommandSandboxLevel and its nullable form each get a branch. A CommandSandboxLevel?
            // member resolves through the second test, not this one.
            if (type == typeof(global::Taldenix.Agent.Sdk.CommandSandboxLevel)) {
                return Create_CommandSandboxLevel(options);
            }

            if (type == typeof(ns::Nullable<global::Taldenix.Agent.Sdk.CommandSandboxLevel>)) {
                return Create_NullableCommandSandboxLevel(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ConfigurationChangeState)) {
                return Create_ConfigurationChangeState(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ContextReadingState)) {
                return Create_ContextReadingState(options);
            }

            // ContextUsageSnapshot and the other snapshot types in this group each have one
            // branch. None of them has a nullable twin, because a nullable twin is needed only for
            // value types.
            if (type == typeof(global::Taldenix.Agent.Sdk.ContextUsageSnapshot)) {
                return Create_ContextUsageSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ConversationKind)) {
                return Create_ConversationKind(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ConversationOwner)) {
                return Create_ConversationOwner(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ConversationQuestionState)) {
                return Create_ConversationQuestionState(options);
            }

            // ExecutionPolicy, FileRoot and FileScopeSnapshot are tested one after another. A
            // sequence of FileRoot is handled separately, by the IReadOnlyList<FileRoot> branch
            // further down.
            if (type == typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy)) {
                return Create_ExecutionPolicy(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.FileRoot)) {
                return Create_FileRoot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.FileScopeSnapshot)) {
                return Create_FileScopeSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.HumanQuestionState)) {
                return Create_HumanQuestionState(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.InferenceSupport)) {
                return Create_InferenceSupport(options);
            }

            // The factory name Create_SdkLlmAgentCapabilities comes from TypeInfoPropertyName
            // SdkLlmAgentCapabilities in the attributes. Changing that attribute value changes the
            // name this branch must call.
            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentCapabilities)) {
                return Create_SdkLlmAgentCapabilities(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextImport)) {
                return Create_SdkLlmAgentContextImport(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus)) {
                return Create_SdkLlmAgentContextStatus(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentOwnership)) {
                return Create_SdkLlmAgentOwnership(options);
            }

            // This is the Agent.Sdk.Inference LlmAgentRuntimePolicyKind. The one from
            // Inference.Connect.LLM is tested further down and calls
            // Create_LlmAgentRuntimePolicyKind. The nullable form of this Sdk type maps to
            // Create_NullableLlmAgentRuntimePolicyKind, which has no Sdk prefix.
            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind)) {
                return Create_SdkLlmAgentRuntimePolicyKind(options);
            }

            if (type == typeof(ns::Nullable<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>)) {
                return Create_NullableLlmAgentRuntimePolicyKind(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmAttachment)) {
                return Create_SdkLlmAttachment(options);
            }

            // LlmBinaryKind is prefixed here, while ToolBinaryKind in the Agent.Sdk namespace has
            // its own unprefixed entry. The two enum types never share metadata.
            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmBinaryKind)) {
                return Create_SdkLlmBinaryKind(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmCompactionSide)) {
                return Create_LlmCompactionSide(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmContextMeasurementSource)) {
                return Create_SdkLlmContextMeasurementSource(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmFileCapabilities)) {
                return Create_LlmFileCapabilities(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmHostedToolKind)) {
                return Create_LlmHostedToolKind(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmModelAvailability)) {
                return Create_LlmModelAvailability(options);
            }

            // This is the Sdk.Inference LlmOperationSupport, built by
            // Create_SdkLlmOperationSupport. The Inference.Connect.LLM type of the same name
            // resolves near the end of the chain through Create_LlmOperationSupport.
            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmOperationSupport)) {
                return Create_SdkLlmOperationSupport(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement)) {
                return Create_SdkLlmOutputLimitEnforcement(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmPromptCacheCapabilities)) {
                return Create_LlmPromptCacheCapabilities(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention)) {
                return Create_LlmPromptCacheRetention(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmProviderCapabilities)) {
                return Create_SdkLlmProviderCapabilities(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel)) {
                return Create_SdkLlmReasoningLevel(options);
            }

            // Nullable<LlmReasoningLevel> has its own TypeInfoPropertyName in the attributes,
            // hence the Sdk-prefixed nullable factory. Nullable<LlmServiceTier> below keeps the
            // plain Create_Nullable form.
            if (type == typeof(ns::Nullable<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>)) {
                return Create_SdkNullableLlmReasoningLevel(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmServiceTier)) {
                return Create_LlmServiceTier(options);
            }

            if (type == typeof(ns::Nullable<global::Taldenix.Agent.Sdk.Inference.LlmServiceTier>)) {
                return Create_NullableLlmServiceTier(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolCapabilities)) {
                return Create_SdkLlmToolCapabilities(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode)) {
                return Create_SdkLlmToolChoiceMode(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage)) {
                return Create_SdkLlmUsage(options);
            }

            // InputRunOutcome and InputRunOutcome? are listed as a pair, like the other value
            // types in this file that are used both with and without null.
            if (type == typeof(global::Taldenix.Agent.Sdk.InputRunOutcome)) {
                return Create_InputRunOutcome(options);
            }

            if (type == typeof(ns::Nullable<global::Taldenix.Agent.Sdk.InputRunOutcome>)) {
                return Create_NullableInputRunOutcome(options);
            }

            // ModelChoice, ModelRoute, ModelSelection and ModelTransitionSnapshot each resolve on
            // their own. A list of ModelChoice goes through the IReadOnlyList<ModelChoice> branch
            // instead.
            if (type == typeof(global::Taldenix.Agent.Sdk.ModelChoice)) {
                return Create_ModelChoice(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ModelRoute)) {
                return Create_ModelRoute(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ModelSelection)) {
                return Create_ModelSelection(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ModelTransitionSnapshot)) {
                return Create_ModelTransitionSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.NativeResourceKey)) {
                return Create_NativeResourceKey(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.OperationSupport)) {
                return Create_OperationSupport(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PermissionMode)) {
                return Create_PermissionMode(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PolicyChangeState)) {
                return Create_PolicyChangeState(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PolicyTransitionSnapshot)) {
                return Create_PolicyTransitionSnapshot(options);
            }

            // The prompt types, from PromptInput to PromptState, each map to one factory.
            // Diagnostics and snapshots held in read-only lists are resolved separately, further
            // down.
            if (type == typeof(global::Taldenix.Agent.Sdk.PromptInput)) {
                return Create_PromptInput(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic)) {
                return Create_PromptProjectionDiagnostic(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PromptProjectionSeverity)) {
                return Create_PromptProjectionSeverity(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PromptProvenance)) {
                return Create_PromptProvenance(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PromptSnapshot)) {
                return Create_PromptSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.PromptState)) {
                return Create_PromptState(options);
            }

            // ProviderNotRunning, ProviderPolicyKnown, ProviderPolicyObservation and
            // ProviderPolicyUnknown are four separate entries. Because matching is exact, a
            // request for one returns only that one's metadata.
            if (type == typeof(global::Taldenix.Agent.Sdk.ProviderNotRunning)) {
                return Create_ProviderNotRunning(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ProviderPolicyKnown)) {
                return Create_ProviderPolicyKnown(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ProviderPolicyObservation)) {
                return Create_ProviderPolicyObservation(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ProviderPolicyUnknown)) {
                return Create_ProviderPolicyUnknown(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.SessionQueueSnapshot)) {
                return Create_SessionQueueSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.SessionRuntimeSnapshot)) {
                return Create_SessionRuntimeSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.SessionSnapshot)) {
                return Create_SessionSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.SessionStatisticsSnapshot)) {
                return Create_SessionStatisticsSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.SessionStatus)) {
                return Create_SessionStatus(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary)) {
                return Create_TokenUsageSummary(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolBinaryContent)) {
                return Create_ToolBinaryContent(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolBinaryKind)) {
                return Create_ToolBinaryKind(options);
            }

            // ToolContent and its text, binary and resource types each have an entry.
            // typeof(ToolTextContent) returns ToolTextContent's metadata and never ToolContent's.
            if (type == typeof(global::Taldenix.Agent.Sdk.ToolContent)) {
                return Create_ToolContent(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolContentAudience)) {
                return Create_ToolContentAudience(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolContentOmission)) {
                return Create_ToolContentOmission(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolEffect)) {
                return Create_ToolEffect(options);
            }

            // ToolEffect? needs this branch apart from ToolEffect. Without it, a member of that
            // nullable type would resolve to null.
            if (type == typeof(ns::Nullable<global::Taldenix.Agent.Sdk.ToolEffect>)) {
                return Create_NullableToolEffect(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolProgress)) {
                return Create_ToolProgress(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolResourceBody)) {
                return Create_ToolResourceBody(options);
            }

            // ToolResourceBytes sits beside ToolResourceText and ToolResourceReference under
            // ToolResourceBody. Each is looked up under its own Type.
            if (type == typeof(global::Taldenix.Agent.Sdk.ToolResourceBytes)) {
                return Create_ToolResourceBytes(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolResourceContent)) {
                return Create_ToolResourceContent(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolResourceReference)) {
                return Create_ToolResourceReference(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolResourceText)) {
                return Create_ToolResourceText(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.ToolTextContent)) {
                return Create_ToolTextContent(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.UsageCoverage)) {
                return Create_UsageCoverage(options);
            }

            // The worker outcome and workspace types close the Sdk group. Acquisition state,
            // cleanup state, snapshot and strategy each need their own lookup.
            if (type == typeof(global::Taldenix.Agent.Sdk.WorkerOutcomeDelivery)) {
                return Create_WorkerOutcomeDelivery(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.WorkerWorkspaceAcquisitionState)) {
                return Create_WorkerWorkspaceAcquisitionState(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.WorkerWorkspaceCleanupState)) {
                return Create_WorkerWorkspaceCleanupState(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.WorkerWorkspaceSnapshot)) {
                return Create_WorkerWorkspaceSnapshot(options);
            }

            if (type == typeof(global::Taldenix.Agent.Sdk.WorkerWorkspaceStrategy)) {
                return Create_WorkerWorkspaceStrategy(options);
            }

            // GitPreservationCheck is the only type from Taldenix.Common.Git with a branch.
            if (type == typeof(global::Taldenix.Common.Git.GitPreservationCheck)) {
                return Create_GitPreservationCheck(options);
            }

            // Types from Inference.Connect.LLM begin here. LlmAgentContextPolicy is also a root in
            // the class attributes, and it has no Sdk prefix because no other type in this chain
            // shares its name.
            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentContextPolicy)) {
                return Create_LlmAgentContextPolicy(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentNativeRuntimeOptions)) {
                return Create_LlmAgentNativeRuntimeOptions(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResource)) {
                return Create_LlmAgentResource(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceState)) {
                return Create_LlmAgentResourceState(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceSupport)) {
                return Create_LlmAgentResourceSupport(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentResourceUsage)) {
                return Create_LlmAgentResourceUsage(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicy)) {
                return Create_LlmAgentRuntimePolicy(options);
            }

            // This is the Inference.Connect.LLM LlmAgentRuntimePolicyKind. It differs in Type from
            // the Sdk.Inference one tested earlier, so the unprefixed factory name is enough to
            // keep the two apart.
            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentRuntimePolicyKind)) {
                return Create_LlmAgentRuntimePolicyKind(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition)) {
                return Create_LlmAgentToolDefinition(options);
            }

            if (type == typeof(global::Taldenix.Inference.Connect.LLM.LlmOperationSupport)) {
                return Create_LlmOperationSupport(options);
            }

            // This branch matches only the concrete Dictionary<Guid, StoredPromptQueueSnapshot>.
            // System.Text.Json writes its Guid keys as property-name strings. An IDictionary or
            // IReadOnlyDictionary with the same type arguments is a different Type and gets null.
            if (type == typeof(cs::Dictionary<ns::Guid, global::Taldenix.Agent.Host.Core.Session.StoredPromptQueueSnapshot>)) {
                return Create_DictionaryGuidStoredPromptQueueSnapshot(options);
            }

            // Sequences of SessionRowView resolve both as IEnumerable here and as IReadOnlyList
            // below. A value declared as List<SessionRowView> matches neither and gets null.
            if (type == typeof(cs::IEnumerable<global::Taldenix.Agent.Host.Core.Session.SessionRowView>)) {
                return Create_IEnumerableSessionRowView(options);
            }

            // The keys are LlmHostedToolKind enum values mapped to int counts or limits.
            // System.Text.Json writes enum dictionary keys as JSON property names.
            if (type == typeof(cs::IReadOnlyDictionary<global::Taldenix.Agent.Sdk.Inference.LlmHostedToolKind, int>)) {
                return Create_IReadOnlyDictionaryLlmHostedToolKindInt32(options);
            }

            // The values are JsonElement, so each entry keeps whatever JSON shape it was read with
            // and is not bound to a .NET type.
            if (type == typeof(cs::IReadOnlyDictionary<string, ns::Text.Json.JsonElement>)) {
                return Create_IReadOnlyDictionaryStringJsonElement(options);
            }

            // This begins the read-only list branches. When System.Text.Json reads into an
            // IReadOnlyList<T>, it creates a List<T>. Each element type here also has its own
            // branch elsewhere in the chain.
            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Host.Core.Permissions.DenyRule>)) {
                return Create_IReadOnlyListDenyRule(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.AttachmentPreviewDescriptor>)) {
                return Create_IReadOnlyListAttachmentPreviewDescriptor(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.ChatMessage>)) {
                return Create_IReadOnlyListChatMessage(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.InputSubmissionAttempt>)) {
                return Create_IReadOnlyListInputSubmissionAttempt(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.ProjectRoster>)) {
                return Create_IReadOnlyListProjectRoster(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>)) {
                return Create_IReadOnlyListSessionRowView(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.StoredQueuedPrompt>)) {
                return Create_IReadOnlyListStoredQueuedPrompt(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.BackgroundWorkerTurn>)) {
                return Create_IReadOnlyListBackgroundWorkerTurn(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.FileRoot>)) {
                return Create_IReadOnlyListFileRoot(options);
            }

            // The list of LlmAttachment carries the Sdk prefix from its TypeInfoPropertyName. The
            // other lists keep the plain Create_IReadOnlyList form.
            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.Inference.LlmAttachment>)) {
                return Create_SdkIReadOnlyListLlmAttachment(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.ModelChoice>)) {
                return Create_IReadOnlyListModelChoice(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.PromptProjectionDiagnostic>)) {
                return Create_IReadOnlyListPromptProjectionDiagnostic(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.PromptSnapshot>)) {
                return Create_IReadOnlyListPromptSnapshot(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.ToolContent>)) {
                return Create_IReadOnlyListToolContent(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Agent.Sdk.ToolContentOmission>)) {
                return Create_IReadOnlyListToolContentOmission(options);
            }

            if (type == typeof(cs::IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentToolDefinition>)) {
                return Create_IReadOnlyListLlmAgentToolDefinition(options);
            }

            // int and string lists have their own entries. For example, a list of strings is
            // looked up as IReadOnlyList<string>, not as string[].
            if (type == typeof(cs::IReadOnlyList<int>)) {
                return Create_IReadOnlyListInt32(options);
            }

            if (type == typeof(cs::IReadOnlyList<string>)) {
                return Create_IReadOnlyListString(options);
            }

            // This begins the read-only set branches. Only the policy-kind, reasoning-level and
            // tool-choice sets are named in the attributes. The hosted-tool,
            // prompt-cache-retention and service-tier sets resolve without being roots.
            if (type == typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmAgentRuntimePolicyKind>)) {
                return Create_SdkIReadOnlySetLlmAgentRuntimePolicyKind(options);
            }

            if (type == typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmHostedToolKind>)) {
                return Create_IReadOnlySetLlmHostedToolKind(options);
            }

            if (type == typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention>)) {
                return Create_IReadOnlySetLlmPromptCacheRetention(options);
            }

            if (type == typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmReasoningLevel>)) {
                return Create_SdkIReadOnlySetLlmReasoningLevel(options);
            }

            if (type == typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmServiceTier>)) {
                return Create_IReadOnlySetLlmServiceTier(options);
            }

            if (type == typeof(cs::IReadOnlySet<global::Taldenix.Agent.Sdk.Inference.LlmToolChoiceMode>)) {
                return Create_SdkIReadOnlySetLlmToolChoiceMode(options);
            }

            // DateTimeOffset and DateTimeOffset? come in a pair, so both required and optional
            // timestamps resolve.
            if (type == typeof(ns::DateTimeOffset)) {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(ns::Nullable<ns::DateTimeOffset>)) {
                return Create_NullableDateTimeOffset(options);
            }

            // Guid has a nullable twin as well. Guid keys in the dictionary above are still
            // resolved through that dictionary's own factory.
            if (type == typeof(ns::Guid)) {
                return Create_Guid(options);
            }

            if (type == typeof(ns::Nullable<ns::Guid>)) {
                return Create_NullableGuid(options);
            }

            // System.Text.Json writes ReadOnlyMemory<byte> as a Base64 string. There is no branch
            // for byte[] or for plain byte.
            if (type == typeof(ns::ReadOnlyMemory<byte>)) {
                return Create_ReadOnlyMemoryByte(options);
            }

            if (type == typeof(ns::Text.Json.JsonElement)) {
                return Create_JsonElement(options);
            }

            // Nullable<JsonElement> covers members where the JSON value may be missing, apart from
            // the plain JsonElement above.
            if (type == typeof(ns::Nullable<ns::Text.Json.JsonElement>)) {
                return Create_NullableJsonElement(options);
            }

            // TimeSpan has no nullable twin in this chain, so typeof(TimeSpan?) returns null.
            if (type == typeof(ns::TimeSpan)) {
                return Create_TimeSpan(options);
            }

            // int and long, together with their nullable forms, are the only integer types the
            // resolver answers for.
            if (type == typeof(int)) {
                return Create_Int32(options);
            }

            if (type == typeof(ns::Nullable<int>)) {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long)) {
                return Create_Int64(options);
            }

            if (type == typeof(ns::Nullable<long>)) {
                return Create_NullableInt64(options);
            }

            // string is the last type tested, so looking it up runs through every earlier
            // comparison first. As a reference type it needs no nullable twin: this one branch
            // covers null and non-null strings.
            if (type == typeof(string)) {
                return Create_String(options);
            }

            // Null means this resolver has no contract for the requested Type. A resolver chain
            // then asks its next member, and if there is no other source, serializing that type
            // fails.
            return null;
        }
    }
}

#pragma warning restore CS8618
