/*
 * Prompt text with attachments; origin and input id default to null.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed record SessionPromptPart(
    string Text,
    IReadOnlyList<Attachment> Attachments,
    InputOrigin? Origin = null,
    Guid? InputId = null);
