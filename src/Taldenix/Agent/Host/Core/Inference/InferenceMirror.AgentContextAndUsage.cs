/*
 * Converts agent-context, resource and account-usage values between the SDK inference types and
 * the Connect and resource library types, with one static ToSdk/ToLibrary overload pair per type.
 * Composite types are copied field by field, and nested objects, lists and sets are handed to the
 * overload for their own type, so a whole context or capability graph converts by recursion. Each
 * object-valued ToLibrary first passes the SDK object's ExtensionData and type name to
 * RejectUnmapped, while the ToSdk direction makes no such call. String-backed kinds map leniently
 * toward the SDK, keeping unknown library values, and strictly toward the library, throwing
 * InferenceContractException for any unknown string.
 */
using Taldenix.Agent.Sdk.Inference;
using Connect = Taldenix.Inference.Connect;
using Library = Taldenix.Inference.Common;
using LibraryResources = Taldenix.Inference.Common.Resources;

namespace Taldenix.Agent.Host.Core.Inference;

internal static partial class InferenceMirror
{
    /// <summary>
    /// Builds the library descriptor from an SDK descriptor; the nested reference goes through its
    /// own ToLibrary, so its ExtensionData is checked as well, after the descriptor's own check.
    /// </summary>
    internal static LibraryResources.InferenceResourceDescriptor ToLibrary(InferenceResourceDescriptor value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Runs before anything is copied, so a rejection here happens before the nested reference
        // is converted or a library object is built.
        RejectUnmapped(value.ExtensionData, nameof(InferenceResourceDescriptor));
        return new LibraryResources.InferenceResourceDescriptor(
            ToLibrary(value.Reference),
            value.SessionId,
            value.FileName,
            value.ContentType,
            value.Bytes);
    }

    /// <summary>
    /// Copies only WorkspaceId and Id; this direction has no extension-data check, unlike the
    /// ToLibrary overload below.
    /// </summary>
    internal static InferenceResourceReference ToSdk(LibraryResources.InferenceResourceReference value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new InferenceResourceReference(value.WorkspaceId, value.Id);
    }

    internal static LibraryResources.InferenceResourceReference ToLibrary(InferenceResourceReference value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(InferenceResourceReference));
        return new LibraryResources.InferenceResourceReference(value.WorkspaceId, value.Id);
    }

    /// <summary>
    /// Copies the workspace, session and revision values unchanged; the ToLibrary overload below
    /// mirrors it and adds the RejectUnmapped call.
    /// </summary>
    internal static InferenceResourceSelectionVersion ToSdk(LibraryResources.InferenceResourceSelectionVersion value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new InferenceResourceSelectionVersion(
            value.WorkspaceId,
            value.SessionId,
            value.Revision);
    }

    internal static LibraryResources.InferenceResourceSelectionVersion ToLibrary(
        InferenceResourceSelectionVersion value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(InferenceResourceSelectionVersion));
        return new LibraryResources.InferenceResourceSelectionVersion(
            value.WorkspaceId,
            value.SessionId,
            value.Revision);
    }

    /// <summary>
    /// Copies every field one to one; the raw utilization and reset values travel with their unit
    /// fields and are not converted or normalized here.
    /// </summary>
    internal static LlmAccountUsageObservation ToSdk(Connect.LLM.LlmAccountUsageObservation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new LlmAccountUsageObservation
        {
            ObservedAt = value.ObservedAt,
            Source = value.Source,
            ExpiresAt = value.ExpiresAt,
            RawUtilization = value.RawUtilization,
            UtilizationUnit = value.UtilizationUnit,
            RawReset = value.RawReset,
            ResetUnit = value.ResetUnit,
        };
    }

    internal static Connect.LLM.LlmAccountUsageObservation ToLibrary(LlmAccountUsageObservation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmAccountUsageObservation));
        return new Connect.LLM.LlmAccountUsageObservation
        {
            ObservedAt = value.ObservedAt,
            Source = value.Source,
            ExpiresAt = value.ExpiresAt,
            RawUtilization = value.RawUtilization,
            UtilizationUnit = value.UtilizationUnit,
            RawReset = value.RawReset,
            ResetUnit = value.ResetUnit,
        };
    }

    /// <summary>
    /// Quotas, Credits and Metrics are converted element by element through List with the ToSdk
    /// overload that fits each element type; the scalar fields are copied as is.
    /// </summary>
    internal static LlmAccountUsageSnapshot ToSdk(Connect.LLM.LlmAccountUsageSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new LlmAccountUsageSnapshot
        {
            RetrievedAt = value.RetrievedAt,
            Plan = value.Plan,
            Summary = value.Summary,
            Quotas = List(value.Quotas, ToSdk),
            Credits = List(value.Credits, ToSdk),
            Metrics = List(value.Metrics, ToSdk),
        };
    }

    /// <summary>
    /// Mirror of the ToSdk snapshot mapping; the nested list elements pass through their own
    /// ToLibrary overloads, so each one makes its own RejectUnmapped call.
    /// </summary>
    internal static Connect.LLM.LlmAccountUsageSnapshot ToLibrary(LlmAccountUsageSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmAccountUsageSnapshot));
        return new Connect.LLM.LlmAccountUsageSnapshot
        {
            RetrievedAt = value.RetrievedAt,
            Plan = value.Plan,
            Summary = value.Summary,
            Quotas = List(value.Quotas, ToLibrary),
            Credits = List(value.Credits, ToLibrary),
            Metrics = List(value.Metrics, ToLibrary),
        };
    }

    /// <summary>
    /// Every capability is delegated to the overload for its own type instead of being copied, and
    /// HostedTools and SupportedRuntimePolicies are rebuilt through Set, so a new capability
    /// property must be added here and in the ToLibrary mirror below.
    /// </summary>
    internal static LlmAgentCapabilities ToSdk(Connect.LLM.LlmAgentCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new LlmAgentCapabilities
        {
            HostedTools = Set(value.HostedTools, ToSdk),
            SupportsShellTools = ToSdk(value.SupportsShellTools),
            ContextImport = ToSdk(value.ContextImport),
            SupportsContextCapture = ToSdk(value.SupportsContextCapture),
            SupportsContextReplacement = ToSdk(value.SupportsContextReplacement),
            SupportsContextStatus = ToSdk(value.SupportsContextStatus),
            SupportsCompactionHandoff = ToSdk(value.SupportsCompactionHandoff),
            SupportsNativeResume = ToSdk(value.SupportsNativeResume),
            SupportsSteering = ToSdk(value.SupportsSteering),
            SupportsSteeringAttachments = ToSdk(value.SupportsSteeringAttachments),
            SupportsInterrupt = ToSdk(value.SupportsInterrupt),
            SupportsExternalToolHandoff = ToSdk(value.SupportsExternalToolHandoff),
            SupportsCompactNow = ToSdk(value.SupportsCompactNow),
            CompactionSide = ToSdk(value.CompactionSide),
            SupportsFallbackModels = ToSdk(value.SupportsFallbackModels),
            SupportsTurnCap = ToSdk(value.SupportsTurnCap),
            ResourceObservation = ToSdk(value.ResourceObservation),
            SupportedRuntimePolicies = Set(value.SupportedRuntimePolicies, ToSdk),
        };
    }

    /// <summary>
    /// Mirror of the capability ToSdk mapping; keep the property list in step with it, or a
    /// capability set on one side will be lost when converted to the other.
    /// </summary>
    internal static Connect.LLM.LlmAgentCapabilities ToLibrary(LlmAgentCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmAgentCapabilities));
        return new Connect.LLM.LlmAgentCapabilities
        {
            HostedTools = Set(value.HostedTools, ToLibrary),
            SupportsShellTools = ToLibrary(value.SupportsShellTools),
            ContextImport = ToLibrary(value.ContextImport),
            SupportsContextCapture = ToLibrary(value.SupportsContextCapture),
            SupportsContextReplacement = ToLibrary(value.SupportsContextReplacement),
            SupportsContextStatus = ToLibrary(value.SupportsContextStatus),
            SupportsCompactionHandoff = ToLibrary(value.SupportsCompactionHandoff),
            SupportsNativeResume = ToLibrary(value.SupportsNativeResume),
            SupportsSteering = ToLibrary(value.SupportsSteering),
            SupportsSteeringAttachments = ToLibrary(value.SupportsSteeringAttachments),
            SupportsInterrupt = ToLibrary(value.SupportsInterrupt),
            SupportsExternalToolHandoff = ToLibrary(value.SupportsExternalToolHandoff),
            SupportsCompactNow = ToLibrary(value.SupportsCompactNow),
            CompactionSide = ToLibrary(value.CompactionSide),
            SupportsFallbackModels = ToLibrary(value.SupportsFallbackModels),
            SupportsTurnCap = ToLibrary(value.SupportsTurnCap),
            ResourceObservation = ToLibrary(value.ResourceObservation),
            SupportedRuntimePolicies = Set(value.SupportedRuntimePolicies, ToLibrary),
        };
    }

    /// <summary>
    /// ResourceSelectionVersion is checked for null first because the ToSdk overload for that type
    /// throws ArgumentNullException, so a context without a selection version still converts and
    /// keeps the null.
    /// </summary>
    internal static LlmAgentContext ToSdk(Connect.LLM.LlmAgentContext value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new LlmAgentContext
        {
            FormatVersion = value.FormatVersion,
            Revision = value.Revision,
            Entries = List(value.Entries, ToSdk),
            SelectedResources = List(value.SelectedResources, ToSdk),
            ResourceSelectionVersion = value.ResourceSelectionVersion is null
                ? null
                : ToSdk(value.ResourceSelectionVersion),
        };
    }

    /// <summary>
    /// Same null guard as the ToSdk mirror, here also needed because the selection-version
    /// ToLibrary overload would throw on null before reaching its RejectUnmapped call.
    /// </summary>
    internal static Connect.LLM.LlmAgentContext ToLibrary(LlmAgentContext value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmAgentContext));
        return new Connect.LLM.LlmAgentContext
        {
            FormatVersion = value.FormatVersion,
            Revision = value.Revision,
            Entries = List(value.Entries, ToLibrary),
            SelectedResources = List(value.SelectedResources, ToLibrary),
            ResourceSelectionVersion = value.ResourceSelectionVersion is null
                ? null
                : ToLibrary(value.ResourceSelectionVersion),
        };
    }

    /// <summary>
    /// Keeps Id and TurnId as they are and converts only the message through its own overload.
    /// </summary>
    internal static LlmAgentContextEntry ToSdk(Connect.LLM.LlmAgentContextEntry value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new LlmAgentContextEntry(value.Id, value.TurnId, ToSdk(value.Message));
    }

    internal static Connect.LLM.LlmAgentContextEntry ToLibrary(LlmAgentContextEntry value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmAgentContextEntry));
        return new Connect.LLM.LlmAgentContextEntry(value.Id, value.TurnId, ToLibrary(value.Message));
    }

    /// <summary>
    /// The named library members map to the matching SDK constants; any other value is handed to
    /// UnknownWire and the result to Parse, so an unrecognized value becomes an SDK value and is
    /// not rejected here.
    /// </summary>
    internal static LlmAgentContextImport ToSdk(Connect.LLM.LlmAgentContextImport value)
        => value switch
        {
            Connect.LLM.LlmAgentContextImport.None => LlmAgentContextImport.None,
            Connect.LLM.LlmAgentContextImport.Structured => LlmAgentContextImport.Structured,
            Connect.LLM.LlmAgentContextImport.OpeningContext => LlmAgentContextImport.OpeningContext,
            _ => LlmAgentContextImport.Parse(UnknownWire(value)),
        };

    /// <summary>
    /// Matches the SDK string exactly and with case, so "structured" maps but "Structured" or
    /// "opening_context" throws InferenceContractException carrying the type name and the raw
    /// string.
    /// </summary>
    internal static Connect.LLM.LlmAgentContextImport ToLibrary(LlmAgentContextImport value)
        => value.Value switch
        {
            "none" => Connect.LLM.LlmAgentContextImport.None,
            "structured" => Connect.LLM.LlmAgentContextImport.Structured,
            "opening-context" => Connect.LLM.LlmAgentContextImport.OpeningContext,
            _ => throw new InferenceContractException(nameof(LlmAgentContextImport), value.Value, null),
        };

    /// <summary>
    /// A null input returns null, and any other input is unwrapped and sent to the non-nullable
    /// overload.
    /// </summary>
    internal static LlmAgentContextImport? ToSdk(Connect.LLM.LlmAgentContextImport? value)
        => value is null ? null : ToSdk(value.Value);

    /// <summary>
    /// A null input returns null; otherwise the unwrapped value gets the strict string match above
    /// and can throw.
    /// </summary>
    internal static Connect.LLM.LlmAgentContextImport? ToLibrary(LlmAgentContextImport? value)
        => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// The token counts and NeedsCompaction are copied as received; AvailableInputTokens is not
    /// recomputed from MaxContextTokens, UsedContextTokens or ReservedOutputTokens.
    /// </summary>
    internal static LlmAgentContextStatus ToSdk(Connect.LLM.LlmAgentContextStatus value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new LlmAgentContextStatus
        {
            ModelId = value.ModelId,
            ContextRevision = value.ContextRevision,
            MaxContextTokens = value.MaxContextTokens,
            UsedContextTokens = value.UsedContextTokens,
            ReservedOutputTokens = value.ReservedOutputTokens,
            AvailableInputTokens = value.AvailableInputTokens,
            NeedsCompaction = value.NeedsCompaction,
            Source = ToSdk(value.Source),
        };
    }

    /// <summary>
    /// Mirror of the status ToSdk mapping, with the RejectUnmapped call first; Source is converted
    /// through its own overload.
    /// </summary>
    internal static Connect.LLM.LlmAgentContextStatus ToLibrary(LlmAgentContextStatus value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmAgentContextStatus));
        return new Connect.LLM.LlmAgentContextStatus
        {
            ModelId = value.ModelId,
            ContextRevision = value.ContextRevision,
            MaxContextTokens = value.MaxContextTokens,
            UsedContextTokens = value.UsedContextTokens,
            ReservedOutputTokens = value.ReservedOutputTokens,
            AvailableInputTokens = value.AvailableInputTokens,
            NeedsCompaction = value.NeedsCompaction,
            Source = ToLibrary(value.Source),
        };
    }

    /// <summary>
    /// Same lenient pattern as the context-import mapping: the two named members map directly, and
    /// any other value goes through UnknownWire and Parse.
    /// </summary>
    internal static LlmAgentRuntimePolicyKind ToSdk(Connect.LLM.LlmAgentRuntimePolicyKind value)
        => value switch
        {
            Connect.LLM.LlmAgentRuntimePolicyKind.HostControlled => LlmAgentRuntimePolicyKind.HostControlled,
            Connect.LLM.LlmAgentRuntimePolicyKind.ProviderConfigured => LlmAgentRuntimePolicyKind.ProviderConfigured,
            _ => LlmAgentRuntimePolicyKind.Parse(UnknownWire(value)),
        };

    /// <summary>
    /// Only the exact strings "host-controlled" and "provider-configured" are accepted; for example
    /// "host_controlled" throws InferenceContractException with the type name and that raw value.
    /// </summary>
    internal static Connect.LLM.LlmAgentRuntimePolicyKind ToLibrary(LlmAgentRuntimePolicyKind value)
        => value.Value switch
        {
            "host-controlled" => Connect.LLM.LlmAgentRuntimePolicyKind.HostControlled,
            "provider-configured" => Connect.LLM.LlmAgentRuntimePolicyKind.ProviderConfigured,
            _ => throw new InferenceContractException(nameof(LlmAgentRuntimePolicyKind), value.Value, null),
        };

    /// <summary>
    /// A null input returns null, and any other input is unwrapped and sent to the lenient
    /// non-nullable overload.
    /// </summary>
    internal static LlmAgentRuntimePolicyKind? ToSdk(Connect.LLM.LlmAgentRuntimePolicyKind? value)
        => value is null ? null : ToSdk(value.Value);

    /// <summary>
    /// A null input returns null; any other value is unwrapped and can still throw through the
    /// strict string match.
    /// </summary>
    internal static Connect.LLM.LlmAgentRuntimePolicyKind? ToLibrary(LlmAgentRuntimePolicyKind? value)
        => value is null ? null : ToLibrary(value.Value);
}
