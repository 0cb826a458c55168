/*
 * Collects everything one plugin generation registers during OnLoad under a single lock: core role
 * services, readiness, handoff and data-store participants, exports and a private service
 * provider. Each registration checks that the generation is not fenced, that the current
 * invocation is Startup, that registration is not sealed, and that the item has not already bound.
 * Role services must also match a manifest role and the host contract's type and version. Seal
 * checks that every advertised role has a live binding and that a readiness participant exists,
 * then publishes exports and private services against the plugin's load context, and
 * PreparePublication hands the role bindings on. CoreServiceRouter gives consumers handles that
 * take a call admission before leasing the published service, and it can close roles to new calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Plugin;
using DataStore = Taldenix.Agent.Host.Core.Plugins.PublishedCoreDataStore;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Public members accept registrations, and internal members bind imports, seal, publish or release
/// them.
/// </summary>
public sealed class CoreServiceRegistration
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginPublicationState publication;
    private readonly CoreServiceContracts contracts;
    private readonly ImmutableDictionary<string, PluginRoleDeclaration> declarations;
    private readonly PluginPrivateServices privateRegistry;
    private readonly PluginManifest manifest;
    private readonly ExportedServiceTable exports;
    /// <summary>
    /// Guards bindings, privateServices, sealedRegistration and the settable properties, and every
    /// method that reads or changes them takes it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds at most one binding per role id, because Register rejects a second one for the same
    /// role.
    /// </summary>
    private readonly Dictionary<string, PublishedCoreService> bindings =
        new(StringComparer.Ordinal);
    private PrivateServiceBinding? privateServices;
    /// <summary>
    /// Set once by Seal. After that every Register and Export method throws, and FindExport starts
    /// returning results.
    /// </summary>
    private bool sealedRegistration;

    internal CoreServiceRegistration(
        PluginManifest manifest,
        PluginGenerationLifetime generation,
        PluginPublicationState publication,
        CoreServiceContracts contracts,
        PluginPrivateServices privateRegistry)
    {
        this.generation = generation;
        this.privateRegistry = privateRegistry;
        this.publication = publication;
        this.contracts = contracts;
        // ToImmutableDictionary throws if the manifest lists the same role id twice, so duplicate
        // roles fail at construction.
        declarations = manifest.Roles.ToImmutableDictionary(
            role => role.Id,
            StringComparer.Ordinal);

        this.manifest = manifest;
        exports = new ExportedServiceTable(manifest, generation);
    }

    internal PluginManifest Manifest => manifest;
    /// <summary>
    /// True when the manifest advertises at least one role.
    /// </summary>
    internal bool ProvidesRoles => !declarations.IsEmpty;

    internal PublishedCoreReadiness? Readiness { get; private set; }
    internal PublishedCoreHandoff? Handoff { get; private set; }
    internal DataStore? DataStore { get; private set; }
    internal ExportedServiceImports? Imports { get; private set; }

    internal void BindImports(
        IEnumerable<(
            string PluginId,
            CoreServiceRegistration? Registration)> parents)
    {
        ArgumentNullException.ThrowIfNull(parents);
        // When no dependency declares services, nothing is bound and Imports stays null, so the
        // later Imports?.Close() calls do nothing.
        var hasServices = manifest.Dependencies.Any(
            dependency => !dependency.Services.IsEmpty);

        if (!hasServices)
        {
            return;
        }

        lock (gate)
        {
            // A second call that gets past the early return throws rather than replacing the
            // existing imports.
            if (Imports is not null)
            {
                throw new InvalidOperationException(
                    "Service imports bind once per generation.");
            }

            // Parents with a null registration are dropped. A repeated PluginId makes
            // ToImmutableDictionary throw.
            var registrations = parents
                .Where(parent => parent.Registration is not null)
                .ToImmutableDictionary(
                    parent => parent.PluginId,
                    parent => parent.Registration!,
                    StringComparer.Ordinal);

            Imports = new ExportedServiceImports(
                generation,
                manifest,
                registrations);
        }
    }

    public void Export<T>(string exportId, T service)
        where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exportId);
        ArgumentNullException.ThrowIfNull(service);

        lock (gate)
        {
            generation.ThrowIfFenced();

            // Exports are accepted only while OnLoad is running (the Startup invocation) and
            // before Seal.
            if (sealedRegistration ||
                generation.CurrentInvocationKind != PluginInvocationKind.Startup)
            {
                throw new InvalidOperationException(
                    "Services must be exported during OnLoad.");
            }

            exports.Add(exportId, service);
        }
    }

    internal ExportedService? FindExport(string exportId)
    {
        lock (gate)
        {
            // Returns null until Seal, so a lookup never sees a table the plugin is still adding
            // to.
            return sealedRegistration ? exports.Find(exportId) : null;
        }
    }

    public void Register<T>(string roleId, T service)
        where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        ArgumentNullException.ThrowIfNull(service);
        lock (gate)
        {
            generation.ThrowIfFenced();

            if (sealedRegistration ||
                generation.CurrentInvocationKind != PluginInvocationKind.Startup)
            {
                throw new InvalidOperationException(
                    "Core services must register during OnLoad.");
            }

            // Only roles the manifest advertises can be bound.
            if (!declarations.TryGetValue(roleId, out var declaration))
            {
                throw new ArgumentException(
                    "The role must be advertised by this plugin's manifest.",
                    nameof(roleId));
            }

            var contract = contracts.Get(roleId);

            // The check needs an exact type match, and T is inferred from the argument. For
            // example, Register("r", new Impl()) infers T = Impl, which fails against an interface
            // contract even though Impl implements it, so callers must name the interface as T.
            if (contract.ServiceType != typeof(T) ||
                contract.Version != declaration.ContractVersion)
            {
                throw new ArgumentException(
                    "The role interface and advertised version must match the host contract.",
                    nameof(roleId));
            }

            if (bindings.ContainsKey(roleId))
            {
                throw new Sdk.DuplicateRegistrationException(
                    "A core role binds once per generation.");
            }

            // The callback withdraws exactly this plugin id, generation id and role from the
            // publication state.
            var binding = new PluginBinding<T>(
                generation,
                service,
                publication,
                () => publication.WithdrawCoreService(
                    generation.PluginId,
                    generation.GenerationId,
                    roleId),
                true);
            bindings.Add(roleId, new PublishedCoreService<T>(
                contract,
                generation,
                binding));
        }
    }

    public void RegisterReadiness(
        Sdk.ICoreProviderReadiness participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        lock (gate)
        {
            generation.ThrowIfFenced();
            if (sealedRegistration ||
                generation.CurrentInvocationKind != PluginInvocationKind.Startup)
            { throw new InvalidOperationException("Core readiness must register during OnLoad."); }
            // Readiness is tied to advertised roles, so a plugin with none cannot register it.
            if (declarations.Count == 0)
            { throw new InvalidOperationException("Readiness requires advertised core roles."); }
            if (Readiness is not null)
            { throw new Sdk.DuplicateRegistrationException("Core readiness binds once per generation."); }
            Readiness = new PublishedCoreReadiness(
                generation,
                new PluginBinding<Sdk.ICoreProviderReadiness>(
                    generation, participant, publication, null, true),
                [.. declarations.Keys.Order(StringComparer.Ordinal)]);
        }
    }

    public void RegisterHandoff(Sdk.ICoreProviderHandoff participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        lock (gate)
        {
            generation.ThrowIfFenced();
            if (sealedRegistration ||
                generation.CurrentInvocationKind != PluginInvocationKind.Startup)
            { throw new InvalidOperationException("Core handoff must register during OnLoad."); }
            if (declarations.Count == 0)
            { throw new InvalidOperationException("Handoff requires advertised core roles."); }
            if (Handoff is not null)
            { throw new Sdk.DuplicateRegistrationException("Core handoff binds once per generation."); }
            Handoff = new PublishedCoreHandoff(
                generation,
                new PluginBinding<Sdk.ICoreProviderHandoff>(
                    generation, participant, publication, null, true),
                [.. declarations.Keys.Order(StringComparer.Ordinal)]);
        }
    }

    public void RegisterDataStore(Sdk.ICoreDataStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        lock (gate)
        {
            generation.ThrowIfFenced();
            if (sealedRegistration ||
                generation.CurrentInvocationKind != PluginInvocationKind.Startup)
            {
                throw new InvalidOperationException(
                    "Core data stores must register during OnLoad.");
            }

            if (declarations.Count == 0)
            {
                throw new InvalidOperationException(
                    "A data store requires advertised core roles.");
            }

            if (DataStore is not null)
            {
                throw new Sdk.DuplicateRegistrationException(
                    "A core data store binds once per generation.");
            }

            // Format and FormatVersion are read once here and stored with the binding.
            DataStore = new PublishedCoreDataStore(
                generation,
                new PluginBinding<Sdk.ICoreDataStore>(
                    generation,
                    store,
                    publication,
                    null,
                    true),
                [.. declarations.Keys.Order(StringComparer.Ordinal)],
                (store.Format, store.FormatVersion));
        }
    }

    public IServiceProvider RegisterPrivateServices(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        lock (gate)
        {
            generation.ThrowIfFenced();
            if (sealedRegistration ||
                generation.CurrentInvocationKind != PluginInvocationKind.Startup)
            {
                throw new InvalidOperationException(
                    "Private services must register during OnLoad.");
            }

            if (privateServices is not null)
            {
                throw new Sdk.DuplicateRegistrationException(
                    "Private services bind once per generation.");
            }

            // ValidateOnBuild makes this throw if any registered service cannot be constructed.
            // ValidateScopes rejects resolving scoped services from the root provider.
            var provider = services.BuildServiceProvider(new ServiceProviderOptions
            {
                ValidateOnBuild = true,
                ValidateScopes = true
            });
            // The provider is usable by the plugin at once but is recorded only here. Seal
            // publishes it to the private registry.
            privateServices = new PrivateServiceBinding(
                generation.PluginId,
                generation.GenerationId,
                provider);
            return provider;
        }
    }

    public void RunBeforeAdmission(
        Sdk.CoreReadinessContext context,
        Func<ValueTask> action)
    {
        PublishedCoreReadiness readiness;
        lock (gate)
        {
            // Readiness is only read under the lock, and SetAdmission runs after the lock is
            // released.
            readiness = Readiness ?? throw new InvalidOperationException(
                "Core readiness has not registered.");
        }

        readiness.SetAdmission(context, action);
    }

    public async Task RunWhenActivatedAsync(
        Sdk.CoreReadinessContext context,
        Func<ValueTask> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        PublishedCoreReadiness readiness;
        lock (gate)
        {
            readiness = Readiness ?? throw new InvalidOperationException(
                "Core readiness has not registered.");
        }

        await readiness.WaitForActivationAsync(context, cancellationToken)
            .ConfigureAwait(false);
        // The wait may finish just as cancellation is requested, so cancellation is checked again
        // before entering the generation.
        cancellationToken.ThrowIfCancellationRequested();
        // Failure to enter means the generation no longer admits invocations, and the error
        // carries the comma-joined role ids, e.g. "core.a,core.b".
        if (!generation.TryEnter(
            PluginInvocationKind.Handoff,
            out var invocation))
        {
            throw new CoreServiceUnavailableException(
                string.Join(",", context.Roles));
        }

        // The invocation is disposed whether the action completes or throws.
        using (invocation)
        {
            try { await action().ConfigureAwait(false); }
            catch (Exception exception)
            { generation.Record(LogEventLevel.Error, "Activation", "CoreServices", "Release", "Failed",
                invocation.Id, 0, exception);
                throw new CoreServiceInvocationException(
                    string.Join(",", context.Roles), exception);
            }
        }
    }

    internal void Seal(AgentPlugin entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        lock (gate)
        {
            generation.ThrowIfFenced();
            if (sealedRegistration)
            {
                throw new InvalidOperationException(
                    "Core service registration is already sealed.");
            }

            // The flag is set before the checks below, so a failed Seal still leaves registration
            // closed and cannot be retried.
            sealedRegistration = true;
            // Any generation that advertises roles must have registered a readiness participant by
            // now.
            if (declarations.Count > 0 && Readiness is null)
            { throw new InvalidOperationException("Core roles require a readiness participant."); }
            foreach (var role in declarations.Keys)
            {
                // A role fails if it was never registered or if its binding no longer reports
                // itself as registered.
                if (!bindings.TryGetValue(role, out var binding) ||
                    !binding.IsRegistered)
                {
                    throw new InvalidOperationException(
                        $"Advertised role '{role}' has no active service binding.");
                }
            }

            // Exports and private services are keyed by the load context of the assembly that
            // defines the entry's runtime type.
            var loadContext = AssemblyLoadContext.GetLoadContext(
                entry.GetType().Assembly) ?? throw new InvalidOperationException(
                    "The plugin entry has no load context.");
            // Imports close before the export table is sealed.
            Imports?.Close();
            exports.Seal(loadContext);

            var privateProvider = privateServices;
            if (privateProvider is not null)
            {
                // Nothing is published when the plugin never called RegisterPrivateServices.
                privateRegistry.Publish(loadContext, privateProvider);
            }
        }
    }

    internal async ValueTask ReleasePrivateServicesAsync()
    {
        // The binding is captured and imports and exports are cleared under the lock. Revoking and
        // the awaited dispose happen after the lock is released.
        PrivateServiceBinding? current;
        lock (gate)
        {
            current = privateServices;
            Imports?.Close();
            exports.Clear();
        }

        // Revoke may yield null, in which case there is nothing to dispose.
        var provider = current?.Revoke();
        if (provider is not null)
        {
            await provider.DisposeAsync().ConfigureAwait(false);
        }
    }

    internal ImmutableDictionary<string, PublishedCoreService> PreparePublication()
    {
        lock (gate)
        {
            generation.ThrowIfFenced();

            // A plugin without roles may publish unsealed. Its bindings are then necessarily
            // empty, because Register rejects undeclared roles.
            if (!sealedRegistration && declarations.Count > 0)
            {
                throw new InvalidOperationException(
                    "Core service registration has not been sealed after OnLoad.");
            }

            // Returns a copy, so later changes to bindings do not alter what is published.
            return bindings.ToImmutableDictionary(StringComparer.Ordinal);
        }
    }
}

/// <summary>
/// Untyped base so that bindings of different service types share one dictionary.
/// </summary>
internal abstract class PublishedCoreService(
    CoreServiceContract contract,
    PluginGenerationLifetime generation)
{
    internal CoreServiceContract Contract { get; } = contract;
    internal string PluginId => generation.PluginId;
    internal Guid GenerationId => generation.GenerationId;

    internal abstract bool IsRegistered { get; }
}

internal sealed class PublishedCoreService<T>(
    CoreServiceContract contract,
    PluginGenerationLifetime generation,
    PluginBinding<T> binding) : PublishedCoreService(contract, generation)
    where T : class
{
    internal PluginBinding<T> Binding { get; } = binding;

    /// <summary>
    /// Reports the underlying binding's state, which Seal checks for each advertised role.
    /// </summary>
    internal override bool IsRegistered => Binding.IsRegistered;
}

public sealed class CoreServiceRouter(
    CoreServiceContracts contracts,
    PluginPublicationState publication,
    PluginGenerationRegistry generations,
    PluginManagerRunState runState)
{
    /// <summary>
    /// Call tracker whose callback wakes the sessions readiness whenever the role set it receives
    /// contains "core.sessions".
    /// </summary>
    private readonly CoreServiceCalls calls = new(roles =>
    {
        if (roles.Contains("core.sessions"))
        { runState.WakeSessionsReadiness(); }
    });

    public CoreServiceHandle<T> Get<T>(string roleId)
        where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        var contract = contracts.Get(roleId);

        // Consumers must ask for exactly the contract's service type, the same rule Register
        // applies to providers.
        if (contract.ServiceType != typeof(T))
        {
            throw new ArgumentException(
                "The requested interface does not match the host role contract.",
                nameof(roleId));
        }

        // The handle does no work now. Each acquisition goes through Acquire with the handle's
        // retained object.
        return new CoreServiceHandle<T>(
            roleId,
            retained => Acquire<T>(roleId, retained));
    }

    internal CoreServiceCalls.Fence Fence(
        IEnumerable<string> roleIds)
    {
        ArgumentNullException.ThrowIfNull(roleIds);
        // The role ids are materialised once and each is looked up in contracts first, so a
        // failing lookup stops the call before any role is closed.
        var roles = roleIds.ToArray();
        foreach (var role in roles)
        {
            contracts.Get(role);
        }

        return calls.Close(roles);
    }

    private PluginBinding<T>.Lease? Acquire<T>(
        string roleId,
        IDisposable retained)
        where T : class
    {
        // A null admission means the role is closed to new calls, so no lease is attempted.
        var admission = calls.TryEnter(roleId, retained);

        if (admission is null)
        {
            return null;
        }

        try
        {
            // A null lease means no usable service is currently published for the role, and the
            // finally block releases the admission.
            var lease = generations.AcquireCoreService<T>(publication, roleId);

            if (lease is null)
            {
                return null;
            }

            // Ownership of the admission passes to the lease. Clearing the local stops the finally
            // block from disposing it, while an exception from AcquireCoreService still leaves it
            // to be disposed there.
            lease.RetainAdmission(admission);
            admission = null;
            return lease;
        }
        finally
        {
            admission?.Dispose();
        }
    }
}
