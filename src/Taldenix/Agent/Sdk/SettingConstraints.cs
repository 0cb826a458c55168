using System.Collections.Generic;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;
/// <summary>
/// All bounds are optional; a null Minimum, Maximum or Step leaves that side unconstrained.
/// </summary>
public sealed record NumberConstraints(double? Minimum = null, double? Maximum = null, double? Step = null) : SettingConstraints;
public sealed record StringConstraints(int? MinimumLength = null, int? MaximumLength = null) : SettingConstraints;
/// Applies only to the StringList kind.
public sealed record ListConstraints(int? MinimumItems = null, int? MaximumItems = null) : SettingConstraints;
/// <summary>
/// Id identifies the option, while DisplayName and Description are text shown to the user.
/// </summary>
public sealed record SettingChoice(string Id, string DisplayName, string Description);
/// Applies only to the Choice kind.
public sealed record ChoiceConstraints(IReadOnlyList<SettingChoice> Options, int? MinimumItems = null, int? MaximumItems = null) : SettingConstraints;
/// Applies only to the Structured and StructuredList kinds.
public sealed record StructuredConstraints(JsonElement ItemSchema, string? KeyPattern = null, int? MaximumItems = null) : SettingConstraints
{
  /// <summary>
  /// Largest size in bytes allowed for a single structured item, 64 KiB.
  /// </summary>
  public const int MaximumItemBytes = 65536;
}
