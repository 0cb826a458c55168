#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A provider's current UI state for a plugin to restore before its providers exist.
/// </summary>
/// <remarks>
/// Captured per role under a <c>views</c> member and handed back through <see cref="CoreReadinessContext"/>.
/// </remarks>
public abstract class ProviderViewState<TState> : IChangeNotifier
    where TState : class, new()
{
    private const string ViewsKey = "views";

    private readonly ChangeSignal changes;
    private readonly JsonTypeInfo<TState> json;
    private readonly object gate = new();
    private TState state = new();
    private bool suspended;

    /// <summary>
    /// Builds the view state over the JSON metadata for <typeparamref name="TState"/>.
    /// </summary>
    protected ProviderViewState(JsonTypeInfo<TState> json)
    {
        this.json = json;
        changes = new ChangeSignal(GetType().Name);
    }

    public TState State
    {
        get
        {
            lock (gate) return state;
        }
    }

    /// <summary>Applies a change and announces it. Ignored once the state has been captured, until <see cref="Resume"/>.</summary>
    public void Update(Func<TState, TState> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        bool changed;
        lock (gate)
        {
            if (suspended) return;
            var next = change(state);
            // Reference equality unless TState overrides Equals; an update that returns an equal
            // state sends no notification.
            changed = !EqualityComparer<TState>.Default.Equals(next, state);
            state = next;
        }
        // The signal is sent outside the lock so subscribers can read State without deadlocking
        // against this gate.
        if (changed) changes.Send();
    }

    /// <summary>
    /// Subscribes to changes of the state.
    /// </summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    public JsonElement Capture()
    {
        lock (gate)
        {
            // Capture freezes the state: later updates are dropped until Resume, so the captured
            // JSON stays what a later restore will see.
            suspended = true;
            return JsonSerializer.SerializeToElement(state, json);
        }
    }

    public ImmutableDictionary<string, JsonElement> CaptureFor(string roleId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        // Wraps the capture as {"views": ...} under the role id, the shape RestoreFrom reads back.
        var captured = JsonSerializer.SerializeToElement(
            new Dictionary<string, JsonElement> { [ViewsKey] = Capture() });
        return ImmutableDictionary<string, JsonElement>.Empty.Add(roleId, captured);
    }

    /// <summary>Reads this provider's own record back out of what a readiness captured for its plugin.</summary>
    public void RestoreFrom(CoreReadinessContext context, string roleId)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A missing role or a record without a views member leaves the current state untouched.
        if (context.RoleState.TryGetValue(roleId, out var own) && own.TryGetProperty(ViewsKey, out var views))
        {
            Restore(views);
        }
    }

    /// <summary>
    /// Accepts updates again after a capture.
    /// </summary>
    public void Resume()
    {
        lock (gate) suspended = false;
    }

    public void Restore(JsonElement captured)
    {
        // Deserialization runs before the lock, so malformed JSON or a JSON null throws without
        // changing the state.
        var restored = JsonSerializer.Deserialize(captured, json)
            ?? throw new JsonException($"The captured {typeof(TState).Name} is empty.");
        lock (gate)
        {
            // Restore ignores the suspended flag, so it replaces state even after a capture.
            state = restored;
        }
        // Always announces, even when the restored state equals the current one.
        changes.Send();
    }
}
