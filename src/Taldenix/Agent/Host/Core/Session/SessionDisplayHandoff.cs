/*
 * Carries a window of display messages at an offset in the transcript. Import first checks that
 * the window is consistent and settled. It then fills in missing sequence numbers from a restored
 * list by matching each message's position in the whole transcript.
 */
namespace Taldenix.Agent.Host.Core.Session;
/// <summary>Carries the active host's settled display topology across activation.</summary>
internal sealed record SessionDisplayHandoff(IReadOnlyList<ChatMessage> Messages, int ToolCalls, int Offset, int Total)
{
    /// <summary>Applies tail-window messages and retained sequences to a restored topology.</summary>
    internal (IReadOnlyList<ChatMessage> Messages, int Offset) Import(IReadOnlyList<ChatMessage> restored, int restoredOffset)
    {
        RequireSettled();
        var topology = new ChatMessage[Messages.Count];
        for (var i = 0; i < topology.Length; i++)
        {
            // For example, with Offset 10 and restoredOffset 8, message 0 maps to restored[2],
            // since both are at position 10.
            var message = Messages[i]; var at = Offset + i - restoredOffset;
            topology[i] = message.Sequence.HasValue || at < 0 || at >= restored.Count ? message
                : message with { Sequence = restored[at].Sequence };
        }
        // The result keeps this handoff's Offset, not restoredOffset.
        return (Array.AsReadOnly(topology), Offset);
    }
    private void RequireSettled()
    {
        // For example, Offset 10 with 5 messages needs a Total of 15.
        if (Messages is null || ToolCalls < 0 || Offset < 0 || Total != Offset + Messages.Count
            || Messages.Any(message => message is null || message.Id is null || message.Call?.Running == true))
            throw new InvalidOperationException("Transcript handoff requires acknowledged display writes and settled tool calls.");
    }
}
