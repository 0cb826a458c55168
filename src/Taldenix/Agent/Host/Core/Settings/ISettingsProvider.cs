using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Settings;

/// <summary>
/// Surface for the host's settings services. <see cref="PrepareDefinitionsAsync"/>
/// is the boot-time write path: it validates and encrypts the definitions, then
/// hands back what the Taldenix SettingsService registration needs.
/// <see cref="ReadSectionsAsync"/> returns the current saved (and decrypted)
/// sections by group and project.
/// </summary>
public interface ISettingsProvider
{
    /// <summary>
    /// Validation and encryption happen before the prepared result is returned, so the registration
    /// only ever receives checked, encrypted definitions.
    /// </summary>
    Task<PreparedSettings> PrepareDefinitionsAsync(Taldenix.Agent.Sdk.PluginSettingsDefinition definition, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one entry per saved section, already decrypted, grouped by settings group and
    /// project.
    /// </summary>
    Task<IReadOnlyList<PreparedSettings>> ReadSectionsAsync(CancellationToken cancellationToken = default);
}
