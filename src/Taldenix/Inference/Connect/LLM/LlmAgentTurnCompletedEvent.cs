using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Provider work ended with a terminal reason.
/// </summary>
/// <exception cref="System.ArgumentException">The completion error does not match the reason.</exception>
public sealed record LlmAgentTurnCompletedEvent : LlmAgentEvent
{
    /// <summary>
    /// Backing fields keep the values readonly while letting a with-expression replace them through
    /// init.
    /// </summary>
    private readonly LlmAgentCompletionReason _reason;
    private readonly string? _error;
    private readonly bool _isContextOverflow;
    private readonly Taldenix.Inference.Common.LLM.LlmStructuredOutputValidation _structuredOutput;
    /// <summary>Initializes a terminal event.</summary>
    /// <param name="threadId">Host thread identifier.</param>
    /// <param name="turnId">Provider work identifier.</param>
    /// <param name="reason">Closed terminal reason.</param>
    /// <param name="error">Visible failure message, or <see langword="null" />.</param>
    public LlmAgentTurnCompletedEvent(string threadId, string turnId, LlmAgentCompletionReason reason, string? error = null) : base(threadId, turnId)
    {
        (Reason, Error) = LlmAgentEventFacts.Completion(reason, error);
    }

    /// <summary>Gets the terminal reason.</summary>
    public LlmAgentCompletionReason Reason { get { return _reason; } init { _reason = value; } }
    /// <summary>Gets the visible failure message, or <see langword="null" />.</summary>
    public string? Error { get { return _error; } init { _error = value; } }
    /// <summary>Gets the provider work identifier.</summary>
    public override string TurnId { get { return base.TurnId; } [param: AllowNull] init { base.TurnId = HostedEventFacts.Identity(value); } }
    /// <summary>Gets whether the failure was caused by prompt context size.</summary>
    public bool IsContextOverflow { get { return _isContextOverflow; } init { _isContextOverflow = value; } }

    /// <summary>Gets the preserved outcome of structured-output validation.</summary>
    public Taldenix.Inference.Common.LLM.LlmStructuredOutputValidation StructuredOutput { get { return _structuredOutput; } init { _structuredOutput = value; } }

    /// <summary>Gets the queue status projection derived from the terminal reason.</summary>
    public LlmAgentTurnStatus Status
    {
        // Status is computed on each read from Reason, never stored, so a with-expression that
        // changes Reason also changes Status.
        get
        {
            LlmAgentTurnStatus status;
            switch (Reason)
            {
                // A turn that stopped to request tools still counts as completed for queue status.
                case LlmAgentCompletionReason.Completed:
                case LlmAgentCompletionReason.ToolRequests: { status = LlmAgentTurnStatus.Completed; break; }
                case LlmAgentCompletionReason.Interruption: { status = LlmAgentTurnStatus.Interrupted; break; }
                // Unknown maps to its own status and is not folded into Failed.
                case LlmAgentCompletionReason.Unknown: { status = LlmAgentTurnStatus.Unknown; break; }
                // Every other reason, including values added to the enum later or undefined casts,
                // counts as Failed.
                default: { status = LlmAgentTurnStatus.Failed; break; }
            }

            return status;
        }
    }

    /// <summary>Deconstructs the event into its identity, reason and error.</summary>
    public void Deconstruct(out string ThreadId, out string? TurnId, out LlmAgentCompletionReason Reason, out string? Error)
    {
        // This explicit Deconstruct returns TurnId under the base nullable type, matching the base
        // signature rather than the non-null override.
        ThreadId = this.ThreadId;
        TurnId = this.TurnId;
        Reason = this.Reason;
        Error = this.Error;
    }
}
