/*
 * Declares a tool schema validator. One call checks a JSON schema definition, and the other tests
 * a JSON instance against it.
 */
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Core-internal tool input/output validation.
/// </summary>
public interface IPluginToolSchemaValidator
{
    void Validate(JsonElement definition, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports whether the instance matches as a bool.
    /// </summary>
    bool Evaluate(
        JsonElement definition,
        JsonElement instance,
        CancellationToken cancellationToken = default);
}
