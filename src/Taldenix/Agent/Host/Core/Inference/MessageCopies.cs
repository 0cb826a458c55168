/*
 * Copies a chat message so that the copy no longer shares buffers with its source. Capture
 * rebuilds each list as a new read-only array and sends each attachment, tool call and tool result
 * to a helper. The helpers copy byte data into new arrays and clone unrecognized content. Kinds
 * they do not match pass through unchanged.
 */
using System.Linq;

using System.Text.Json;

using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Inference;

internal static class MessageCopies

{

internal static LlmChatMessage Capture(LlmChatMessage message)

{

ArgumentNullException.ThrowIfNull(message);

// The with expression keeps every other property as it is. Only the four lists are replaced, and
// OmittedAttachments gets a new array holding the same items.
return message with

{

Attachments = Array.AsReadOnly((from attachment in message.Attachments

select CaptureAttachment(attachment)).ToArray()),

OmittedAttachments = Array.AsReadOnly(message.OmittedAttachments.ToArray()),

ToolCalls = Array.AsReadOnly((from call in message.ToolCalls

select call is LlmClientToolCallUnrecognized unrecognized

? unrecognized with { Content = unrecognized.Content.Clone() }

: call).ToArray()),

ToolResults = Array.AsReadOnly((from result in message.ToolResults

select CaptureResult(result)).ToArray())

};

}

private static LlmMessageAttachment CaptureAttachment(LlmMessageAttachment attachment)

{

return attachment switch

{

LlmAttachment bytes => bytes with { Data = bytes.Data.ToArray() },

LlmMessageAttachmentUnrecognized unrecognized => unrecognized with { Content = unrecognized.Content.Clone() },

_ => attachment

};

}

private static LlmClientToolResult CaptureResult(LlmClientToolResult result)

{

// Nested output parts and structured content are rebuilt too, because a with on the result alone
// would still share them.
return result switch

{

LlmToolResult contract => contract with

{

Output = contract.Output with

{

Parts = Array.AsReadOnly((from part in contract.Output.Parts

select CapturePart(part)).ToArray()),

StructuredContent = contract.Output.StructuredContent?.Clone()

}

},

LlmClientToolResultUnrecognized unrecognized => unrecognized with

{

Content = unrecognized.Content.Clone()

},

_ => result

};

}

private static LlmToolOutputPart CapturePart(LlmToolOutputPart part)

{

// A resource matches its arm only when Data holds a byte buffer. Otherwise it falls to the last
// arm and is returned as is.
return part switch

{

LlmToolOutputBinary binary => binary with { Data = binary.Data.ToArray() },

LlmToolOutputResource{ Data: ReadOnlyMemory<byte>

data } resource => resource with { Data = data.ToArray() },

LlmToolOutputUnrecognized unrecognized => unrecognized with

{

Content = unrecognized.Content.Clone()

},

_ => part

};

}

}
