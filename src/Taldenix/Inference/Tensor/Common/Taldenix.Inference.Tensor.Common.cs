/*
 * Defines the import result and status records and a lease over a model pack, which maps artifact
 * roles to strings and runs its release callback once when disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Taldenix.Inference.Tensor.Common;

public sealed record TensorModelImportResult(TensorModelResolution Resolution);

public sealed class TensorModelPackLease : IAsyncDisposable
{
    private readonly object _gate = new();
    private Func<ValueTask>? _release;
    private Task? _releaseTask;

    internal TensorModelPackLease(
        TensorModelKey key,
        IReadOnlyDictionary<string, string> artifacts,
        Func<ValueTask> release)
    {
        Key = key;
        Artifacts = artifacts;
        _release = release;
    }

    public TensorModelKey Key { get; }
    public IReadOnlyDictionary<string, string> Artifacts { get; }

    /// <summary>
    /// Throws KeyNotFoundException, naming the pack key and role, when the role has no entry.
    /// </summary>
    public string GetRequiredArtifact(string role) =>
        Artifacts.TryGetValue(role, out var value)
            ? value
            : throw new KeyNotFoundException($"Model pack '{Key}' has no artifact role '{role}'.");

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Storing the task inside the lock means only the first disposal calls the callback;
            // later or concurrent calls await that same task, and get its fault if the callback
            // threw.
            return new ValueTask(_releaseTask ??= ReleaseAsync(_release!));
        }
    }

    private async Task ReleaseAsync(Func<ValueTask> release)
    {
        await release().ConfigureAwait(false);
        _release = null;
    }
}

public sealed record TensorModelPackStatus(
    TensorModelKey Key,
    TensorModelPackState State,
    string? Detail = null);
