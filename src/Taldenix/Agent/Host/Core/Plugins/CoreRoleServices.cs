/*
 * Defines the host's fixed role contracts, checks plugin manifests against them, and gives
 * borrowed, typed access to a role's current implementation. CoreServiceContract accepts only a
 * role id, a major.minor version and a closed, noncollectible interface type. CoreServiceContracts
 * indexes those contracts by ordinal role id and turns any unknown role or version mismatch into a
 * preflight exception. CoreServiceHandle resolves a lease for each call through its injected
 * delegate and runs the callback under a token linked to the caller and to both lease lifetimes.
 * It records refusals and failures on the lease's generation and rethrows them as role-specific
 * exceptions, and a retention taken from one call can be passed back to the resolver on later
 * calls until it is disposed.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Serilog.Events;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A host-side role whose service contract is fixed by Core.</summary>
public sealed class CoreServiceContract
{
    public CoreServiceContract(string roleId, Version version, Type serviceType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(serviceType);
        // A version built as major.minor reports Build and Revision as -1. For example, new
        // Version(1, 2) passes, while new Version(1, 2, 0) is rejected because its Build is 0.
        if (version.Build != -1 || version.Revision != -1)
        {
            throw new ArgumentException("A role contract version is major.minor.", nameof(version));
        }

        // Rejects classes, types loaded into collectible contexts, and open generic types such as
        // an unbound IFoo<>.
        if (!serviceType.IsInterface || serviceType.IsCollectible || serviceType.ContainsGenericParameters)
        {
            throw new ArgumentException(
                "A role requires a closed, noncollectible interface contract.",
                nameof(serviceType));
        }

        this.RoleId = roleId;
        this.Version = version;
        this.ServiceType = serviceType;
    }

    public string RoleId { get; }
    public Version Version { get; }
    public Type ServiceType { get; }
}

/// <summary>Read-only registry of core service contracts.</summary>
public sealed class CoreServiceContracts
{
    /// <summary>
    /// Keys are compared ordinally, so role ids must match exactly, including case.
    /// </summary>
    private readonly FrozenDictionary<string, CoreServiceContract> contracts;

    public CoreServiceContracts(IEnumerable<CoreServiceContract> contracts)
    {
        ArgumentNullException.ThrowIfNull(contracts);
        Dictionary<string, CoreServiceContract> values =
            new(StringComparer.Ordinal);
        foreach (CoreServiceContract contract in contracts)
        {
            // Add throws on a duplicate key, so two contracts for the same role make construction
            // fail.
            values.Add(contract.RoleId, contract);
        }

        this.contracts = values.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Stops at the first declared role that is unknown or has the wrong version. Both cases arrive
    /// as InvalidOperationException, one from Get and one from the explicit throw. Each is
    /// rewrapped as a single "core-role-contract" problem at sourceLocation.
    /// </summary>
    internal void Validate(PluginManifest manifest, string sourceLocation)
    {
        foreach (PluginRoleDeclaration role in manifest.Roles)
        {
            try
            {
                CoreServiceContract contract = this.Get(role.Id);
                // An exact match is required, with no compatibility range: a manifest declaring
                // 1.2 fails against a host contract of 1.3.
                if (contract.Version != role.ContractVersion)
                {
                    throw new InvalidOperationException(
                        $"Role '{role.Id}' does not match the host contract version.");
                }
            }
            catch (InvalidOperationException exception)
            {
                throw new PluginPreflightException(
                [
                    new PluginDiscoveryProblem(
                        sourceLocation,
                        "core-role-contract",
                        exception.Message),
                ]);
            }
        }
    }

    /// <summary>
    /// Throws instead of returning null, so Validate's catch handles a missing role the same way as
    /// a version mismatch.
    /// </summary>
    internal CoreServiceContract Get(string roleId)
    {
        if (!this.contracts.TryGetValue(roleId, out var contract))
        {
            throw new InvalidOperationException(
                $"The host has no core service contract for '{roleId}'.");
        }

        return contract;
    }
}

/// <summary>Borrowed, typed access to Core's current role replacement.</summary>
public sealed class CoreServiceHandle<T> where T : class
{
    /// <summary>
    /// Takes an optional retained admission and returns a lease, or null when no callable binding
    /// exists.
    /// </summary>
    private readonly Func<IDisposable?, PluginBinding<T>.Lease?> resolve;

    internal CoreServiceHandle(
        string roleId,
        Func<IDisposable?, PluginBinding<T>.Lease?> resolve)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(roleId);
        // Repeats the interface and noncollectible checks on T, because the generic constraint
        // only requires a reference type.
        if (!typeof(T).IsInterface || typeof(T).IsCollectible)
        {
            throw new InvalidOperationException(
                "Core service handles require a noncollectible interface contract.");
        }

        this.RoleId = roleId;
        this.resolve = resolve;
    }

    public string RoleId { get; }

    public async ValueTask<TResult> InvokeAsync<TResult>(
        Func<T, CancellationToken, ValueTask<TResult>> callback,
        CancellationToken cancellationToken = default)
    {
        // A one-shot call: no admission is passed in and none is kept, so nothing outlives the
        // lease disposed inside InvokeCoreAsync.
        var result = await this.InvokeCoreAsync(
            retained: null,
            retain: false,
            callback,
            cancellationToken).ConfigureAwait(false);
        return result.Result;
    }

    public async ValueTask InvokeAsync(
        Func<T, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // The void callback is adapted into a bool-returning one so both shapes share one path;
        // the true result is discarded.
        await this.InvokeAsync(
            Complete(callback),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Invokes the service and retains its admission for later use with
    /// <see cref="InvokeWithinAsync{TResult}"/>.
    /// </summary>
    public async ValueTask<(TResult Result, CoreServiceRetention Retention)> InvokeRetainingAsync<TResult>(
        Func<T, CancellationToken, ValueTask<TResult>> callback,
        CancellationToken cancellationToken = default)
    {
        // Because retain is true, a successful callback yields a non-null retention. The caller
        // owns it and must dispose it to release the extended admission.
        var (result, retention) = await this.InvokeCoreAsync(
            retained: null,
            retain: true,
            callback,
            cancellationToken).ConfigureAwait(false);
        return (result, retention!);
    }

    public async ValueTask<TResult> InvokeWithinAsync<TResult>(
        CoreServiceRetention retention,
        Func<T, CancellationToken, ValueTask<TResult>> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(retention);
        // A retention taken from another role's handle is rejected before anything is resolved.
        if (!string.Equals(retention.RoleId, this.RoleId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The retained admission belongs to another core role.",
                nameof(retention));
        }

        // Admission becomes null once the retention is disposed, so reusing a disposed retention
        // throws ObjectDisposedException.
        IDisposable admission = retention.Admission
            ?? throw new ObjectDisposedException(nameof(CoreServiceRetention));
        var result = await this.InvokeCoreAsync(
            admission,
            retain: false,
            callback,
            cancellationToken).ConfigureAwait(false);
        return result.Result;
    }

    public async ValueTask InvokeWithinAsync(
        CoreServiceRetention retention,
        Func<T, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        await this.InvokeWithinAsync(
            retention,
            Complete(callback),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the void callback and then returns true.
    /// </summary>
    private static Func<T, CancellationToken, ValueTask<bool>> Complete(
        Func<T, CancellationToken, ValueTask> callback) =>
        async (service, token) =>
        {
            await callback(service, token).ConfigureAwait(false);
            return true;
        };

    private async ValueTask<(TResult Result, CoreServiceRetention? Retention)> InvokeCoreAsync<TResult>(
        IDisposable? retained,
        bool retain,
        Func<T, CancellationToken, ValueTask<TResult>> callback,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // Checked before resolving, so an already canceled call never takes a lease.
        cancellationToken.ThrowIfCancellationRequested();
        using PluginBinding<T>.Lease? lease = this.resolve(retained);
        // A null lease means there is no binding, and this is reported before any callback runs.
        if (lease is null)
        {
            throw new CoreServiceUnavailableException(this.RoleId);
        }

        // Cancels when the caller's token, the lease lifetime or the lease's caller lifetime
        // fires. It is disposed together with the lease when the method exits.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            lease.Lifetime,
            lease.CallerLifetime);
        TResult result;
        try
        {
            // Catches a lifetime that ended between resolve and linking, so the callback never
            // starts on a lease that has already ended.
            linked.Token.ThrowIfCancellationRequested();
            result = await callback(lease.Handler, linked.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // Rethrows with the token that actually fired, checking the caller's token first, then
            // CallerLifetime, then Lifetime. A cancellation raised while the linked token is still
            // live fails the filter and is wrapped as a failure by the last catch.
            throw new OperationCanceledException(
                cancellationToken.IsCancellationRequested
                    ? cancellationToken
                    : lease.CallerLifetime.IsCancellationRequested
                        ? lease.CallerLifetime
                        : lease.Lifetime);
        }
        catch (CoreServiceUnavailableException exception)
            when (string.Equals(exception.RoleId, this.RoleId, StringComparison.Ordinal))
        {
            // Only an unavailable exception naming this same role counts as a refusal. One naming
            // another role falls through to the generic catch and is reported as a failure.
            lease.Generation.Record(
                LogEventLevel.Information,
                this.RoleId,
                "CoreServices",
                "Invoke",
                "Refused",
                lease.InvocationId,
                0,
                null);
            // A fresh exception is thrown, so the callee's stack is not carried to the caller.
            throw new CoreServiceUnavailableException(this.RoleId);
        }
        catch (CoreServiceRefusedException exception)
        {
            lease.Generation.Record(
                LogEventLevel.Information,
                this.RoleId,
                "CoreServices",
                "Invoke",
                "Refused",
                lease.InvocationId,
                0,
                null);
            // Any refusal keeps its message but is rethrown under this handle's role id.
            throw new CoreServiceRefusedException(this.RoleId, exception.Message);
        }
        catch (Exception exception)
        {
            // Every other exception is logged at Error with the exception attached. It is then
            // wrapped, so callers see only one of the role exception types.
            lease.Generation.Record(
                LogEventLevel.Error,
                this.RoleId,
                "CoreServices",
                "Invoke",
                "Failed",
                lease.InvocationId,
                0,
                exception);
            throw new CoreServiceInvocationException(this.RoleId, exception);
        }

        // The admission is extended only after the callback succeeds, because exceptions leave the
        // method first. The extension outlives the lease that is disposed on return.
        return (
            result,
            retain ? new CoreServiceRetention(this.RoleId, lease.ExtendAdmission()) : null);
    }
}

/// <summary>An explicit, releasable admission for core handoff drain</summary>
public sealed class CoreServiceRetention : IDisposable
{
    /// <summary>
    /// Set to null on disposal; readers see null once the retention has been released.
    /// </summary>
    private IDisposable? admission;

    internal CoreServiceRetention(string roleId, IDisposable admission)
    {
        this.RoleId = roleId;
        this.admission = admission;
    }

    public string RoleId { get; }
    /// <summary>
    /// A volatile read, so a disposal made on another thread is observed.
    /// </summary>
    internal IDisposable? Admission => Volatile.Read(ref this.admission);

    /// <summary>
    /// The exchange makes Dispose idempotent: only the first caller, even among concurrent ones,
    /// disposes the admission.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref this.admission, null)?.Dispose();
}

/// <summary>A typed service lookup found no callable binding</summary>
public sealed class CoreServiceUnavailableException(string roleId)
    : InvalidOperationException($"Core service role '{roleId}' is unavailable.")
{
    public string RoleId { get; } = roleId;
}

/// <summary>A role returned an explicit domain refusal</summary>
public sealed class CoreServiceRefusedException(string roleId, string message)
    : InvalidOperationException(message)
{
    public string RoleId { get; } = roleId;
}

/// <summary>A role failed without state being presented as a domain refusal</summary>
public sealed class CoreServiceInvocationException(
    string roleId,
    Exception innerException)
    : InvalidOperationException(
        $"Core service role '{roleId}' failed: {innerException.Message}",
        innerException)
{
    public string RoleId { get; } = roleId;
    /// <summary>
    /// The inner type name and stack are captured at construction. StackTrace is null if the inner
    /// exception was never thrown.
    /// </summary>
    public string? ErrorType { get; } = innerException.GetType().FullName;
    public string? ErrorStack { get; } = innerException.StackTrace;
}
