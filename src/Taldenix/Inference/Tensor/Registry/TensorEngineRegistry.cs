/*
 * Indexes the registered tensor engine providers by implementation id and by inference task.
 * Construction rejects a null provider, a provider without a definition, a duplicate id or a
 * colliding model store key. All lookups are built once into frozen dictionaries, so later reads
 * do no filtering.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.Registry;

public sealed class TensorEngineRegistry
{
    private readonly FrozenDictionary<string, ITensorEngineProvider> _providers;
    private readonly FrozenDictionary<InferenceTask, IReadOnlyList<TensorEngineDefinition>> _byTask;

    public TensorEngineRegistry(IEnumerable<ITensorEngineProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        var providersById = new Dictionary<string, ITensorEngineProvider>(StringComparer.Ordinal);
        // Store keys are compared case-insensitively, unlike ids: engines "a" and "b" with store
        // keys "Models" and "models" collide. The stored id lets the error message name the engine
        // that registered the key first.
        var storeKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var definitions = new List<TensorEngineDefinition>();
        foreach (var provider in providers)
        {
            // A null provider also ends up here, because provider?.Definition evaluates to null
            // for it.
            var definition = provider?.Definition
                ?? throw new ArgumentException(
                    "Every registered Tensor engine provider requires a definition.",
                    nameof(providers));
            var id = definition.Setup.Implementation.Id;
            if (!providersById.TryAdd(id, provider!))
            {
                throw new ArgumentException(
                    $"Multiple Tensor engine providers are registered for implementation '{id}'.",
                    nameof(providers));
            }

            if (!storeKeys.TryAdd(definition.ModelStoreKey, id))
            {
                throw new ArgumentException(
                    $"Tensor engines '{storeKeys[definition.ModelStoreKey]}' and '{id}' use colliding model store keys.",
                    nameof(providers));
            }

            definitions.Add(definition);
        }

        // Definitions are sorted by DisplayOrder, with the ordinal id breaking ties: two engines
        // at order 1 named "b" and "a" are listed as "a", "b". The per-task lists keep this order.
        Definitions = Array.AsReadOnly(definitions
            .OrderBy(definition => definition.Setup.DisplayOrder)
            .ThenBy(definition => definition.Setup.Implementation.Id, StringComparer.Ordinal)
            .ToArray());
        _providers = providersById.ToFrozenDictionary(StringComparer.Ordinal);
        // Every InferenceTask value gets an entry, empty if no engine supports it, so
        // GetDefinitions throws only for values outside the enum.
        _byTask = Enum.GetValues<InferenceTask>().ToFrozenDictionary(
            task => task,
            task => (IReadOnlyList<TensorEngineDefinition>)Array.AsReadOnly(Definitions
                .Where(definition => definition.Setup.Implementation.Tasks.Contains(task))
                .ToArray()));
    }

    public IReadOnlyList<TensorEngineDefinition> Definitions { get; }

    public IReadOnlyList<TensorEngineDefinition> GetDefinitions(InferenceTask task)
    {
        if (!_byTask.TryGetValue(task, out var definitions))
            throw new ArgumentOutOfRangeException(nameof(task), task, "Unknown inference task.");
        return definitions;
    }

    public bool TryGetProvider(
        string implementationId,
        [NotNullWhen(true)] out ITensorEngineProvider? provider)
    {
        // The lookup is ordinal and case-sensitive, the same comparison used when checking ids for
        // duplicates.
        ArgumentNullException.ThrowIfNull(implementationId);
        return _providers.TryGetValue(implementationId, out provider);
    }
}
