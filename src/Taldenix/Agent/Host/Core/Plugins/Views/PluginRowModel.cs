/*
 * Immutable view data for one plugin row; HasError is true whenever at least one error is listed.
 */
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Plugins.Views;

public sealed record PluginRowModel(
    string PluginId,
    string Name,
    bool IsCore,
    bool Enabled,
    CandidateKey? ActiveVersion,
    ShownList<string> Errors,
    ShownList<PluginVersionModel> Versions,
    string Description,
    PluginChip Chip)
{
    public bool HasError => Errors.Count > 0;
}
