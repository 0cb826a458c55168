/*
 * Gives a plugin generation a way to start helper processes through the host sandbox provider,
 * with each launch checked against that generation's fence and against the host scope that admits
 * it. Create hands out an Access bound to one generation. Its StartAsync snapshots the request and
 * may prepare a shared temporary store. It then gets admission from the scopes, derives the policy
 * through ForPlugin, starts the process and rechecks the scope's current policy before returning
 * the session. ForPlugin and HasHostInstallDrivers trim and resolve the drivers path the same way,
 * so a root that one adds is found by the other.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>Exposes plugin process access through the shared sandbox provider and host workspace scopes.</summary>
public sealed class PluginProcessAccessFactory
{
    private readonly ICommandSandboxProvider provider;
    private readonly HostScopes scopes;
    /// <summary>
    /// Read for the default temp location, the native drivers location and the plugin retirement
    /// timeout, all during StartAsync.
    /// </summary>
    private readonly CoreSettings settings;

    /// <summary>Creates an access factory over the host sandbox and scope providers.</summary>
    public PluginProcessAccessFactory(
        ICommandSandboxProvider provider,
        HostScopes scopes,
        CoreSettings settings)
    {
        this.provider = provider;
        this.scopes = scopes;
        this.settings = settings;
    }

    /// <summary>Gets the protected setting service used to resolve privileged runtime locations.</summary>
    internal CoreSettings Settings => settings;

    internal IProcessAccess Create(PluginGenerationLifetime generation)
    {
        ArgumentNullException.ThrowIfNull(generation);
        // A fenced generation is refused before any Access exists; StartAsync checks the fence
        // again at launch time.
        generation.ThrowIfFenced();
        return new Access(provider, scopes, settings, generation);
    }

    /// <summary>
    /// Returns the policy this plugin's processes run with. Every plugin but the build tool gets the scope
    /// policy unchanged; the build tool gets full access when build steps run at full access, and otherwise
    /// the scope policy with its drivers root added back.
    /// </summary>
    internal static ExecutionPolicy ForPlugin(
        ExecutionPolicy scope, string pluginId, bool buildStepsRunAtFullAccess,
        string? hostInstallDrivers = null)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // The id match is exact and ordinal, so any other id, including one differing only in
        // case, gets the scope policy back untouched.
        if (!string.Equals(pluginId, "taldenix.build-tool", StringComparison.Ordinal))
        {
            return scope;
        }

        if (buildStepsRunAtFullAccess)
        {
            // Writable roots are emptied and readable roots set to null, which leaves reads
            // unrestricted.
            return scope with
            {
                Mode = PermissionMode.FullAccess,
                SandboxLevel = CommandSandboxLevel.DangerFullAccess,
                WritableRoots = [],
                ReadableRoots = null,
            };
        }

        // What is added back is the drivers root and nothing else: it joins the writable roots, and the
        // readable roots when those are restricted.
        if (hostInstallDrivers is null || string.IsNullOrWhiteSpace(hostInstallDrivers) ||
            scope.SandboxLevel == CommandSandboxLevel.DangerFullAccess)
        {
            // There is nothing to add back when no drivers location is configured or the scope
            // already runs at full access.
            return scope;
        }

        // Trimming before resolving matches HasHostInstallDrivers, so the root added here is the
        // exact string that method later looks for.
        var driversRoot = ToolPaths.Real(hostInstallDrivers.Trim());
        // Mode and level are raised to read-write even when the scope was read-only. For example,
        // a scope with writable roots [] becomes one whose writable roots are [drivers root].
        return scope with
        {
            Mode = PermissionMode.ReadWrite,
            SandboxLevel = CommandSandboxLevel.WorkspaceWrite,
            WritableRoots = Roots(scope.WritableRoots, driversRoot),
            ReadableRoots = scope.ReadableRoots is { } readable ? Roots(readable, driversRoot) : null,
        };
    }

    /// <summary>
    /// True when the policy's writable roots hold the plugin's own drivers root.
    /// </summary>
    internal static bool HasHostInstallDrivers(ExecutionPolicy policy, string? hostInstallDrivers)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (hostInstallDrivers is null || string.IsNullOrWhiteSpace(hostInstallDrivers))
        {
            return false;
        }

        var driversRoot = ToolPaths.Real(hostInstallDrivers.Trim());
        // Exact ordinal match: a root spelled differently, for example with a trailing separator,
        // does not count.
        return policy.WritableRoots.Contains(driversRoot, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns the input list itself when the root is already present, so no duplicates appear. For
    /// example, ["/w"] plus "/d" gives ["/w", "/d"], while ["/w", "/d"] plus "/d" comes back
    /// unchanged.
    /// </summary>
    private static IReadOnlyList<string> Roots(IReadOnlyList<string> roots, string added) =>
        roots.Contains(added, StringComparer.Ordinal) ? roots : [.. roots, added];

    /// <summary>
    /// Holds one generation for its whole life, so every process it starts is owned by and fenced
    /// with that generation.
    /// </summary>
    private sealed class Access : IProcessAccess
    {
        private readonly ICommandSandboxProvider provider;
        private readonly HostScopes scopes;
        private readonly CoreSettings settings;
        private readonly PluginGenerationLifetime generation;

        public Access(
            ICommandSandboxProvider provider,
            HostScopes scopes,
            CoreSettings settings,
            PluginGenerationLifetime generation)
        {
            this.provider = provider;
            this.scopes = scopes;
            this.settings = settings;
            this.generation = generation;
        }

        /// <summary>
        /// Reported straight from the sandbox provider; this access adds no capability limits of
        /// its own.
        /// </summary>
        public ProcessCapabilities Capabilities => provider.ProcessCapabilities;

        /// <summary>
        /// Hands this access object to ProcessRuns.RunAsync rather than running the process
        /// separately here.
        /// </summary>
        public Task<ProcessRunResult> RunAsync(
            ProcessRunRequest request,
            CancellationToken cancellationToken = default) =>
            ProcessRuns.RunAsync(this, request, cancellationToken);

        public async Task<IProcessSession> StartAsync(
            ProcessStartRequest request,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.Arguments);
            // Every awaited call below uses operation.Token, not the caller's token. The operation
            // is disposed when the method exits, whether it returns or throws.
            using var operation = new PluginOwnedOperation(generation, cancellationToken);
            // Checked after the operation exists, so a generation fenced between Create and this
            // call is still refused.
            generation.ThrowIfFenced();
            // Defensive snapshot: a caller keeps the mutable collections they handed in.
            var snapshot = request with
            {
                Arguments = request.Arguments.ToImmutableArray(),
                Environment = request.Environment?.ToImmutableDictionary(StringComparer.Ordinal),
            };
            // A request that names a store but has no scope is rejected as well, since a null Kind
            // matches neither pattern.
            if (snapshot.SharedTemporaryStoreName is not null &&
                snapshot.Scope?.Kind is not (HostScopeKind.Session or HostScopeKind.Worker))
            {
                throw new ArgumentException(
                    "A shared temporary store requires a session or worker scope.", nameof(request));
            }

            // The I/O mode and retention pairing is validated before any storage is created or
            // admission is taken.
            ProcessOutputRetentionRule.Require(snapshot.IoMode, snapshot.OutputRetention, nameof(request));
            // The store is placed under the default temp location and keyed by plugin id and store
            // name; the null-forgiving operator assumes that location is always set.
            var temporaryStorage = snapshot.SharedTemporaryStoreName is null
                ? null
                : PluginTemporaryStore.Ensure(
                    (await settings.ReadDefaultTempLocationAsync(operation.Token).ConfigureAwait(false))!,
                    generation.PluginId,
                    snapshot.SharedTemporaryStoreName);

            // Only a scoped request takes an admission, and the plugin id goes with it only when a
            // temporary store was prepared.
            IProcessStartAdmission? admission = snapshot.Scope is null
                ? null
                : await scopes.BeginProcessStartAsync(
                    snapshot.Scope,
                    operation.Token,
                    temporaryStorage is null ? null : generation.PluginId,
                    temporaryStorage).ConfigureAwait(false);
            try
            {
                // Where build drivers come from is protected host state too: a forged settings file
                // must not point them at an attacker path.
                var hostInstallDrivers = snapshot.HostInstall
                    ? await settings.ReadNativeDriversLocationAsync(operation.Token).ConfigureAwait(false)
                    : null;
                // An unscoped launch gets a full-access policy with no roots; a scoped one starts
                // from the admitted scope policy.
                var policy = admission is null
                    ? ExecutionPolicyResolver.Resolve(PermissionMode.FullAccess, [], null, null, null)
                    : ForPlugin(admission.Policy, generation.PluginId,
                        provider.BuildStepsRunAtFullAccess, hostInstallDrivers);
                // Host-managed placement resolves physical paths, but comparison is not identity.
                // Recheck the resolved path immediately before delegating the owned workspace storage.
                if (temporaryStorage is not null)
                {
                    // Containment both ways means the store and the single managed writable root
                    // are the same path. Single() throws unless exactly one managed root exists.
                    var canonical = ToolPaths.Real(temporaryStorage);
                    if (!PathContainment.IsWithin(canonical, policy.ManagedWritableRoots.Single()) ||
                        !PathContainment.IsWithin(policy.ManagedWritableRoots.Single(), canonical))
                    {
                        throw new InvalidOperationException(
                            "The shared temporary store changed during process admission.");
                    }
                }

                // Session and worker scopes both attribute the process to a conversation with the
                // scope's id; any other kind, or no scope, leaves the launch owner null.
                var launchOwner = snapshot.Scope?.Kind switch
                {
                    HostScopeKind.Session => new ConversationOwner(snapshot.Scope.Id),
                    HostScopeKind.Worker => new ConversationOwner(snapshot.Scope.Id),
                    _ => null,
                };
                var owner = new ResourceOwner(generation.PluginId, generation.GenerationId, launchOwner, null);
                // This timeout is passed to the provider together with the owner that identifies
                // the plugin generation.
                var timeout = await settings.ReadPluginRetirementTimeoutAsync(operation.Token).ConfigureAwait(false);
                var managed = await provider.StartAsync(
                    new SandboxProcessRequest(
                        snapshot.Executable, snapshot.Arguments, snapshot.WorkingDirectory,
                        policy, snapshot.Environment, snapshot.IoMode, snapshot.InitialSize, snapshot.Scope)
                    {
                        OutputRetention = snapshot.OutputRetention,
                    },
                    owner,
                    timeout,
                    operation.Token).ConfigureAwait(false);
                // Binding ties the managed process to the generation before the scope recheck, so
                // a refused launch can be torn down through the session.
                var session = await PluginGenerationProcessSession.BindAsync(managed, generation)
                    .ConfigureAwait(false);
                try
                {
                    if (snapshot.Scope is { } scope)
                    {
                        // The current policy goes through ForPlugin with the same drivers
                        // location, so it is compared in the same shape as the policy used at
                        // launch.
                        var currentPolicy = PluginProcessAccessFactory.ForPlugin(
                            await admission!.ReadCurrentPolicyAsync(operation.Token).ConfigureAwait(false),
                            generation.PluginId,
                            provider.BuildStepsRunAtFullAccess,
                            hostInstallDrivers);
                        // Worker scopes skip this check; any other scope that narrowed while the
                        // process started causes the launch to be refused.
                        if (scope.Kind != HostScopeKind.Worker &&
                            !ExecutionPolicyResolver.Covers(currentPolicy, managed.Policy))
                        {
                            throw new InvalidOperationException(
                                "The process scope was restricted while the helper was starting.");
                        }
                    }

                    return session;
                }
                catch (Exception failure)
                {
                    // If cleanup also fails, both errors go up together; otherwise the original
                    // failure is rethrown with its stack intact.
                    try { await session.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception cleanup)
                    {
                        throw new AggregateException(
                            "The scoped launch was refused and helper cleanup failed.",
                            failure,
                            cleanup);
                    }
                    // The admission is still released by the outer finally after this rethrow.
                    throw;
                }
            }
            finally { admission?.Dispose(); }
        }
    }
}
