namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// One event observed while a <c>claude</c> process runs: a stdout line as it
/// arrives, or the final completion carrying the buffered stdout and stderr.
/// </summary>
internal abstract record ClaudeCliProcessEvent;

/// <summary>A single stdout line, in arrival order.</summary>
internal sealed record ClaudeCliOutputLine(string Line) : ClaudeCliProcessEvent;

/// <summary>The terminal event: the buffered result of the run. Always the
/// last event of a successful run.</summary>
internal sealed record ClaudeCliProcessCompleted(ClaudeCliProcessResult Result)
    : ClaudeCliProcessEvent;
