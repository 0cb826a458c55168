/*
 * Base type for plugins: a PluginContext is attached once through Bind, and every virtual
 * lifecycle hook returns an already completed task, so a subclass overrides only the hooks it
 * needs. Context throws until binding has happened.
 */
namespace Taldenix.Agent.Plugin;

using Taldenix.Agent.Sdk;
using System;
using System.Threading;
using System.Threading.Tasks;

public abstract class AgentPlugin {
    private PluginContext? context;

    public PluginContext Context {
        get => context ?? throw new InvalidOperationException("The host has not bound this plugin's context.");
    }

    internal void Bind(PluginContext value) {
        ArgumentNullException.ThrowIfNull(value);

        // The atomic swap stores value only while the field is still null, so of two racing calls
        // exactly one wins and the other throws.
        if (Interlocked.CompareExchange(ref context, value, null) is not null) {
            throw new InvalidOperationException("A plugin instance can only be bound once.");
        }
    }

    public virtual ValueTask OnLoad(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public virtual ValueTask Start(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public virtual ValueTask OnResponseReceived(PluginResponse response, CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public virtual ValueTask OnShutdown(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public virtual ValueTask Stop(CancellationToken cancellationToken) => ValueTask.CompletedTask;
}
