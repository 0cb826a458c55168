/*
 * Takes one failed AgentToolResult through ToolResultBridge three ways. Project picks what the
 * model is shown, ToOutput turns the result into the runtime's output parts, and FromObserved maps
 * that output back into tool content.
 */
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;
using Xunit;

namespace Taldenix.Tests.Sessions;

// What the model is given of a tool's result, and how the runtime's output comes back.
public sealed class ToolResultBridgeTests
{
    [Fact]
    public void ModelSeesItsOwnItemsInOrderWithANoticeWhereOneIsWithheld()
    {
        var result = new AgentToolResult(
        [
            new ToolTextContent("for the model"),
            new ToolTextContent("for the user only") { Audience = ToolContentAudience.User },
            new ToolBinaryContent(ToolBinaryKind.Image, " ", new byte[] { 1 }),
            new ToolBinaryContent(ToolBinaryKind.Video, "video/mp4", new byte[] { 2, 3 }, "clip.mp4"),
        ], Failed: true);

        var projection = ToolResultBridge.Project(result);

        // The model's text comes first and the notice second, and the user-only text adds neither
        // an item nor an issue.
        Assert.Equal(3, projection.Content!.Count);
        Assert.Equal("for the model", Assert.IsType<ToolTextContent>(projection.Content[0]).Text);
        // The notice names Content[2], the image whose media type is blank.
        Assert.Contains("Content[2]", Assert.IsType<ToolTextContent>(projection.Content[1]).Text);
        var issue = Assert.Single(projection.Issues!);
        // Only that image is reported, and its reason is Invalid.
        Assert.Equal(("Content[2]", ToolContentLimitation.Invalid), (issue.Location, issue.Reason));

        var output = ToolResultBridge.ToOutput(result, projection);
        // Failed: true becomes IsError on the output.
        Assert.True(output.IsError);
        // The output keeps the source order, so Parts[2] is the video.
        var video = Assert.IsType<LlmToolOutputBinary>(output.Parts[2]);
        Assert.Equal(LlmBinaryKind.Video, video.Kind);

        // Reading the output back restores the video's kind, media type, file name and bytes.
        var back = ToolResultBridge.FromObserved(output);
        var binary = Assert.IsType<ToolBinaryContent>(back.Content[2]);
        Assert.Equal((ToolBinaryKind.Video, "video/mp4", "clip.mp4"), (binary.Kind, binary.MediaType, binary.FileName));
        Assert.Equal(new byte[] { 2, 3 }, binary.Data.ToArray());
    }
}
