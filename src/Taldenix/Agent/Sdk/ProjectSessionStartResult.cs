/*
 * Holds a started session's snapshot, optional prompt id and diagnostic.
 */
namespace Taldenix.Agent.Sdk;

public sealed record ProjectSessionStartResult(SessionSnapshot Session, Guid? PromptId, string? Diagnostic = null);
