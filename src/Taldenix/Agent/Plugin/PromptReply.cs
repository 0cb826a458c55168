/*
 * Reply types for prompts: an abstract base with URL-action and yes/no confirmation variants.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public abstract record PromptReply;
public sealed record UrlActionReply(UrlPromptAction Action) : PromptReply;
public sealed record ConfirmReply(bool Confirmed) : PromptReply;
