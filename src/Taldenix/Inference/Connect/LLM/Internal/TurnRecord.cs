/*
 * Turns one turn's agent events into context entries, grouping text and tool calls into steps;
 * each step yields an assistant entry plus, once it has a call, a tool-results entry. Ids are the
 * turn id plus a counter: the input takes "-0", so for turn "t" the first step is "t-1" and its
 * results entry "t-2". A step stays open until a result lands in it or Close or Steer drops it.
 */
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class TurnRecord(
   string turnId,
   bool recordsCalls)
{
   /// <summary>
   /// Suffix 0 belongs to InputId; each id drawn increments this, so no id repeats within a turn.
   /// </summary>
   private int _next = 1;
   private Step? _step;

   public string InputId { get; } = turnId + "-0";

   public bool HasSteps { get; private set; }

   public void Close() =>
      _step = null;

   /// <summary>A retracted assistant id can never be reused.</summary>
   public string Steer()
   {
      // The next text or call opens a new step instead of extending this one, and no later step
      // gets the returned id.
      _step = null;
      return NextId();
   }

   public IReadOnlyList<LlmAgentContextEntry> Apply(
      LlmAgentEvent item)
   {
      switch (item)
      {
         case LlmAgentMessageCompletedEvent { Text.Length: > 0 } message:
            var text = Open();
            text.Text.Add(message.Text!);
            return text.Entries(turnId);

         case LlmAgentToolEvent { Status: "inProgress" } call when recordsCalls:
            var pending = Open();
            if (pending.Calls.Any(
               existing => existing.Id == call.ItemId))
               return [];
            // The results id is drawn only with the step's first call, so it directly follows the
            // step's assistant id.
            pending.ResultsId ??= NextId();
            pending.Calls.Add(
               new LlmToolCall(
                  call.ItemId,
                  call.Tool,
                  call.Arguments.GetRawText()));
            return pending.Entries(turnId);

         // Only a call in the still-open step is matched; after Close, Steer or a newer step, its
         // result yields no entries.
         case LlmAgentToolEvent callResult
            when recordsCalls && _step is { } step
            && step.Calls.Any(
               existing => existing.Id == callResult.ItemId):
            step.Results[callResult.ItemId] = callResult.Output;
            step.HasResult = true;
            return step.Entries(turnId);

         default:
            return [];
      }
   }

   private Step Open()
   {
      // A step that already has a result is closed, so a call arriving after results starts a new
      // assistant entry.
      if (_step is null || _step.HasResult)
         _step = new Step(NextId());

      HasSteps = true;
      return _step;
   }

   private string NextId() =>
      turnId + '-' + _next++;

   private sealed class Step(
      string assistantId)
   {
      public List<string> Text { get; } = [];

      public List<LlmToolCall> Calls { get; } = [];

      public Dictionary<string, LlmToolOutput> Results { get; } =
         new(StringComparer.Ordinal);

      public string? ResultsId { get; set; }

      public bool HasResult { get; set; }

      public IReadOnlyList<LlmAgentContextEntry> Entries(
         string turnId)
      {
         var assistant = new LlmAgentContextEntry(
            assistantId,
            turnId,
            new LlmChatMessage(
               "assistant",
               string.Join('\n', Text))
            {
               ToolCalls = Calls.ToArray()
            });

         if (ResultsId is null)
            return [assistant];

         // Every call gets a result in call order; a missing or null output becomes an error
         // placeholder.
         return
         [
            assistant,
            new LlmAgentContextEntry(
               ResultsId,
               turnId,
               new LlmChatMessage("user", string.Empty)
               {
                  ToolResults = Calls.Select(
                     call => new LlmToolResult(
                        call.Id,
                        Results.TryGetValue(
                           call.Id,
                           out var output) && output is not null
                           ? output
                           : LlmToolOutput.FromText(
                              "No result was delivered for this call.",
                              isError: true)))
                  .ToArray()
               })
         ];
      }
   }
}
