namespace Taldenix.Agent.Host.Core.Plugins.Views;

/// <summary>
/// What a row's menu can do, bound to one candidate. The view presents
/// the row; these delegates do the work.
/// </summary>
public sealed record PluginRowActions(
    Action? OpenLog,
    Action OpenVersions,
    Func<Task> Turn,
    Action OpenDetails,
    Action OpenSettings);
