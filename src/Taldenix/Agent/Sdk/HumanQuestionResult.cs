/*
 * Record holding a command status, optionally with a question snapshot and diagnostic text.
 */
namespace Taldenix.Agent.Sdk;

public sealed record HumanQuestionResult(
    ConversationCommandStatus Status,
    HumanQuestionSnapshot? Question = null,
    string? Diagnostic = null);
