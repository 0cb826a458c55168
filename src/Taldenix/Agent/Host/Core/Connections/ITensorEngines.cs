using Taldenix.Agent.Host.Inference.Engine;
using Taldenix.Agent.Host.Inference.Engine.Remote;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Library;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.UI.Settings;
using Taldenix.Agent.Host.Ui;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Opens the composed Tensor engine for one settings row, whatever its implementation.</summary>
/// <remarks>
/// The well hands every setup request here rather than naming an engine: the implementation comes
/// from the row's own metadata, so a kind registered by another
/// extension is found here without anything in this plugin changing.
/// </remarks>
public interface ITensorEngines
{
    /// <summary>Gets the engine kinds a dropdown may offer, in registration order.</summary>
    /// <remarks>A kind contributed through <see cref="TensorEngineProviders"/> is listed once its
    /// extension declares the provider; registration without the
    /// declaration is not the contract.</remarks>
    IReadOnlyList<InferenceSetupDefinition> Kinds { get; }

    /// <summary>
    /// Creates one row's settings the way a host creates them at setup.
    /// </summary>
    /// <param name="implementationId">The engine kind being set up.</param>
    /// <param name="cancellationToken">Token that cancels the model file listing.</param>
    /// <returns>A fresh settings instance of the kind.</returns>
    /// <exception cref="InvalidOperationException">No engine kind has the requested identifier.</exception>
    Task<EngineSettings> CreateSettingsAsync(string implementationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a row's settings from what it recorded, for review in place.
    /// </summary>
    /// <param name="connectionId">The recorded connection whose setup is edited.</param>
    /// <param name="cancellationToken">Token that cancels the reads.</param>
    /// <returns>The row's recorded settings, whatever its kind.</returns>
    Task<EngineSettings> EditSettingsAsync(string connectionId, CancellationToken cancellationToken = default);

    /// <summary>Asks whether a Hugging Face token is on record; never returns its value.</summary>
    Task<bool> HasHuggingFaceTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>Records or removes the Hugging Face token the Tensor engines read.</summary>
    Task SetHuggingFaceTokenAsync(string? token, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the engine, fetches what the connection keeps, and closes it.
    /// </summary>
    /// <param name="notice">Awaits each row's installation notice before its open begins; see below.</param>
    /// <param name="cancellationToken">Token that cancels the setup.</param>
    /// <remarks>The notice is awaited per row rather than handed a block of notices up front,
    /// because the well sends its own overlay into the same eager installation and that resource
    /// is shared: a block would still have to be sent to run alongside the host's, so each row's
    /// notice is sent and dismissed before that row's open begins, and the well's own moves around
    /// within its installation to keep the two from reaching the client out of order.</remarks>
    Task PrepareAsync(string connectionId, Func<string, Task> notice, CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases a recorded connection before the host deletes it.
    /// </summary>
    /// <param name="connectionId">The connection key whose engine is released.</param>
    /// <param name="cancellationToken">Token that cancels the removal.</param>
    Task RemoveAsync(string connectionId, CancellationToken cancellationToken = default);
}
