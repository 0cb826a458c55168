/*
 * Holds one plugin handler for a generation until it is withdrawn, and hands out leases that pair
 * the handler with an admitted generation invocation. Acquire admits an invocation first and then
 * checks the handler under the gate, so a caller gets either a complete Lease or null. Withdraw
 * clears the handler and takes the withdrawal callback once, all inside a publication mutation. A
 * Lease can also carry a caller invocation and a service-call admission, and disposing it releases
 * them along with its own invocation.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginBinding<T> : IPluginRegistration where T : class
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginPublicationState publication;
    private readonly object gate = new();
    private T? handler;
    /// <summary>
    /// Swapped to null on withdrawal, so the callback runs at most once.
    /// </summary>
    private Action? withdrawn;

    internal PluginBinding(
        PluginGenerationLifetime generation,
        T handler,
        PluginPublicationState publication,
        Action withdrawn,
        bool generationOwnsRegistration = true)
    {
        this.generation = generation;
        this.publication = publication;
        this.handler = handler;
        this.withdrawn = withdrawn;
        if (generationOwnsRegistration)
        {
            // With the default true, the binding is handed to the generation's OwnSubscription as
            // soon as it is constructed.
            generation.OwnSubscription(this);
        }
    }

    internal bool IsRegistered
    {
        get
        {
            lock (gate)
            {
                // Reports false once the generation is fenced, even if the handler was never
                // withdrawn.
                return !generation.IsFenced && handler is not null;
            }
        }
    }

    internal Lease? Acquire(PluginInvocationKind kind = PluginInvocationKind.Callback)
    {
        if (!generation.TryEnter(kind, out PluginGenerationLifetime.Invocation? invocation))
        {
            return null;
        }

        lock (gate)
        {
            if (handler is not null)
            {
                return new Lease(handler, invocation!, generation);
            }
        }

        // The handler was withdrawn after admission succeeded, so the invocation is released here
        // and not left open.
        invocation!.Dispose();
        return null;
    }

    public ValueTask DisposeAsync()
    {
        Withdraw();
        return ValueTask.CompletedTask;
    }

    internal void Withdraw()
    {
        using IDisposable _ = publication.BeginMutation();
        Action? action;
        lock (gate)
        {
            handler = null;
            action = withdrawn;
            withdrawn = null;
        }

        // Invoked outside the gate; a second Withdraw finds no action and only clears the
        // already-null handler.
        action?.Invoke();
    }

    internal sealed class Lease : IDisposable
    {
        private PluginGenerationLifetime.Invocation invocation;
        private readonly PluginGenerationLifetime generationValue;
        private T? handler;
        private PluginGenerationLifetime.Invocation? caller;
        private IDisposable? admission;

        public Lease(
            T handler,
            PluginGenerationLifetime.Invocation invocation,
            PluginGenerationLifetime generation)
        {
            this.invocation = invocation;
            generationValue = generation;
            this.handler = handler;
        }

        internal void RetainAdmission(IDisposable admission)
        {
            // Each lease owns at most one admission, so a second one is rejected.
            if (this.admission is not null)
            {
                throw new InvalidOperationException(
                    "The service call already owns admission.");
            }

            this.admission = admission;
        }

        internal IDisposable ExtendAdmission()
        {
            // Extending requires the retained admission to be a CoreServiceCalls.Call, and throws
            // when none has been retained.
            if (admission is not CoreServiceCalls.Call call)
            {
                throw new InvalidOperationException(
                    "Only a routed core service call can retain its admission.");
            }

            return call.Extend();
        }

        internal void RetainCaller(PluginGenerationLifetime.Invocation invocation)
        {
            if (caller is not null)
            {
                throw new InvalidOperationException(
                    "The service call already owns its caller admission.");
            }

            caller = invocation;
        }

        internal T Handler => handler ?? throw new ObjectDisposedException(nameof(Lease));
        internal Guid InvocationId => invocation.Id;
        internal CancellationToken Lifetime => generationValue.Lifetime;

        /// <summary>
        /// No caller, or a caller admitted for cleanup, yields CancellationToken.None, so the call
        /// is not cancelled through that caller's owner lifetime.
        /// </summary>
        internal CancellationToken CallerLifetime =>
            caller is null or { Kind: PluginInvocationKind.Cleanup }
                ? CancellationToken.None
                : caller.Owner.Lifetime;

        internal PluginGenerationLifetime Generation => generationValue;

        public void Dispose()
        {
            // Clearing the handler makes Handler throw ObjectDisposedException; caller and
            // admission are swapped out atomically so each is disposed at most once.
            handler = null;
            invocation.Dispose();
            Interlocked.Exchange(ref caller, null)?.Dispose();
            Interlocked.Exchange(ref admission, null)?.Dispose();
        }
    }
}
