/*
 * Round-trips SDK capability overrides through InferenceMirror into the library types and back. It
 * checks that set values survive, that unset ones stay null, and that an extension member with no
 * mapping raises InferenceContractException naming that member.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Xunit;
using SdkInference = Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Tests.Inference;

/// <summary>The host's mirror between the plugin SDK's inference values and the library's.</summary>
public sealed class InferenceMirrorTests
{
    [Fact]
    public void CapabilityOverridesCrossIntoTheLibraryAndBackAndUnmappedDataIsRefused()
    {
        var overrides = new SdkInference.LlmCapabilityOverrides
        {
            SupportsStreaming = SdkInference.InferenceSupport.Unsupported,
            ReasoningLevels = new HashSet<SdkInference.LlmReasoningLevel> { SdkInference.LlmReasoningLevel.Low },
            MaxContextTokens = 8192,
        };

        var library = InferenceMirror.ToLibrary(overrides);
        Assert.Equal(Taldenix.Inference.Common.InferenceSupport.Unsupported, library.SupportsStreaming);
        // SupportsToolUse was never set, so it maps to null rather than to any support value.
        Assert.Null(library.SupportsToolUse);
        var back = InferenceMirror.ToSdk(library);
        Assert.Equal(overrides.SupportsStreaming, back.SupportsStreaming);
        Assert.Equal(overrides.ReasoningLevels, back.ReasoningLevels);
        Assert.Equal(8192, back.MaxContextTokens);

        // ExtensionData holds a JSON member with no matching property. Its presence makes
        // ToLibrary refuse the value, and the exception names that member.
        var unmapped = overrides with { ExtensionData = new Dictionary<string, JsonElement> { ["supportsTelepathy"] = JsonDocument.Parse("true").RootElement } };
        var refusal = Assert.Throws<SdkInference.InferenceContractException>(() => InferenceMirror.ToLibrary(unmapped));
        Assert.Equal("supportsTelepathy", refusal.Member);
    }
}
