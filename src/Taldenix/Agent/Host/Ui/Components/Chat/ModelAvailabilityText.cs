/*
 * Turns a model choice's reported availability into text: a short state word, an optional inline
 * label, and a longer description. State sorts the availability into three buckets, and both Label
 * and Details branch on its result.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using System.Globalization;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

internal static class ModelAvailabilityText
{
    /// <summary>
    /// Any availability other than Available or Unavailable becomes "unknown".
    /// </summary>
    internal static string State(ModelChoice choice)
    {
        return choice.Availability == LlmModelAvailability.Available ? "available"
            : choice.Availability == LlmModelAvailability.Unavailable ? "unavailable"
            : "unknown";
    }

    /// <summary>
    /// Returns null when availability is unknown. A reason of " quota " gives "unavailable: quota".
    /// A blank reason gives just "unavailable".
    /// </summary>
    internal static string? Label(ModelChoice choice)
    {
        return State(choice) switch
        {
            "available" => "available",
            "unavailable" => string.IsNullOrWhiteSpace(choice.AvailabilityReason)
                ? "unavailable"
                : "unavailable: " + choice.AvailabilityReason.Trim(),
            _ => null,
        };
    }

    internal static string Details(ModelChoice choice)
    {
        var details = State(choice) switch
        {
            "available" => "The provider reports this model as available to this connection.",
            "unavailable" => "The provider reports this model as unavailable to this connection.",
            _ => "The provider has not reported whether this connection can use this model.",
        };
        // A reason is appended for any state, including available and unknown.
        if (!string.IsNullOrWhiteSpace(choice.AvailabilityReason))
        {
            details += " Reason: " + choice.AvailabilityReason.Trim() + ".";
        }
        if (choice.AvailabilityCheckedAt is { } checkedAt)
        {
            // Converted to local time and written in the current culture's short date and time
            // ("g") format.
            details += " Checked " + checkedAt.ToLocalTime().ToString("g",
                CultureInfo.CurrentCulture) + ".";
        }
        if (!string.IsNullOrWhiteSpace(choice.OwnedBy))
        {
            details += " Owned by " + choice.OwnedBy.Trim() + ".";
        }
        return details;
    }
}
