namespace Taldenix.Agent.Sdk;

/// <summary>Plugin-owned secrets.</summary>
public interface IPluginSecureStore
{
    /// <summary>Reads a secret.</summary>
    /// <param name="key">Plugin-scoped key.</param>
    /// <param name="cancellationToken">Host-provided cancellation.</param>
    ValueTask<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Saves a secret.</summary>
    /// <param name="key">Plugin-scoped key.</param>
    /// <param name="value">Secret bytes.</param>
    /// <param name="cancellationToken">Host-provided cancellation.</param>
    ValueTask SaveAsync(string key, ReadOnlyMemory<byte> value, CancellationToken cancellationToken = default);

    /// <summary>Deletes a secret.</summary>
    /// <param name="key">Plugin-scoped key.</param>
    /// <param name="cancellationToken">Host-provided cancellation.</param>
    ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default);
}
