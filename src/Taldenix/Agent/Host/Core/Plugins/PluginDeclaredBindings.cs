using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Serializes a plugin's declaration-only preparation: each manifest-declared ID binds to exactly one handler, independently of the others.
/// </summary>
/// <param name="declarations">The IDs this plugin's manifest declared.</param>
/// <param name="generation">The lifetime that bindings created here bind to.</param>
/// <param name="publication">The host's publication fence, supplied to each binding.</param>
/// <param name="withdrawn">Invoked with a declared ID when that ID's binding withdraws.</param>
internal sealed class PluginDeclaredBindings<T>(
    IEnumerable<string> declarations,
    PluginGenerationLifetime generation,
    PluginPublicationState publication,
    Action<string> withdrawn)
    where T : class
{
    /// <summary>
    /// Ordinal comparison means IDs that differ only by case are separate declarations.
    /// </summary>
    private readonly ImmutableHashSet<string> declarations =
        (declarations ?? throw new ArgumentNullException(nameof(declarations))).ToImmutableHashSet(StringComparer.Ordinal);

    private readonly Dictionary<string, PluginBinding<T>> bindings = new(StringComparer.Ordinal);
    private readonly object gate = new();
    private bool prepared;

    /// <summary>
    /// Stages one declaration's handler. An undeclared ID, a second handler for an ID already bound in this generation, and any staging
    /// after preparation are all rejected.
    /// </summary>
    internal PluginBinding<T> Register(string id, T handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(handler);

        lock (gate)
        {
            // The fence check happens inside the lock, so it cannot interleave with preparation.
            generation.ThrowIfFenced();
            if (prepared)
            {
                throw new InvalidOperationException("Registration preparation is already complete.");
            }

            if (!declarations.Contains(id))
            {
                throw new ArgumentException("The ID must be declared by this plugin's manifest.", nameof(id));
            }

            // A binding that has since withdrawn still occupies its ID, so it cannot be
            // re-registered within this generation.
            if (bindings.ContainsKey(id))
            {
                throw new DuplicateRegistrationException(
                    "A declaration binds once per generation.");
            }

            // The withdrawal callback captures its own ID, so the owner learns which declaration
            // withdrew.
            var binding = new PluginBinding<T>(generation, handler, publication, () => withdrawn(id), true);
            bindings.Add(id, binding);
            return binding;
        }
    }

    /// <summary>
    /// Seals registration and freezes the per-ID snapshot. Every declared ID must have a registered binding.
    /// </summary>
    internal ImmutableDictionary<string, PluginBinding<T>> PreparePublication()
    {
        lock (gate)
        {
            generation.ThrowIfFenced();
            // A plugin that declares nothing passes this check and publishes an empty snapshot.
            foreach (string declaration in declarations)
            {
                // A binding that was staged but no longer reports itself as registered fails
                // preparation just as a missing one does.
                if (!bindings.TryGetValue(declaration, out PluginBinding<T>? binding) || !binding.IsRegistered)
                {
                    throw new InvalidOperationException($"Declaration '{declaration}' has no active binding.");
                }
            }

            // The flag is set only after every declaration passes the check; if preparation
            // throws, registration stays open and a later call may try again.
            prepared = true;
            return bindings.ToImmutableDictionary(StringComparer.Ordinal);
        }
    }
}
