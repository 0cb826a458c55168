/*
 * Shrinks an agent's request context in stages when it measures above a token target. First, tool
 * output in unprotected entries is cut down or replaced by placeholders. If that is not enough,
 * the newest turns, or the newest steps of the current turn, are kept and everything older is
 * replaced by one model-written summary entry. Summaries are made by splitting rendered entries
 * into pieces that fit half the usable window, grouping them into parts, asking the model about
 * each part in order, and summarizing the results again while they exceed the word budget.
 * SummarizeOmittedAsync builds the same kind of summary from a paged transcript, covering turns
 * the context no longer holds. Past its early return, CompactAsync ends with a check against the
 * usable window and throws CompactionFailedException when the result still does not fit.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// Decides what a request's context keeps when it outgrows its limits, and which summary takes the
/// place of the entries it drops.
/// </summary>
internal sealed class ConversationCompactor
{
    /// <summary>
    /// Turn id given to every summary entry this class creates. Turn selection and transcript reads
    /// skip entries with this id, so an older summary is never kept as a turn of its own:
    /// CompactAsync folds it into the next summary, and SummarizeOmittedAsync drops it.
    /// </summary>
    internal const string SummaryTurnId = "compaction-summary";
    /// <summary>
    /// Characters kept at each end of a long tool output. Text is cut only when it is longer than
    /// twice this, so at least one character is actually removed.
    /// </summary>
    private const int KeptCharacters = 1000;
    /// <summary>
    /// Converts spare tokens into a word budget: 4000 spare tokens become 3000 words before
    /// clamping.
    /// </summary>
    private const double WordsPerToken = 0.75;
    /// <summary>
    /// With the next constant, bounds the overall summary length in words through Math.Clamp,
    /// whatever the spare room is.
    /// </summary>
    private const int MinimumSummaryWords = 1500;
    private const int MaximumSummaryWords = 3000;
    /// <summary>
    /// Upper bound on the room held back for a summary. The reserve is half the target when that is
    /// smaller, so a 6000-token target reserves 3000 and a 100000-token target reserves 4000.
    /// </summary>
    private const long MaximumSummaryTokens = 4000;
    /// <summary>
    /// Floor for the word budget of a single part, so a small part is not given a budget near zero.
    /// </summary>
    private const int MinimumPartWords = 750;
    /// <summary>
    /// Number of entries requested per transcript page.
    /// </summary>
    private const int TranscriptPageSize = 200;
    private const string SummaryPrefix = "Summary of the earlier conversation:\n";

    /// <summary>
    /// Token size of a whole request built from a context. Every fit check uses it, including trial
    /// contexts whose entries are swapped in by Measure.
    /// </summary>
    private readonly Func<LlmAgentContext, CancellationToken, ValueTask<long>> measure;
    /// <summary>
    /// Sends one summary request to the model; the usage it reports is summed into the result.
    /// </summary>
    private readonly Func<LlmChatRequest, CancellationToken, Task<LlmChatResult>> sideRequest;
    /// <summary>
    /// Token estimate for a piece of text; EstimateAsync counts a null estimate as zero.
    /// </summary>
    private readonly Func<string, CancellationToken, ValueTask<long?>> estimateText;
    /// <summary>
    /// Source of entries that have left the context. When it is null, SummarizeOmittedAsync removes
    /// emptied entries without summarizing anything.
    /// </summary>
    private readonly ILlmConversationTranscript? transcript;

    /// <summary>
    /// How long one model call that summarizes a part may run before compaction stops. The caller's
    /// own cancellation is passed through unchanged.
    /// </summary>
    internal TimeSpan PartTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Only stores the delegates; no work happens until a compaction method runs.
    /// </summary>
    public ConversationCompactor(
        Func<LlmAgentContext, CancellationToken, ValueTask<long>> measure,
        Func<LlmChatRequest, CancellationToken, Task<LlmChatResult>> sideRequest,
        Func<string, CancellationToken, ValueTask<long?>> estimateText,
        ILlmConversationTranscript? transcript)
    {
        this.measure = measure;
        this.sideRequest = sideRequest;
        this.estimateText = estimateText;
        this.transcript = transcript;
    }

    /// <summary>
    /// Runs the full compaction: cheap shortening first, then a choice of what to keep, then a
    /// summary of the rest. Entries in protectedEntryIds are left untouched by shortening and limit
    /// where the current turn may be cut. stage reports progress before the pruning and summarizing
    /// steps. When shortening alone is enough, the result has a null dropped count and null usage.
    /// </summary>
    internal async Task<CompactionResult> CompactAsync(
        LlmAgentContext context,
        string modelId,
        string currentTurnId,
        IReadOnlySet<string> protectedEntryIds,
        CompactionLimits limits,
        Func<string, CancellationToken, ValueTask> stage,
        CancellationToken cancellationToken)
    {
        await stage("Pruning old context", cancellationToken).ConfigureAwait(false);
        // Shortening only cuts tool output, so the entry list and its ids stay the same as in
        // context.
        var (shortened, shortenedCount, removedImages) = Shorten(context, protectedEntryIds);
        // The target decides this early exit; FinishAsync checks the larger usable window only at
        // the end.
        if (await measure(shortened, cancellationToken).ConfigureAwait(false) <= limits.TargetTokens)
        {
            return new CompactionResult(shortened, null, null, shortenedCount, removedImages);
        }

        var entries = shortened.Entries;
        // The current turn's entries in their original order. They are measured alone to decide
        // whether any older turn can stay at all.
        var current = entries.Where(entry => entry.TurnId == currentTurnId).ToArray();
        var currentMeasure = await Measure(shortened, current, cancellationToken).ConfigureAwait(false);
        // Room for older content once a summary reserve is taken from the target; for example, a
        // target of 10000 leaves 10000 - min(4000, 5000) = 5000.
        var olderRoom = limits.TargetTokens
            - Math.Min(MaximumSummaryTokens, limits.TargetTokens / 2);

        HashSet<string> keptIds;
        long keptMeasure;
        if (currentMeasure > olderRoom)
        {
            // The current turn alone outgrew what is left, so only its newest steps are kept.
            (keptIds, keptMeasure) = await KeepNewestStepsAsync(
                shortened, current, protectedEntryIds, olderRoom, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            (keptIds, keptMeasure) = await KeepNewestTurnsAsync(
                shortened, currentTurnId, currentMeasure, limits, cancellationToken).ConfigureAwait(false);
        }

        // Both arrays keep the original entry order: kept stays in the context and earlier is
        // handed to the summary.
        var kept = entries.Where(entry => keptIds.Contains(entry.Id)).ToArray();
        var earlier = entries.Where(entry => !keptIds.Contains(entry.Id)).ToArray();
        // All on an empty array is true, so when nothing is left out the shortened context goes to
        // FinishAsync unchanged, with no summary request.
        if (earlier.All(entry => entry.TurnId == SummaryTurnId))
        {
            // Everything earlier is already a summary, so another pass would write one about a summary.
            return await FinishAsync(shortened, current, null, null,
                shortenedCount, removedImages, limits, cancellationToken).ConfigureAwait(false);
        }

        await stage("Summarizing earlier messages", cancellationToken).ConfigureAwait(false);
        // Word budget from the room the kept entries leave under the target. A target of 100000
        // with 92000 kept gives 0.75 × 8000 = 6000, clamped to 3000. With 99000 kept it gives 750,
        // raised to 1500. A kept measure above the target gives a negative product, which also
        // clamps to 1500.
        var words = (int)Math.Clamp(
            WordsPerToken * (limits.TargetTokens - keptMeasure),
            MinimumSummaryWords,
            MaximumSummaryWords);
        var (summary, usage) = await SummarizeAsync(
            earlier, modelId, words, limits, cancellationToken).ConfigureAwait(false);

        // A new GUID in 32-digit form without hyphens serves as the summary entry's id.
        var id = Guid.NewGuid().ToString("N");
        var summaryEntry = new LlmAgentContextEntry(
            id,
            SummaryTurnId,
            new LlmChatMessage("user", SummaryPrefix + summary));
        // The summary is placed ahead of every kept entry. The dropped count includes earlier
        // summaries, since they were in earlier and are rewritten into the new one.
        return await FinishAsync(
            shortened with { Entries = [summaryEntry, .. kept] },
            current,
            entries.Count - kept.Length,
            usage,
            shortenedCount,
            removedImages,
            limits,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the current turn plus as many older turns, newest first, as fit the room left after
    /// the current turn and a summary reserve. It also keeps a tail of the first turn that does not
    /// fit, when one can be found. Returns the kept ids and the measure of the last trial that fit.
    /// </summary>
    private async Task<(HashSet<string> KeptIds, long KeptMeasure)> KeepNewestTurnsAsync(
        LlmAgentContext shortened,
        string currentTurnId,
        long currentMeasure,
        CompactionLimits limits,
        CancellationToken cancellationToken)
    {
        var entries = shortened.Entries;
        var keptTurns = new HashSet<string>(StringComparer.Ordinal) { currentTurnId };
        var keptMeasure = currentMeasure;
        // Room after the current turn, floored at zero, with the reserve taken from this smaller
        // figure: a target of 50000 with a 30000-token current turn gives 20000 - min(4000, 10000)
        // = 16000 for older turns.
        var target = Math.Max(0, limits.TargetTokens - currentMeasure);
        var olderRoom = target - Math.Min(MaximumSummaryTokens, target / 2);
        string? partialTurn = null;
        // Distinct keeps the order in which each turn first appears, so Reverse walks turns from
        // newest to oldest. Summary entries never count as a turn here.
        foreach (var turnId in entries
            .Select(entry => entry.TurnId).Where(turnId => turnId != currentTurnId && turnId != SummaryTurnId).Distinct(StringComparer.Ordinal)
            .Reverse())
        {
            var candidate = new HashSet<string>(keptTurns, StringComparer.Ordinal) { turnId };
            var measured = await Measure(shortened, Kept(entries, candidate), cancellationToken).ConfigureAwait(false);
            // measured includes the current turn, so the difference is what older turns add. The
            // first turn that overflows ends the walk, and no older turn is tried even if it would
            // fit.
            if (measured - currentMeasure > olderRoom)
            {
                partialTurn = turnId;
                break;
            }
            keptTurns = candidate;
            keptMeasure = measured;
        }

        var keptIds = new HashSet<string>(Kept(entries, keptTurns).Select(entry => entry.Id), StringComparer.Ordinal);
        if (partialTurn is not null)
        {
            // Only a part of the overflowing turn that begins at a tool-calling entry may be kept,
            // so the turn's first entry is not kept on this path.
            var turn = entries.Where(entry => entry.TurnId == partialTurn).ToArray();
            // The trial places the tail after the kept turns and applies the same older-room test
            // as the walk above.
            var earliest = await EarliestStartAsync(
                shortened,
                Kept(entries, keptTurns),
                turn,
                Starts(turn),
                measured => measured - currentMeasure <= olderRoom,
                cancellationToken).ConfigureAwait(false);
            // When no start fits, the overflowing turn goes wholly to the summary, and keptMeasure
            // stays at the last whole-turn trial.
            if (earliest is { } start)
            {
                keptIds.UnionWith(turn[start.Index..].Select(entry => entry.Id));
                keptMeasure = start.Measure;
            }
        }
        return (keptIds, keptMeasure);
    }

    /// <summary>
    /// Used when the current turn alone exceeds room. Keeps the turn's first entry plus the longest
    /// tail that starts at a tool-calling entry and fits. Starts after the first protected entry
    /// are not allowed, so every protected entry stays in the tail.
    /// </summary>
    private async Task<(HashSet<string> KeptIds, long KeptMeasure)> KeepNewestStepsAsync(
        LlmAgentContext shortened,
        LlmAgentContextEntry[] turn,
        IReadOnlySet<string> protectedEntryIds,
        long room,
        CancellationToken cancellationToken)
    {
        var firstProtected = Array.FindIndex(turn, entry => protectedEntryIds.Contains(entry.Id));
        var starts = Starts(turn)
            .Where(index => firstProtected < 0 || index <= firstProtected)
            .ToArray();
        // With no usable start, the whole turn is kept and measured. This happens when no entry
        // after the first issues tool calls, or when the first entry is protected.
        if (starts.Length == 0)
        {
            var all = turn.Select(entry => entry.Id).ToHashSet(StringComparer.Ordinal);
            return (all, await Measure(shortened, turn, cancellationToken).ConfigureAwait(false));
        }
        // turn[0] is part of every trial, since it is kept whatever tail is chosen.
        var earliest = await EarliestStartAsync(
            shortened,
            [turn[0]],
            turn,
            starts,
            measured => measured <= room,
            cancellationToken).ConfigureAwait(false);
        // When even the latest allowed start does not fit, that start is used anyway and measured,
        // and FinishAsync rejects the result if it is still too large.
        var start = earliest ?? (starts[^1],
            await Measure(shortened, [turn[0], .. turn[starts[^1]..]], cancellationToken)
                .ConfigureAwait(false));
        // Starts begin at index 1, so turn[0] is never listed twice.
        return ([turn[0].Id, .. turn[start.Index..].Select(entry => entry.Id)], start.Measure);
    }

    /// <summary>
    /// Indices of entries after the first that issue tool calls, where a kept tail may begin; a
    /// turn of length 0 or 1 yields none.
    /// </summary>
    private static int[] Starts(LlmAgentContextEntry[] turn)
        => Enumerable.Range(1, Math.Max(0, turn.Length - 1))
            .Where(index => turn[index].Message.ToolCalls.Count > 0)
            .ToArray();

    /// <summary>
    /// Finds, by binary search, the earliest of <paramref name="starts"/> whose tail of
    /// <paramref name="turn"/>, after <paramref name="before"/>, still fits, and what that request
    /// measures; null when none fits.
    /// </summary>
    private async Task<(int Index, long Measure)?> EarliestStartAsync(
        LlmAgentContext shortened,
        LlmAgentContextEntry[] before,
        LlmAgentContextEntry[] turn,
        int[] starts,
        Func<long, bool> fits,
        CancellationToken cancellationToken)
    {
        // The search relies on a later start measuring no more than an earlier one, since its tail
        // is a suffix of the earlier tail.
        var low = 0;
        var high = starts.Length;
        var keptMeasure = 0L;
        while (low < high)
        {
            var mid = (low + high) / 2;
            var measured = await Measure(shortened, [.. before, .. turn[starts[mid]..]], cancellationToken)
                .ConfigureAwait(false);
            // A fit moves the upper bound down and records that measure, so keptMeasure belongs to
            // the start at high.
            if (fits(measured))
            {
                high = mid;
                keptMeasure = measured;
            }
            else
            {
                low = mid + 1;
            }
        }
        // low equals high here. For example, with starts [3, 7, 12] where only 7 and 12 fit, the
        // search tries 7 (fits, high becomes 1), then 3 (fails, low becomes 1), and returns 7 with
        // its measure. low equal to the length means no start fitted.
        return low < starts.Length ? (starts[low], keptMeasure) : null;
    }

    /// <summary>
    /// Summarizes the transcript's entries that the context no longer holds and puts the summary
    /// ahead of the entries that remain.
    /// </summary>
    internal async Task<CompactionResult> SummarizeOmittedAsync(
        LlmAgentContext context,
        string modelId,
        IReadOnlySet<string> emptyEntryIds,
        CompactionLimits limits,
        Func<string, CancellationToken, ValueTask> stage,
        CancellationToken cancellationToken)
    {
        // Entries listed in emptyEntryIds are dropped first, whatever happens next.
        var shortened = context with { Entries = [.. context.Entries.Where(entry => !emptyEntryIds.Contains(entry.Id))] };
        if (transcript is null)
        {
            return new CompactionResult(shortened, null, null, 0, 0);
        }

        // Turns still present in the context; the transcript's other turns are what this summary
        // covers.
        var ids = shortened.Entries.Select(entry => entry.TurnId)
            .Where(turnId => turnId != SummaryTurnId)
            .ToHashSet(StringComparer.Ordinal);
        var source = await SourceAsync(transcript, ids, cancellationToken).ConfigureAwait(false);
        // When nothing lies outside the kept turns, the context comes back with only the empty
        // entries removed and no summary.
        if (source.Count == 0)
        {
            return new CompactionResult(shortened, null, null, 0, 0);
        }
        // Only entries of the listed turns are kept, so an older summary entry leaves the context.
        // SourceAsync skips it as well, so it is not carried into the new summary.
        var kept = Kept(shortened.Entries, ids);
        await stage("Summarizing earlier messages", cancellationToken).ConfigureAwait(false);
        // The budget works as in CompactAsync: 0.75 words per token of room left under the target,
        // clamped to between 1500 and 3000.
        var keptMeasure = await Measure(shortened, kept, cancellationToken).ConfigureAwait(false);
        var words = (int)Math.Clamp(
            WordsPerToken * (limits.TargetTokens - keptMeasure),
            MinimumSummaryWords,
            MaximumSummaryWords);
        var (summary, usage) = await SummarizeAsync(source, modelId, words, limits, cancellationToken)
            .ConfigureAwait(false);
        var id = Guid.NewGuid().ToString("N");
        var summaryEntry = new LlmAgentContextEntry(
            id,
            SummaryTurnId,
            new LlmChatMessage("user", SummaryPrefix + summary));
        // The dropped count covers removed empty entries and earlier summaries. This result is
        // returned without a check against the usable window.
        return new CompactionResult(
            shortened with { Entries = [summaryEntry, .. kept] },
            context.Entries.Count - kept.Length,
            usage,
            0,
            0);
    }

    /// <summary>
    /// The ids of the turn's entries that carry a call to a tool whose results are protected from
    /// compaction, or the result of such a call.
    /// </summary>
    internal static HashSet<string> ProtectedEntries(
        LlmAgentContext context,
        string turnId,
        IReadOnlyDictionary<string, LlmAgentToolDefinition> tools)
    {
        // Call ids of this turn's calls to tools whose definition sets ProtectedResults. A call
        // naming a tool absent from tools is not protected.
        var protectedCalls = context.Entries
            .Where(entry => entry.TurnId == turnId)
            .SelectMany(entry => entry.Message.ToolCalls)
            .OfType<LlmToolCall>()
            .Where(call => tools.TryGetValue(call.Name, out var tool) && tool.ProtectedResults)
            .Select(call => call.Id)
            .ToHashSet(StringComparer.Ordinal);
        // An entry is protected when it issues one of those calls or carries a result answering
        // one, so a call and its result are kept together.
        return context.Entries
            .Where(entry => entry.TurnId == turnId
                && (entry.Message.ToolCalls.Any(call => protectedCalls.Contains(call.Id))
                    || entry.Message.ToolResults.Any(result => protectedCalls.Contains(result.ToolCallId))))
            .Select(entry => entry.Id)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Measures what will be sent and returns it when it fits the usable window; otherwise fails
    /// with what the request and the current turn measure.
    /// </summary>
    private async Task<CompactionResult> FinishAsync(
        LlmAgentContext result,
        LlmAgentContextEntry[] current,
        int? dropped,
        LlmUsage? usage,
        int shortenedCount,
        int removedImages,
        CompactionLimits limits,
        CancellationToken cancellationToken)
    {
        var measured = await measure(result, cancellationToken).ConfigureAwait(false);
        // Strictly below the window: a request measuring exactly UsableWindow fails.
        if (measured < limits.UsableWindow)
        {
            return new CompactionResult(result, dropped, usage, shortenedCount, removedImages);
        }
        // The current turn is measured alone for the message, so the caller can tell whether the
        // turn itself is what cannot fit.
        var turnMeasured = await Measure(result, current, cancellationToken).ConfigureAwait(false);
        // usage rides on the exception, so tokens spent on a summary are still reported when
        // compaction fails.
        throw new CompactionFailedException(
            $"Compaction could not bring this request under the limit: {measured} tokens remain in a "
                + $"{limits.UsableWindow}-token usable window. The current turn alone measures {turnMeasured} tokens.",
            usage);
    }

    /// <summary>
    /// Measures a trial request: the context's other settings with only the given entries, in the
    /// order given.
    /// </summary>
    private ValueTask<long> Measure(
        LlmAgentContext context,
        IEnumerable<LlmAgentContextEntry> entries,
        CancellationToken cancellationToken)
        => measure(context with { Entries = entries.ToList() }, cancellationToken);

    /// <summary>
    /// Entries whose turn is in turns, in their original order.
    /// </summary>
    private static LlmAgentContextEntry[] Kept(IReadOnlyList<LlmAgentContextEntry> entries, HashSet<string> turns)
        => entries.Where(entry => turns.Contains(entry.TurnId)).ToArray();

    /// <summary>
    /// Reads the whole transcript page by page until no next cursor is returned. It keeps entries
    /// of turns not in keptTurns, leaves out summary entries, and holds everything it reads in
    /// memory at once.
    /// </summary>
    private static async Task<IReadOnlyList<LlmAgentContextEntry>> SourceAsync(
        ILlmConversationTranscript transcript,
        HashSet<string> keptTurns,
        CancellationToken cancellationToken)
    {
        var source = new List<LlmAgentContextEntry>();
        string? cursor = null;
        do
        {
            var page = await transcript.ReadAsync(cursor, TranscriptPageSize, cancellationToken)
                .ConfigureAwait(false);
            source.AddRange(page.Entries.Where(
                entry => !keptTurns.Contains(entry.TurnId) && entry.TurnId != SummaryTurnId));
            cursor = page.NextCursor;
        }
        while (cursor is not null);
        return source;
    }

    /// <summary>
    /// Turns entries into one summary text of roughly words words, together with the summed usage
    /// of every request made.
    /// </summary>
    private async Task<(string Summary, LlmUsage? Usage)> SummarizeAsync(
        IReadOnlyList<LlmAgentContextEntry> source,
        string modelId,
        int words,
        CompactionLimits limits,
        CancellationToken cancellationToken)
    {
        // Half the usable window bounds each part sent to the model; Math.Max keeps the limit at
        // least 1 for a tiny window.
        var partLimit = Math.Max(1, limits.UsableWindow / 2);
        var pieces = new List<(string Text, long Tokens)>();
        // Shorten needs these counters, but their counts are not used here. Entries are shortened
        // before rendering regardless of protection.
        var shortened = 0;
        var removedImages = 0;
        foreach (var entry in source)
        {
            var text = Render(Shorten(entry, ref shortened, ref removedImages).Message);
            // Each entry becomes one or more pieces, each no larger than partLimit wherever
            // splitting can get it there.
            pieces.AddRange(await SplitAsync(text, partLimit, cancellationToken).ConfigureAwait(false));
        }
        var usage = new UsageSum();
        // If estimateText returns null, every piece counts as zero tokens and Group puts them all
        // into one part.
        var summaries = await SummarizePartsAsync(Group(pieces, partLimit), modelId, words, usage, cancellationToken)
            .ConfigureAwait(false);
        // Repeats while the summaries together exceed the word budget. For example, three
        // summaries of 1200 words against a budget of 3000 are grouped, and if they fit one part
        // they are summarized once more into one. The loop ends when one summary remains or when
        // grouping no longer reduces the count.
        while (summaries.Sum(summary => WordCount(summary.Text)) > words && summaries.Count > 1)
        {
            var regrouped = Group(summaries, partLimit);
            if (regrouped.Count >= summaries.Count)
            {
                break;
            }
            summaries = await SummarizePartsAsync(regrouped, modelId, words, usage, cancellationToken)
                .ConfigureAwait(false);
        }
        // The remaining summaries are joined with blank lines; usage.Total covers every round of
        // requests.
        return (string.Join("\n\n", summaries.Select(summary => summary.Text)), usage.Total);
    }

    /// <summary>
    /// Sends one summary request per part, waiting for each in turn. Each summary comes back with
    /// its estimated token size, so a later round can group them again.
    /// </summary>
    private async Task<List<(string Text, long Tokens)>> SummarizePartsAsync(
        List<(string Text, long Tokens)> parts,
        string modelId,
        int words,
        UsageSum usage,
        CancellationToken cancellationToken)
    {
        // The word budget is shared in proportion to part size. With 3000 words and parts of 60000
        // and 20000 tokens, the requests ask for 2250 and 750 words, while a part of 5000 in 80000
        // would get 187, raised to 750. Math.Max avoids dividing by zero when every estimate is 0.
        var total = Math.Max(1, parts.Sum(part => part.Tokens));
        var summaries = new List<(string Text, long Tokens)>(parts.Count);
        foreach (var (text, tokens) in parts)
        {
            // Each part gets its own deadline; a cancellation by the caller still passes through unchanged.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The timer starts here and covers only this part's request.
            limit.CancelAfter(PartTimeout);
            LlmChatResult result;
            try
            {
                result = await sideRequest(
                    SummaryRequest.Create(
                        modelId,
                        text,
                        (int)Math.Max(MinimumPartWords, words * (double)tokens / total)),
                    limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter tells a timeout apart from caller cancellation. A timeout becomes
                // CompactionFailedException carrying the usage of the parts already finished,
                // while caller cancellation propagates as the original OperationCanceledException.
                throw new CompactionFailedException(
                    $"Compaction stopped: a summary request of about {tokens} tokens did not finish within "
                        + $"{PartTimeout.TotalMinutes:0} minutes. The context is unchanged.",
                    usage.Total);
            }
            usage.Add(result.Usage);
            // The summary's size is estimated with the caller's token, not the part deadline.
            summaries.Add((result.Text, await EstimateAsync(result.Text, cancellationToken).ConfigureAwait(false)));
        }
        return summaries;
    }

    /// <summary>
    /// Greedy packing: pieces are appended in order, separated by a blank line, and a new part
    /// starts when the next piece would push the total past partLimit. A single piece larger than
    /// the limit becomes a part of its own, and separator tokens are not counted. With a limit of
    /// 100, pieces of 60, 30 and 50 give parts of 90 and 50.
    /// </summary>
    private static List<(string Text, long Tokens)> Group(
        IReadOnlyList<(string Text, long Tokens)> pieces,
        long partLimit)
    {
        var parts = new List<(string Text, long Tokens)>();
        var text = new StringBuilder();
        long tokens = 0;
        foreach (var (piece, pieceTokens) in pieces)
        {
            // The text.Length check keeps an empty part from being emitted before an oversized
            // first piece.
            if (text.Length > 0 && tokens + pieceTokens > partLimit)
            {
                parts.Add((text.ToString(), tokens));
                text.Clear();
                tokens = 0;
            }
            if (text.Length > 0)
            {
                text.Append("\n\n");
            }
            text.Append(piece);
            tokens += pieceTokens;
        }
        if (text.Length > 0)
        {
            parts.Add((text.ToString(), tokens));
        }
        return parts;
    }

    /// <summary>
    /// Breaks text into pieces within partLimit. It first splits by lines, splitting each line
    /// further if needed and regrouping the results; a single long line is halved by characters,
    /// repeatedly.
    /// </summary>
    private async Task<List<(string Text, long Tokens)>> SplitAsync(
        string text,
        long partLimit,
        CancellationToken cancellationToken)
    {
        var tokens = await EstimateAsync(text, cancellationToken).ConfigureAwait(false);
        if (tokens <= partLimit)
        {
            return [(text, tokens)];
        }
        // Lines are regrouped by Group, so line breaks inside a piece come back as blank lines.
        var lines = text.Split('\n');
        if (lines.Length > 1)
        {
            var pieces = new List<(string Text, long Tokens)>();
            foreach (var line in lines)
            {
                pieces.AddRange(await SplitAsync(line, partLimit, cancellationToken).ConfigureAwait(false));
            }
            return Group(pieces, partLimit);
        }
        var half = text.Length / 2;
        // A text of one character cannot be halved, so it is returned even when its estimate is
        // over the limit.
        if (half == 0)
        {
            return [(text, tokens)];
        }
        // Each half is estimated and split again on its own, and the halves' pieces are not
        // regrouped.
        var first = await SplitAsync(text[..half], partLimit, cancellationToken).ConfigureAwait(false);
        var rest = await SplitAsync(text[half..], partLimit, cancellationToken).ConfigureAwait(false);
        return [.. first, .. rest];
    }

    /// <summary>
    /// A null estimate counts as zero tokens, so such text fits any part limit.
    /// </summary>
    private async ValueTask<long> EstimateAsync(string text, CancellationToken cancellationToken)
        => await estimateText(text, cancellationToken).ConfigureAwait(false) ?? 0;

    /// <summary>
    /// Renders one message as transcript text, keeping only attachments that are LlmAttachment
    /// instances.
    /// </summary>
    private static string Render(LlmChatMessage message)
    {
        var builder = new StringBuilder();
        TranscriptText.Append(
            builder,
            [message with { Attachments = [.. message.Attachments.OfType<LlmAttachment>()] }],
            null,
            null);
        return builder.ToString();
    }

    /// <summary>
    /// Counts runs of non-whitespace; a null separator array makes Split break on any whitespace
    /// character.
    /// </summary>
    private static int WordCount(string text)
        => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// The running total of the usage that the summary requests report.
    /// </summary>
    private sealed class UsageSum
    {
        /// <summary>
        /// Number of Add calls so far, so UsageTotals.Add is told which call is the first.
        /// </summary>
        private int _calls;

        internal LlmUsage? Total { get; private set; }

        internal void Add(LlmUsage? usage)
        {
            Total = UsageTotals.Add(Total, usage, _calls == 0);
            _calls++;
        }
    }

    /// <summary>
    /// Shortens every entry not in protectedEntryIds and returns a copy of the context with the
    /// same entries in the same order, plus the counts from the per-entry pass.
    /// </summary>
    private static (LlmAgentContext Context, int Shortened, int RemovedImages) Shorten(
        LlmAgentContext context,
        IReadOnlySet<string> protectedEntryIds)
    {
        var shortened = 0;
        var removedImages = 0;
        var entries = new List<LlmAgentContextEntry>(context.Entries.Count);
        foreach (var entry in context.Entries)
        {
            entries.Add(protectedEntryIds.Contains(entry.Id) ? entry : Shorten(entry, ref shortened, ref removedImages));
        }
        return (context with { Entries = entries }, shortened, removedImages);
    }

    /// <summary>
    /// Rewrites tool results. Long text parts are cut in the middle, binaries and resources
    /// carrying data become a placeholder line, and long structured JSON is replaced by a cut text
    /// part. Results that are not LlmToolResult, and parts of other kinds, pass through unchanged.
    /// </summary>
    private static LlmAgentContextEntry Shorten(LlmAgentContextEntry entry, ref int shortened, ref int removedImages)
    {
        if (entry.Message.ToolResults.Count == 0)
        {
            return entry;
        }
        var results = new List<LlmClientToolResult>(entry.Message.ToolResults.Count);
        foreach (var result in entry.Message.ToolResults)
        {
            if (result is not LlmToolResult text)
            {
                results.Add(result);
                continue;
            }
            var changed = false;
            var removedBinary = false;
            var parts = new List<LlmToolOutputPart>(text.Output.Parts.Count);
            foreach (var part in text.Output.Parts)
            {
                switch (part)
                {
                    // Text already cut is skipped, since Cut's output is itself over 2000
                    // characters and would otherwise be cut again on a later pass.
                    case LlmToolOutputText { Text.Length: > (KeptCharacters * 2) } output
                        when !IsShortened(output.Text):
                        parts.Add(new LlmToolOutputText(Cut(output.Text)));
                        changed = true;
                        break;
                    case LlmToolOutputBinary binary:
                        parts.Add(new LlmToolOutputText($"[{binary.FileName ?? binary.MediaType} removed by compaction.]"));
                        // Only image binaries count as image removals, and a replaced binary alone
                        // does not mark the result as shortened.
                        removedBinary |= binary.Kind == LlmBinaryKind.Image;
                        break;
                    case LlmToolOutputResource { Data: not null } resource:
                        parts.Add(new LlmToolOutputText($"[{resource.Name ?? resource.Uri} removed by compaction.]"));
                        removedBinary |= resource.BodyKind == LlmBinaryKind.Image;
                        break;
                    default:
                        parts.Add(part);
                        break;
                }
            }
            var structured = text.Output.StructuredContent;
            // Structured content whose raw JSON exceeds 2000 characters is dropped, and its cut
            // text is added as a part after the others.
            if (structured?.GetRawText() is { Length: > KeptCharacters * 2 } raw)
            {
                parts.Add(new LlmToolOutputText(Cut(raw)));
                structured = null;
                changed = true;
            }
            // Counts are per tool result, not per part: a result with three removed images adds
            // one to removedImages.
            if (changed)
            {
                shortened++;
            }
            if (removedBinary)
            {
                removedImages++;
            }
            // The rebuilt result keeps everything else, and StructuredContent becomes null only
            // when it was cut.
            results.Add(text with { Output = text.Output with { Parts = [.. parts], StructuredContent = structured } });
        }
        return entry with { Message = entry.Message with { ToolResults = results } };
    }

    /// <summary>
    /// Keeps 1000 characters at each end with a marker between: 5000 characters become the first
    /// 1000, "[3000 of 5000 characters removed by compaction.]", then the last 1000. Callers pass
    /// only text longer than 2000 characters.
    /// </summary>
    private static string Cut(string text)
        => $"{text[..KeptCharacters]}"
            + $"[{text.Length - KeptCharacters * 2} of {text.Length} characters removed by compaction.]"
            + text[^KeptCharacters..];

    /// <summary>
    /// Recognizes Cut's output by a '[' right after the first 1000 characters and the marker phrase
    /// anywhere in the text. AsSpan(1000) needs at least 1000 characters, which the caller's length
    /// check ensures.
    /// </summary>
    private static bool IsShortened(string text)
        => text.AsSpan(KeptCharacters).StartsWith("[")
            && text.Contains(" characters removed by compaction.]", StringComparison.Ordinal);
}
