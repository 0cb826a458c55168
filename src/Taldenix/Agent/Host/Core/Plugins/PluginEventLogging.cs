using Taldenix.Agent.Host.Core.Settings;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Keeps the two diagnostic levels the settings name in force: "plugins.event-log-level" for the
/// plugin and host event records, "diagnostics.log-level" for everything else. The logger is built
/// with <see cref="Configure"/> before the settings can be read; <see cref="StartAsync"/> then
/// applies the saved levels and follows their changes.
/// </summary>
public sealed class PluginEventLogging(CoreSettings settings, LoggingLevelSwitch eventLevel, ApplicationDiagnosticLevel applicationLevel)
{
    internal const string EventLevelKey = "plugins.event-log-level";
    internal const string ApplicationLevelKey = "diagnostics.log-level";

    /// <summary>The source contexts that plugin generations and host events write their records under.</summary>
    internal static readonly string[] EventSources = ["Taldenix.Agent.Host.Plugins.Events", "Taldenix.Agent.Host.Diagnostics"];

    private IChangeSubscription? subscription;

    /// <summary>Puts the event sources under the event level switch.</summary>
    public static LoggerConfiguration Configure(LoggerConfiguration configuration, LoggingLevelSwitch eventLevel)
    {
        foreach (string source in EventSources)
            configuration = configuration.MinimumLevel.Override(source, eventLevel);
        return configuration;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var values = await settings.GetAsync(cancellationToken).ConfigureAwait(false);
        Apply(EventLevelKey, values.Get<string>(EventLevelKey));
        Apply(ApplicationLevelKey, values.Get<string>(ApplicationLevelKey));
        subscription ??= await settings.SubscribeAsync((change, _) =>
        {
            if (change.Key is EventLevelKey or ApplicationLevelKey)
                Apply(change.Key, change.Cleared || change.Value is not { ValueKind: System.Text.Json.JsonValueKind.String } value ? null : value.GetString());
            return ValueTask.CompletedTask;
        }, cancellationToken).ConfigureAwait(false);
    }

    private void Apply(string key, string? text)
    {
        // An unknown or cleared level falls back to Information, the settings' default.
        LogEventLevel level = Enum.TryParse(text, ignoreCase: true, out LogEventLevel parsed) ? parsed : LogEventLevel.Information;
        (key == EventLevelKey ? eventLevel : applicationLevel.Switch).MinimumLevel = level;
    }
}
