/*
 * Checks the SDK's JSON contract under InferenceJson.Options. Attachments and tool results with an
 * unknown type discriminator are read into the Unrecognized types rather than failing, keep their
 * place in the list, and are written back as they were read. Open enumerations such as
 * LlmQuotaState keep string values they do not know. PathContainment counts a path as inside a
 * root only on whole path segments.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Xunit;

namespace Taldenix.Tests.Sdk;

public sealed class SdkContractTests
{
    [Fact]
    public void UnknownPolymorphicItemsAreKeptInOrderAndWrittenBackUnchanged()
    {
        const string json = """
            {"role":"user","content":"hi",
             "attachments":[{"type":"file","file":{"fileId":"f1"}},{"type":"future","shape":[1,2]}],
             "toolResults":[{"type":"later","toolCallId":"t9","extra":true}]}
            """;
        LlmChatMessage message = JsonSerializer.Deserialize<LlmChatMessage>(json, InferenceJson.Options)!;

        // The known "file" type maps to LlmFileReference, with its nested fileId.
        Assert.Equal("f1", Assert.IsType<LlmFileReference>(message.Attachments[0]).File.FileId);
        // The unknown item stays at index 1, after the known one, and keeps its type string.
        LlmMessageAttachmentUnrecognized unknown = Assert.IsType<LlmMessageAttachmentUnrecognized>(message.Attachments[1]);
        Assert.Equal("future", unknown.Type);
        // An unknown tool result still carries the call it answers.
        Assert.Equal("t9", Assert.IsType<LlmClientToolResultUnrecognized>(Assert.Single(message.ToolResults)).ToolCallId);

        using JsonDocument written = JsonDocument.Parse(JsonSerializer.Serialize(message, InferenceJson.Options));
        // Written back, the unknown item matches its input text exactly, shape array included, at
        // the same index.
        Assert.Equal("""{"type":"future","shape":[1,2]}""", written.RootElement.GetProperty("attachments")[1].GetRawText());

        // An attachments value that is an object rather than an array is still an error.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<LlmChatMessage>(
            """{"role":"user","content":"hi","attachments":{"type":"file"}}""", InferenceJson.Options));
    }

    [Fact]
    public void OpenEnumerationsKeepValuesTheyDoNotKnow()
    {
        Assert.Equal(LlmQuotaState.Exhausted, JsonSerializer.Deserialize<LlmQuotaState>("\"exhausted\"", InferenceJson.Options));
        LlmQuotaState later = JsonSerializer.Deserialize<LlmQuotaState>("\"frozen\"", InferenceJson.Options);
        // IsKnown is false for a value outside the known set, yet serializing gives the original
        // string back.
        Assert.False(later.IsKnown);
        Assert.Equal("\"frozen\"", JsonSerializer.Serialize(later, InferenceJson.Options));
        // Only strings are read: a number is an error.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<LlmQuotaState>("3", InferenceJson.Options));
    }

    [Fact]
    public void PathContainmentCountsTheRootButNotASiblingWithTheSamePrefix()
    {
        string root = Path.Combine(Path.GetTempPath(), "root");
        // The root itself counts, even with a trailing separator.
        Assert.True(PathContainment.IsWithin(root, root + Path.DirectorySeparatorChar));
        Assert.True(PathContainment.IsWithin(Path.Combine(root, "a", "b"), root));
        // The path root+"x" shares the root's text prefix but is a sibling, so it is outside.
        Assert.False(PathContainment.IsWithin(root + "x", root));
        // The path root/../other falls outside root, and IsUnsafeSymbolicOutput flags that same
        // path.
        Assert.False(PathContainment.IsWithin(Path.Combine(root, "..", "other"), root));
        Assert.True(PathContainment.IsUnsafeSymbolicOutput(Path.Combine(root, "..", "other"), root));
    }
}
