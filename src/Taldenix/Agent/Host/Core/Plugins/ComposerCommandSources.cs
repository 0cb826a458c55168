/*
 * Keeps a case-insensitive registry that maps `/namespace` composer commands to plugin handlers,
 * and routes every call into those handlers. PluginComposer checks a namespace against the
 * plugin's manifest. Add then binds it under the shared gate and ties the registration to the
 * generation's subscriptions, and Registration.DisposeAsync undoes both. Catalog, completion and
 * invocation calls all go through CallAsync. It enters the generation, captures the handler under
 * the same gate, runs the work on the thread pool with a token linked to the generation lifetime,
 * and wraps failures in ComposerSourceException. Check validates every catalog before a caller
 * sees it.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Core.Plugins;

/// The composer namespaces plugins have registered - `/namespace` commands.
/// Nothing here names a provider; "which plugins offer commands" is whatever
/// registered here.
public sealed class ComposerCommandSources {
    /// <summary>
    /// Cap applied by CompleteAsync: a source that returns 150 values yields its first 100 with
    /// HasMore set to true.
    /// </summary>
    public const int MaximumCompletionValues = 100;
    /// <summary>
    /// Guards both the registrations dictionary and each Registration's handler field, so CallAsync
    /// and DisposeAsync cannot interleave their reads and writes of a handler.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Foo" and "foo" are the same namespace here, even though
    /// PluginComposer matches manifest declarations ordinally.
    /// </summary>
    private readonly Dictionary<string, Registration> registrations
        = new(StringComparer.OrdinalIgnoreCase);

    /// The available namespaces in a stable order.
    public IReadOnlyList<ComposerSourceDescription> List() {
        lock (gate) {
            // The snapshot is taken under the gate and sorted ordinally by NamespaceId, so the
            // order does not depend on dictionary enumeration.
            return [.. registrations.Values.Select(item => item.Description)
                .OrderBy(item => item.NamespaceId, StringComparer.Ordinal)];
        }
    }

    /// The current live registration for one namespace.
    public Registration Find(string namespaceId) {
        ArgumentNullException.ThrowIfNull(namespaceId);
        lock (gate) {
            // An unknown namespace yields null rather than throwing.
            return registrations.GetValueOrDefault(namespaceId);
        }
    }

    /// The single binding path. Plugins reach this through [PluginComposer]
    /// while their generation is admitting work.
    internal Registration Add(PluginGenerationLifetime generation, string displayName,
            string namespaceId, IComposerCommandSource handler) {
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(handler);
        // A fenced generation is rejected before any check or registry change happens.
        generation.ThrowIfFenced();
        if (ComposerNamespaces.IsBuiltIn(namespaceId)) {
            throw new InvalidOperationException("/" + namespaceId + " is a "
                + "built-in composer command.");
        }
        // The registration is built outside the lock; if a check below rejects it, the object is
        // simply dropped.
        var registration = new Registration(this, generation, new ComposerSourceDescription(
            namespaceId, generation.PluginId, displayName), handler);
        lock (gate) {
            if (registrations.TryGetValue(namespaceId, out var existing)) {
                // Same generation twice throws a duplicate error, and a different plugin throws an
                // ownership error; the same plugin with a different generation falls through and
                // overwrites.
                if (existing.GenerationId == generation.GenerationId) {
                    throw new DuplicateRegistrationException("A declaration "
                        + "binds once per generation.");
                }
                if (existing.Description.PluginId != generation.PluginId) {
                    throw new InvalidOperationException($"The composer namespace "
                        + $"{namespaceId} belongs to {existing.Description.DisplayName}.");
                }
            }
            // A newer generation may reuse its predecessor's namespace; that
            // predecessor was fenced before this replacement could be admitted.
            registrations[namespaceId] = registration;
        }
        // The entry is already visible in the registry at this point, so a generation that refuses
        // ownership must have the entry rolled back before the exception propagates.
        try {
            generation.OwnSubscription(registration);
        } catch (InvalidOperationException) {
            Remove(registration);
            throw;
        }
        generation.Record(LogEventLevel.Debug, "ComposerSource",
            nameof(ComposerCommandSources), "Register", "Added");
        return registration;
    }

    /// <summary>
    /// Removes only if the stored entry is this exact object, so disposing a replaced registration
    /// leaves its successor in place.
    /// </summary>
    private void Remove(Registration registration) {
        lock (gate) {
            if (registrations.TryGetValue(registration.Description.NamespaceId, out var current)
                    && ReferenceEquals(current, registration)) {
                registrations.Remove(registration.Description.NamespaceId);
            }
        }
    }

    /// <summary>
    /// Returns its input so callers can validate inline; every rejection is an
    /// InvalidDataException, which CallAsync reports as an invalid reply.
    /// </summary>
    internal static ComposerCatalog Check(ComposerCatalog catalog) {
        if (catalog == null) {
            throw new InvalidDataException("The source returned no catalog.");
        }
        if (string.IsNullOrWhiteSpace(catalog.Revision)) {
            throw new InvalidDataException("The catalog has no revision.");
        }
        if (catalog.Entries == null) {
            throw new InvalidDataException("The catalog has no entry list.");
        }
        var entryIds = new HashSet<string>(StringComparer.Ordinal);
        // Commands are keyed by their words joined with spaces, case-insensitively:
        // ["list","Items"] and ["LIST","items"] collide. Entries with no words all map to "", so
        // only one such entry passes.
        var commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in catalog.Entries) {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Id)) {
                throw new InvalidDataException("A catalog entry has no ID.");
            }
            if (!entryIds.Add(entry.Id)) {
                throw new InvalidDataException("The catalog repeats the entry ID "
                    + entry.Id + ".");
            }
            // An empty word list is allowed only when the entry has a text argument to take the
            // whole input.
            if (entry.Words == null || (entry.Words.Count == 0 && entry.TextArgument == null)
                    || entry.Words.Any(word => string.IsNullOrEmpty(word) || word.Any(char.IsWhiteSpace))) {
                throw new InvalidDataException("The entry " + entry.Id + " needs one "
                    + "or more words without white space, or a text argument.");
            }
            if (!commands.Add(string.Join(' ', entry.Words))) {
                throw new InvalidDataException("The catalog repeats the command "
                    + string.Join(' ', entry.Words) + ".");
            }
            if (entry.Arguments == null) {
                throw new InvalidDataException("The entry " + entry.Id + " has no "
                    + "argument list.");
            }
            // A text argument excludes every named argument, and its name must pass the same name
            // rule.
            if (entry.TextArgument is { } textArgument) {
                if (entry.Arguments.Count != 0) {
                    throw new InvalidDataException("The entry " + entry.Id
                        + " has a text argument and other arguments.");
                }
                if (!ValidArgumentName(textArgument.Name)) {
                    throw new InvalidDataException("The entry " + entry.Id
                        + " has a text argument without a valid name.");
                }
            }
            // Argument names must be unique within one entry, compared ordinally.
            var arguments = new HashSet<string>(StringComparer.Ordinal);
            foreach (var argument in entry.Arguments) {
                if (argument == null || !ValidArgumentName(argument.Name)) {
                    throw new InvalidDataException("The entry " + entry.Id
                        + " has an argument without a valid name.");
                }
                if (!arguments.Add(argument.Name)) {
                    throw new InvalidDataException($"The entry {entry.Id} repeats "
                        + $"the argument {argument.Name}.");
                }
            }
        }
        return catalog;
    }

    /// <summary>
    /// A name must be non-empty, with no white space and no '=': "key" passes, "key=value" and "my
    /// key" fail.
    /// </summary>
    private static bool ValidArgumentName(string name) => !string.IsNullOrEmpty(name)
        && name.All(character => !char.IsWhiteSpace(character) && character != '=');

    /// The host stamps the feature identity on a prompt's provenance rather
    /// than trusting an SDK author to populate it.
    internal static PreparedPrompt Stamp(PreparedPrompt prompt, string featureId) {
        // A prompt without provenance is returned unchanged; otherwise record copies replace only
        // the Feature field.
        var provenance = prompt.Provenance;
        return provenance == null
            ? prompt
            : prompt with { Provenance = provenance with { Feature = featureId } };
    }

    /// A live plugin-provided composer source: the catalog, completion and
    /// invocation provider for one namespace.
    public sealed class Registration : IPluginRegistration {
        private readonly ComposerCommandSources owner;
        private readonly PluginGenerationLifetime generation;
        /// <summary>
        /// Not readonly: DisposeAsync clears it under the owner's gate, and CallAsync then reports
        /// the namespace as no longer offered.
        /// </summary>
        private IComposerCommandSource handler;

        internal Registration(ComposerCommandSources owner, PluginGenerationLifetime generation,
                ComposerSourceDescription description, IComposerCommandSource handler) {
            this.owner = owner;
            this.generation = generation;
            Description = description;
            this.handler = handler;
        }

        /// Identity, for the discovery list.
        public ComposerSourceDescription Description { get; }

        internal Guid GenerationId => generation.GenerationId;

        /// Everything this source offers for the given scope, checked before
        /// it is returned.
        public Task<ComposerCatalog> GetCatalogAsync(ComposerScope scope,
                CancellationToken cancellationToken = default) {
            ArgumentNullException.ThrowIfNull(scope);
            // Check runs inside the delegate, so a malformed catalog surfaces as a wrapped
            // invalid-reply error.
            return CallAsync("Catalog", async (source, token) =>
                Check(await source.GetCatalogAsync(scope, token).ConfigureAwait(false)), cancellationToken);
        }

        /// Every value that now fits the entry at the given place in the text,
        /// capped at MaximumCompletionValues.
        public Task<ComposerCompletion> CompleteAsync(ComposerCompletionRequest request,
                CancellationToken cancellationToken = default) {
            ArgumentNullException.ThrowIfNull(request);
            return CallAsync("Complete", async (source, token) => {
                var raw = await source.CompleteAsync(request, token).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The source returned no completion.");
                // A null list or any null element rejects the whole completion.
                if (raw.Values == null || raw.Values.Any(value => value == null)) {
                    throw new InvalidDataException("The completion has a missing value.");
                }
                // A reply at or under the cap is returned as is, including whatever HasMore the
                // source set.
                return raw.Values.Count > MaximumCompletionValues
                    ? new ComposerCompletion([.. raw.Values.Take(
                        MaximumCompletionValues)], HasMore: true)
                    : raw;
            }, cancellationToken);
        }

        /// Validates and runs a structured command owned by this plugin. The
        /// host stamps the plugin identity on a returned prompt.
        public Task<ComposerInvocationResult> InvokeAsync(ComposerInvocation request,
                CancellationToken cancellationToken = default) {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Arguments);
            return CallAsync("Invoke", async (source, token) => {
                // The catalog is fetched again for the request's scope, so an entry that has
                // disappeared since discovery is refused before the handler runs.
                var catalog = Check(await source.GetCatalogAsync(request.Scope, token).ConfigureAwait(false));
                var entry = catalog.Entries.FirstOrDefault(item => item.Id == request.EntryId)
                    ?? throw new ComposerSourceException(Description.DisplayName + " no longer "
                        + "offers this command.");
                // Required named arguments must be non-empty, but "  " would pass. The text
                // argument check below uses IsNullOrWhiteSpace, so the same "  " fails there.
                var missing = entry.Arguments.FirstOrDefault(argument => argument.Required
                    && string.IsNullOrEmpty(request.Arguments.GetValueOrDefault(argument.Name)));
                if (missing != null) {
                    throw new ComposerSourceException("The argument " + missing.Name + " is required.");
                }
                if (entry.TextArgument is { } text && text.Required
                        && string.IsNullOrWhiteSpace(request.Arguments.GetValueOrDefault(text.Name))) {
                    throw new ComposerSourceException("The argument " + text.Name + " is required.");
                }
                // ComposerSourceExceptions thrown above skip the handler call and pass through
                // CallAsync unchanged and unlogged.
                var result = await source.InvokeAsync(request, token).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The source returned no invocation result.");
                var prompt = result.Prompt;
                // The plugin ID is what Stamp writes as the feature on the prompt's provenance.
                return prompt == null ? result
                    : result with { Prompt = Stamp(prompt, Description.PluginId) };
            }, cancellationToken);
        }

        /// Runs one source operation on a worker, against the handler captured
        /// while the generation admitted the call, and records its outcome.
        private async Task<T> CallAsync<T>(string operation, Func<IComposerCommandSource,
                CancellationToken, Task<T>> call, CancellationToken cancellationToken) {
            IComposerCommandSource current = null;
            PluginGenerationLifetime.Invocation invocation;
            // TryEnter and the handler read share the gate with DisposeAsync's clearing, so the
            // captured handler is either live or null.
            lock (owner.gate) {
                if (generation.TryEnter(PluginInvocationKind.Callback, out invocation)) {
                    current = handler;
                }
            }
            // A null invocation means the generation did not admit the call, so there is nothing
            // to dispose.
            if (invocation == null) {
                throw new ComposerSourceException(Description.DisplayName + " is not running.");
            }
            using (invocation) {
                // Admitted but without a handler means this registration was disposed; the
                // invocation is still released by the using block.
                if (current == null) {
                    throw new ComposerSourceException(Description.DisplayName
                        + " no longer offers /" + Description.NamespaceId + ".");
                }
                // Cancels when either the caller's token or the generation lifetime cancels.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, generation.Lifetime);
                var started = Stopwatch.GetTimestamp();
                try {
                    // Task.Run keeps handler work that runs synchronously off the caller's thread;
                    // if the token is already cancelled, the task never starts.
                    var result = await Task.Run(() => call(current, linked.Token), linked.Token).ConfigureAwait(false);
                    generation.Record(LogEventLevel.Verbose, "ComposerSource",
                        nameof(ComposerCommandSources), operation, "Completed",
                        invocation.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                    return result;
                } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                    throw;
                } catch (ComposerSourceException) {
                    throw;
                } catch (Exception exception) {
                    generation.Record(LogEventLevel.Error, "ComposerSource",
                        nameof(ComposerCommandSources), operation, "Failed",
                        invocation.Id, Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                        exception);
                    // The original exception is kept as the inner exception; only
                    // InvalidDataException gets the "invalid reply" wording.
                    throw new ComposerSourceException(exception is InvalidDataException
                        ? Description.DisplayName + " gave an invalid reply: " + exception.Message
                        : Description.DisplayName + " failed: " + exception.Message, exception);
                }
            }
        }

        public ValueTask DisposeAsync() {
            lock (owner.gate) {
                // Clearing first means any later CallAsync that takes the gate sees null, even
                // before the registry entry is removed.
                handler = null;
            }
            // Registry removal, then subscription release, then a debug record; nothing here
            // awaits, so a completed ValueTask is returned.
            owner.Remove(this);
            generation.ReleaseSubscription(this);
            generation.Record(LogEventLevel.Debug, "ComposerSource",
                nameof(ComposerCommandSources), "Detach", "Disposed");
            return ValueTask.CompletedTask;
        }
    }
}

/// The host-side composer binding. Command sources are callbacks into one
/// plugin; disposing or replacing its generation removes them.
public sealed class PluginComposer : IPluginComposer {
    private readonly ComposerCommandSources registry;
    private readonly PluginGenerationLifetime generation;
    private readonly string displayName;
    private readonly ImmutableArray<string> declared;

    /// Created with the plugin's installed generation; the namespaces the
    /// manifest declares are the only ones it may register.
    internal PluginComposer(ComposerCommandSources registry,
            PluginManifest manifest, PluginGenerationLifetime generation) {
        // Only the manifest is null-checked here; Add checks the generation when a source is
        // registered.
        ArgumentNullException.ThrowIfNull(manifest);
        this.registry = registry;
        this.generation = generation;
        displayName = manifest.Name;
        // A default ImmutableArray would throw on Contains, so it becomes empty, which means every
        // registration is refused.
        declared = manifest.ComposerNamespaces.IsDefault
            ? ImmutableArray<string>.Empty : manifest.ComposerNamespaces;
    }

    /// Registers a `/namespace` command source, which lists and offers
    /// values for `/namespace arguments`. The namespace must be listed in the
    /// manifest's composerNamespaces.
    public ValueTask<IPluginRegistration> RegisterSourceAsync(string namespaceId,
            IComposerCommandSource handler, CancellationToken cancellationToken = default) {
        ArgumentException.ThrowIfNullOrWhiteSpace(namespaceId);
        ArgumentNullException.ThrowIfNull(handler);
        cancellationToken.ThrowIfCancellationRequested();
        // Manifest matching is ordinal and case-sensitive, so the namespace must be spelled
        // exactly as declared.
        if (!declared.Contains(namespaceId, StringComparer.Ordinal)) {
            throw new InvalidOperationException("The manifest does not declare "
                + "the composer namespace " + namespaceId + ".");
        }
        // Registration completes synchronously; the token is only checked before the work starts.
        return ValueTask.FromResult<IPluginRegistration>(registry.Add(
            generation, displayName, namespaceId, handler));
    }
}

/// The initial context given to a discovered feature provider.
internal sealed record CoreInitialContext(CandidateKey Candidate, long Revision,
    Guid? SessionId = null, Guid? ExecutionContextId = null) {
    /// <summary>
    /// Defaults to an empty dictionary, so readers never see null unless an initializer sets it.
    /// </summary>
    internal ImmutableDictionary<string, JsonElement> RoleState { get; init; }
        = ImmutableDictionary<string, JsonElement>.Empty;
}
