using System.Text.Json;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>An opaque change object routed to a specific terminal handle.</summary>
/// <param name="HandleId">The terminal handle identifier.</param>
/// <param name="Change">The change payload.</param>
public sealed record HandleChange(Guid HandleId, JsonElement Change);
