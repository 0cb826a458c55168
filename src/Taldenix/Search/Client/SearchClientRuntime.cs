/*
 * Installs a locally hosted search service from a client package and coordinates a two-phase store
 * opening with it. The package is the folder holding this assembly or a given package directory.
 * Every entry point first reads service/manifest.json and registers the package's service/payload
 * folder through the platform, and connecting, stopping and probing then work against that
 * registration. PrepareStoreAsync may reuse a running service whose recorded commit already
 * matches the request. Otherwise it stops the service, inspects the stopped store, reinstalls with
 * the serialized request as startup state and begins the opening, returning an object whose
 * callbacks commit or abort it. Failures become SearchStoreOpeningException through
 * ResolveFailureAsync, which probes the stopped store again and may accept commit evidence carried
 * in the service's startup failure.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Taldenix.Search.Contracts;
using Taldenix.LocalServices;
using Taldenix.LocalServices.Platform.MacOS;
using ServiceProtocolException = Taldenix.LocalServices.ServiceProtocolException;

namespace Taldenix.Search.Client;

public static partial class SearchClientRuntime
{
    /// <summary>
    /// Picks the platform for the running OS and delegates to the internal overload.
    /// </summary>
    public static Task<SearchClient> ConnectAsync(
        ServiceFolders folders,
        CancellationToken cancellationToken = default,
        string? packageDirectory = null) =>
        ConnectAsync(CreatePlatform(), folders, cancellationToken, packageDirectory);

    /// <summary>
    /// Installing comes first because the registration it returns is what the client needs in order
    /// to connect.
    /// </summary>
    internal static async Task<SearchClient> ConnectAsync(
        IServicePlatform platform,
        ServiceFolders folders,
        CancellationToken cancellationToken,
        string? packageDirectory = null)
    {
        var registration = await InstallAsync(
            platform,
            folders,
            cancellationToken,
            packageDirectory: packageDirectory).ConfigureAwait(false);
        return await SearchClient.ConnectAsync(
            platform,
            registration,
            null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses a lookup that creates nothing when the folders do not allow creation.
    /// </summary>
    public static async Task StopServiceAsync(
        ServiceFolders folders,
        CancellationToken cancellationToken = default,
        string? packageDirectory = null)
    {
        var platform = CreatePlatform();
        ServiceRegistration registration;
        try
        {
            registration = await InstallAsync(
                platform,
                folders,
                cancellationToken,
                packageDirectory: packageDirectory).ConfigureAwait(false);
        }
        catch (ServiceProtocolException error) when (
            error.Code == Taldenix.LocalServices.Contracts.ServiceErrorCode.PackageInvalid &&
            !folders.CreateIfMissing)
        {
            return;
        }
        // The connector gets a no-op callback, because only its StopAsync is used here.
        await new ServiceConnector(platform, registration, _ => { })
            .StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With no explicit directory, the package is the folder that contains this assembly. An
    /// InvalidDataException is thrown when the assembly location yields no directory.
    /// </summary>
    private static async Task<(string Directory, ServicePackageManifest Manifest)> ReadPackageAsync(
        string? packageDirectory,
        CancellationToken token)
    {
        var directory = packageDirectory ?? Path.GetDirectoryName(typeof(SearchClientRuntime).Assembly.Location) ??
                        throw new InvalidDataException("The Search client package has no physical location.");
        var manifest = ServicePackageManifest.Parse(await File.ReadAllBytesAsync(
            Path.Combine(directory, "service", "manifest.json"),
            token).ConfigureAwait(false));
        return (directory, manifest);
    }

    /// <summary>
    /// The client's identity comes from assembly metadata, and the service's identity comes from
    /// the manifest digest. The registration the platform returns is copied with
    /// RequiredBuildDigest set to the manifest digest only when the folders allow creation, and to
    /// null otherwise. Later commit checks compare the service's reported digest against that
    /// value.
    /// </summary>
    private static async Task<ServiceRegistration> InstallAsync(
        IServicePlatform platform,
        ServiceFolders folders,
        CancellationToken cancellationToken,
        ServiceStartupState? startupState = null,
        Guid? startupStateToClear = null,
        string? packageDirectory = null)
    {
        var assembly = typeof(SearchClientRuntime).Assembly;
        var (directory, manifest) = await ReadPackageAsync(packageDirectory, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if the assembly carries two metadata attributes with the same key.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value, StringComparer.Ordinal);
        return await platform.InstallAsync(new ServicePackageInstallation(
            Taldenix.LocalServices.Contracts.ServiceFamily.Search,
            Require("Search.LayoutId"),
            Require("Search.ClientBuildDigest"),
            Path.Combine(directory, "service", "payload"),
            manifest,
            manifest.BuildDigest(),
            folders,
            SearchStoreIdentity.LegacyStoreId)
        {
            StartupState = startupState,
            StartupStateToClear = startupStateToClear,
        }, cancellationToken).ConfigureAwait(false) with
        {
            RequiredBuildDigest = folders.CreateIfMissing ? manifest.BuildDigest() : null
        };
        // Both required keys must exist and be non-blank, or the package is rejected with
        // InvalidDataException.
        string Require(string key) =>
            metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : throw new InvalidDataException($"The Search client package is missing {key}.");
    }

    /// <summary>
    /// Picks the platform for the running OS and delegates to the internal overload.
    /// </summary>
    public static Task<SearchStoreOpening> PrepareStoreAsync(
        ServiceFolders folders,
        SearchStoreOpenRequest request,
        CancellationToken cancellationToken = default,
        string? packageDirectory = null) =>
        PrepareStoreAsync(CreatePlatform(), folders, request, cancellationToken, packageDirectory);

    /// <summary>
    /// Returns an opening that the caller must finish through its commit callback or undo through
    /// its abort callback. Any failure along the way is rethrown as the SearchStoreOpeningException
    /// built by ResolveFailureAsync.
    /// </summary>
    internal static async Task<SearchStoreOpening> PrepareStoreAsync(
        IServicePlatform platform,
        ServiceFolders folders,
        SearchStoreOpenRequest request,
        CancellationToken token,
        string? packageDirectory = null)
    {
        // Only a caller whose folders allow creation may prepare an opening.
        if (!folders.CreateIfMissing)
            throw new ArgumentException("A prepared opening requires the service owner.", nameof(folders));
        var reader = await ReadReaderAsync(token, packageDirectory).ConfigureAwait(false);
        // The validated reader schema travels with the request, and its build digest is what a
        // running service must report before it can be reused.
        request = request with { ReaderSchema = SearchStoreIdentity.ValidateReader(reader, null, null) };
        var readerDigest = reader.BuildDigest;
        ServiceRegistration? existing = null;
        try
        {
            // The lookup neither creates anything nor passes model files. A PackageInvalid error
            // leaves existing null, which sends the method down the uninitialized branch.
            existing = await InstallAsync(
                platform,
                folders with { CreateIfMissing = false, ModelFiles = null },
                token,
                packageDirectory: packageDirectory).ConfigureAwait(false);
        }
        catch (ServiceProtocolException error) when (error.Code == Taldenix.LocalServices.Contracts.ServiceErrorCode.PackageInvalid) { }
        SearchStoreEvidence before;
        if (existing is not null)
        {
            // A null result means no service answered, so the method goes straight to stopping and
            // probing the stopped store.
            var service = await SearchClient.TryConnectTransportAsync(
                platform,
                existing,
                token).ConfigureAwait(false);
            if (service is not null)
            {
                // Ownership of the transport passes to the returned opening only when published is
                // set; on every other path the finally block disposes it.
                var published = false;
                try
                {
                    try
                    {
                        if (service.ServiceBuildDigest != readerDigest)
                            throw SearchStoreIdentity.SchemaError();
                        // The warm probe carries the caller's expected store id and no earlier
                        // fingerprint.
                        var warm = BindObservation(await service.OpeningCallAsync<SearchStoreEvidence>(
                            "store.open.probe",
                            ProbeRequest(request, request.ExpectedStoreId, null),
                            token).ConfigureAwait(false), reader);
                        // The fast path needs no handoff, a recorded commit that matches the
                        // request, and a commit made by a service with this reader's digest. Its
                        // commit callback returns the stored receipt and its abort callback does
                        // nothing.
                        if (!request.HasHandoff &&
                            warm.RecordedCommit is { } receipt &&
                            Matches(receipt, request) &&
                            receipt.ServiceBuildDigest == readerDigest)
                        {
                            service.PublishCommittedOpening();
                            published = true;
                            return new SearchStoreOpening(
                                service,
                                warm,
                                receipt,
                                _ => Task.FromResult(receipt),
                                () => Task.CompletedTask,
                                cancellation => ResolveFailureAsync(platform, folders, request, warm.ImageFingerprint, null, cancellation, packageDirectory));
                        }
                    }
                    catch (Exception error) when (
                        error is ServiceProtocolException or IOException or JsonException) { }
                }
                finally
                {
                    if (!published)
                        await service.DisposeAsync().ConfigureAwait(false);
                }
            }
            // The store is inspected only after the service has stopped.
            await new ServiceConnector(platform, existing, _ => { })
                .StopAsync(token).ConfigureAwait(false);
            before = await ProbeStoppedAsync(
                platform,
                existing,
                ProbeRequest(request, request.ExpectedStoreId, null),
                token).ConfigureAwait(false);
        }
        else
        {
            // With no registration, the evidence is synthesized as Uninitialized, carrying only
            // the operation id.
            before = new SearchStoreEvidence(
                SearchStoreImageKind.Uninitialized,
                request.OperationId,
                null,
                null,
                null,
                null,
                null,
                null,
                null);
        }
        // Unknown evidence always conflicts. An uninitialized store also conflicts when the caller
        // named a store, for example an ExpectedStoreId set while no service is registered.
        if (before.Kind == SearchStoreImageKind.Unknown ||
            before.Kind == SearchStoreImageKind.Uninitialized && request.ExpectedStoreId.HasValue)
            throw new ServiceProtocolException(new Taldenix.LocalServices.Contracts.ServiceError(
                Taldenix.LocalServices.Contracts.ServiceErrorCode.Conflict,
                Guid.NewGuid(),
                "The selected Memory image could not be verified."));
        // An existing store's id is pinned when the caller gave none. The before fingerprint is
        // recorded so that later probes and failure resolution compare against it.
        request = request with
        {
            ExpectedStoreId = request.ExpectedStoreId ?? (before.Kind != SearchStoreImageKind.Uninitialized ? before.StoreId : null),
            BeforeImageFingerprint = before.ImageFingerprint,
        };

        ServiceRegistration registration;
        // The transport is tracked so the catch block can dispose it if a later step throws.
        SearchClient? connected = null;
        try
        {
            // Reinstalling with creation allowed passes the request, serialized with
            // SearchJson.Options and keyed by operation id, as startup state.
            registration = await InstallAsync(platform, folders, token,
                new ServiceStartupState(
                    request.OperationId,
                    JsonSerializer.SerializeToUtf8Bytes(request, SearchJson.Options)),
                packageDirectory: packageDirectory).ConfigureAwait(false);
            var bound = await SearchClient.ConnectTransportAsync(platform, registration, token).ConfigureAwait(false);
            connected = bound;
            // Begin may report the opening as already committed. In that case the receipt must
            // match the request, or the method conflicts.
            var committed = await bound.OpeningCallAsync<SearchStoreOpenReceipt>(
                "store.open.begin",
                request,
                token).ConfigureAwait(false);
            if (committed.Committed && !Matches(committed, request))
                throw new ServiceProtocolException(Taldenix.LocalServices.Contracts.ServiceErrorCode.Conflict);
            // Commit succeeds only when the receipt is committed, matches the request, and names
            // the digest the registration requires. Because creation is allowed here, that digest
            // is the manifest digest.
            async Task<SearchStoreOpenReceipt> Commit(CancellationToken cancellation)
            {
                try
                {
                    var receipt = await bound.OpeningCallAsync<SearchStoreOpenReceipt>(
                        "store.open.commit",
                        new SearchStoreOpenOperation(request.OperationId),
                        cancellation).ConfigureAwait(false);
                    if (!receipt.Committed || !Matches(receipt, request) ||
                        receipt.ServiceBuildDigest != registration.RequiredBuildDigest)
                        throw new ServiceProtocolException(Taldenix.LocalServices.Contracts.ServiceErrorCode.Conflict);
                    return receipt;
                }
                catch (Exception error) when (error is IOException or OperationCanceledException)
                {
                    var durable = await ProbeStoreOpeningAsync(
                        platform,
                        folders,
                        ProbeRequest(
                            request,
                            registration.StoreId,
                            request.BeforeImageFingerprint),
                        CancellationToken.None,
                        packageDirectory).ConfigureAwait(false);
                    if (durable.RecordedCommit is { } receipt &&
                        receipt.OperationId == request.OperationId &&
                        Matches(receipt, request))
                        return receipt;
                    throw;
                }
            }
            // Abort ignores IO and cancellation errors from the abort call. It then disposes the
            // transport, stops the service and clears this operation's startup state, all without
            // cancellation so cleanup runs to the end.
            var opening = new SearchStoreOpening(bound, before, committed.Committed ? committed : null, Commit, async () =>
            {
                try { await bound.OpeningCallAsync<JsonElement>(
                        "store.open.abort", new SearchStoreOpenOperation(request.OperationId), CancellationToken.None)
                    .ConfigureAwait(false); }
                catch (Exception error) when (error is IOException or OperationCanceledException) { }
                await bound.DisposeAsync().ConfigureAwait(false);
                await new ServiceConnector(platform, registration, _ => { })
                    .StopAsync(CancellationToken.None).ConfigureAwait(false);
                using var installation = platform.OpenInstallation(registration);
                await installation.ClearStartupStateAsync(
                    request.OperationId,
                    CancellationToken.None).ConfigureAwait(false);
            }, cancellation => ResolveFailureAsync(platform, folders, request, before.ImageFingerprint, null, cancellation, packageDirectory));
            // When begin has not committed, the opening stays unpublished until Commit runs.
            if (committed.Committed)
                bound.PublishCommittedOpening();
            return opening;
        }
        catch (Exception error)
        {
            // The failure is resolved before the transport is disposed, and the resolved exception
            // replaces the original one.
            var failure = await ResolveFailureAsync(
                platform,
                folders,
                request,
                before.ImageFingerprint,
                error,
                CancellationToken.None,
                packageDirectory).ConfigureAwait(false);
            if (connected is not null)
                await connected.DisposeAsync().ConfigureAwait(false);
            throw failure;
        }
    }

    /// <summary>
    /// Rereads the reader schema, looks up the registration without creating anything, stops the
    /// service and probes the stopped store against the before fingerprint. A
    /// ServiceProtocolException from the lookup is not caught here and propagates.
    /// </summary>
    internal static async Task<SearchStoreOpeningException> ResolveFailureAsync(
        IServicePlatform platform,
        ServiceFolders folders,
        SearchStoreOpenRequest request,
        string before,
        Exception? error,
        CancellationToken token,
        string? packageDirectory = null)
    {
        request = request with { ReaderSchema = await ReadReaderAsync(token, packageDirectory).ConfigureAwait(false) };
        SearchStoreEvidence observation;
        try
        {
            var registration = await InstallAsync(
                platform,
                folders with { CreateIfMissing = false, ModelFiles = null },
                token,
                packageDirectory: packageDirectory).ConfigureAwait(false);
            await new ServiceConnector(platform, registration, _ => { })
                .StopAsync(token).ConfigureAwait(false);
            observation = await ProbeStoppedAsync(
                platform,
                registration,
                ProbeRequest(request, request.ExpectedStoreId, before),
                token).ConfigureAwait(false);
        }
        catch (Exception probeError) when (
            probeError is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // IO, access and cancellation errors during resolution produce Unknown evidence
            // instead of escaping.
            observation = SearchStoreIdentity.Unknown(
                request.OperationId,
                "OpeningResolutionFailed",
                "The original Memory image could not be verified after opening failed.");
        }
        // Startup-failure evidence is considered only when the probe found no recorded commit.
        var startup = (error as ServiceProtocolException)?.StartupFailure;
        if (observation.RecordedCommit is null &&
            startup?.OwnerEvidence is { } evidence)
        {
            try
            {
                // The service's evidence is accepted only when its operation id, store id, the
                // expected store id and both reader digests all agree. When it is accepted, the
                // observation becomes Opened with the bound commit and structure.
                if (JsonSerializer.Deserialize<SearchStoreEvidence>(
                        evidence.Span,
                        SearchJson.Options) is { RecordedCommit: { StoreId: var recorded } commit, Structure: not null } durable &&
                    durable.OperationId == request.OperationId &&
                    durable.StoreId == recorded &&
                    (request.ExpectedStoreId is null || request.ExpectedStoreId == recorded) &&
                    durable.Structure.ReaderBuildDigest == startup.BuildDigest &&
                    startup.BuildDigest == request.ReaderSchema!.BuildDigest)
                {
                    var bound = BindObservation(durable, request.ReaderSchema!);
                    observation = observation with
                    {
                        Kind = SearchStoreImageKind.Opened,
                        StoreId = commit.StoreId,
                        RecordedCommit = bound.RecordedCommit,
                        Structure = bound.Structure,
                    };
                }
            }
            catch (Exception serviceEvidenceError) when (
                serviceEvidenceError is JsonException or ServiceProtocolException) { }
        }
        // The startup failure's code and message win over the observation's, and fixed defaults
        // fill any gap. The output path comes only from the startup failure.
        var reported = observation with
        {
            ErrorCode = startup?.ErrorCode ?? observation.ErrorCode ?? "OpeningFailed",
            Message = startup?.Message ?? observation.Message ??
                "The selected Memory store could not complete its opening.",
            OutputPath = startup?.OutputPath,
        };
        return new SearchStoreOpeningException(request, before, reported);
    }

    /// <summary>
    /// Picks the platform for the running OS and delegates to the internal overload.
    /// </summary>
    public static Task<SearchStoreEvidence> ProbeStoreOpeningAsync(
        ServiceFolders folders,
        SearchStoreProbeRequest request,
        CancellationToken cancellationToken = default,
        string? packageDirectory = null) =>
        ProbeStoreOpeningAsync(CreatePlatform(), folders, request, cancellationToken, packageDirectory);

    /// <summary>
    /// Asks a running service to probe the store, or inspects the stopped store when none answers.
    /// </summary>
    internal static async Task<SearchStoreEvidence> ProbeStoreOpeningAsync(
        IServicePlatform platform,
        ServiceFolders folders,
        SearchStoreProbeRequest request,
        CancellationToken token,
        string? packageDirectory = null)
    {
        // The reader schema is this client's package catalog, as PrepareStoreAsync reads it.
        request = request with { ReaderSchema = request.ReaderSchema ?? await ReadReaderAsync(token, packageDirectory).ConfigureAwait(false) };
        // The lookup creates nothing. A PackageInvalid error here is not caught and reaches the
        // caller.
        var registration = await InstallAsync(
            platform,
            folders with { CreateIfMissing = false, ModelFiles = null },
            token,
            packageDirectory: packageDirectory).ConfigureAwait(false);
        // When no service answers, the stopped store is inspected. Otherwise the running service
        // answers the probe, and the transport is disposed after that single call.
        var service = await SearchClient.TryConnectTransportAsync(platform, registration, token).ConfigureAwait(false);
        if (service is null)
            return await ProbeStoppedAsync(platform, registration, request, token).ConfigureAwait(false);
        await using (service.ConfigureAwait(false))
            return await service.OpeningCallAsync<SearchStoreEvidence>("store.open.probe", request, token).ConfigureAwait(false);
    }

    /// <summary>
    /// A null inspection means the owner still holds the store, which yields Unknown evidence with
    /// StoreInUse. Any inspection obtained is disposed in the finally block, even when reading or
    /// binding throws.
    /// </summary>
    private static async Task<SearchStoreEvidence> ProbeStoppedAsync(
        IServicePlatform platform,
        ServiceRegistration registration,
        SearchStoreProbeRequest request,
        CancellationToken token)
    {
        var inspection = await platform.TryInspectStoppedStoreAsync(registration, token).ConfigureAwait(false);
        try
        {
            if (inspection is null)
                return SearchStoreIdentity.Unknown(
                    request.OperationId,
                    "StoreInUse",
                    "The Memory owner has not released the store.");
            var path = inspection.StorePath;
            var readerId = await inspection.ReadStoreStateAsync(token).ConfigureAwait(false);
            return BindObservation(
                SearchStoreIdentity.Probe(
                    path,
                    readerId,
                    inspection.StoreId,
                    request),
                request.ReaderSchema);
        }
        finally
        {
            if (inspection is not null)
                await inspection.DisposeAsync();
        }
    }

    /// <summary>
    /// Reinstalls from the previous package directory, asks the platform to clear the failed
    /// opening's startup state, and then stops the service.
    /// </summary>
    public static async Task SelectRetainedServiceAsync(
        ServiceFolders folders,
        string previousPackageDirectory,
        Guid failedOpeningId,
        CancellationToken cancellationToken = default)
    {
        var platform = CreatePlatform();
        var registration = await InstallAsync(platform, folders, cancellationToken,
            packageDirectory: previousPackageDirectory,
            startupStateToClear: failedOpeningId).ConfigureAwait(false);
        await new ServiceConnector(platform, registration, _ => { })
            .StopAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// A recorded receipt must be valid, and Opened evidence must carry a structure. The observed
    /// reader schema is validated against this client's digest and known migrations. Applied
    /// migrations must be non-empty, with no null or empty id and no duplicates. For example,
    /// ["b","a"] becomes ["a","b"] and ["a","a"] throws.
    /// </summary>
    private static SearchStoreEvidence BindObservation(
        SearchStoreEvidence value,
        SearchStoreReaderSchema reader)
    {
        if (value.RecordedCommit is { } commit && !SearchStoreIdentity.ValidReceipt(commit))
            throw SearchStoreIdentity.SchemaError();
        if (value.Structure is not { } observed)
        {
            if (value.Kind == SearchStoreImageKind.Opened)
                throw SearchStoreIdentity.SchemaError();
            return value;
        }
        var bound = SearchStoreIdentity.ValidateReader(
            new SearchStoreReaderSchema(
                observed.Engine,
                observed.ReaderBuildDigest,
                observed.KnownMigrations),
            reader.BuildDigest,
            reader.KnownMigrations);
        if (observed.AppliedMigrations is not { Count: > 0 } ||
            observed.AppliedMigrations.Any(string.IsNullOrEmpty) ||
            observed.AppliedMigrations.Distinct(StringComparer.Ordinal).Count() !=
                observed.AppliedMigrations.Count)
            throw SearchStoreIdentity.SchemaError();
        return value with
        {
            Structure = new SearchStoreSchemaEvidence(
                bound.Engine,
                bound.BuildDigest,
                [.. observed.AppliedMigrations.Order(StringComparer.Ordinal).Select(
                    id => new string(id.AsSpan()))],
                bound.KnownMigrations,
                observed.ReadableFrom is null ? null : new string(observed.ReadableFrom.AsSpan())),
        };
    }

    /// <summary>
    /// Builds a probe that carries the whole open request and a freshly validated copy of its
    /// reader schema.
    /// </summary>
    private static SearchStoreProbeRequest ProbeRequest(
        SearchStoreOpenRequest request,
        Guid? expected,
        string? before) => new(request.OperationId, expected, before, request)
    {
        ReaderSchema = SearchStoreIdentity.ValidateReader(request.ReaderSchema, null, null),
    };

    /// <summary>
    /// IO, access and JSON errors while reading the package or its catalog all surface as the
    /// schema error.
    /// </summary>
    private static async Task<SearchStoreReaderSchema> ReadReaderAsync(CancellationToken token, string? packageDirectory = null)
    {
        try
        {
            var (directory, manifest) = await ReadPackageAsync(packageDirectory, token).ConfigureAwait(false);
            return await SearchStoreIdentity.ReadCatalogAsync(
                Path.Combine(directory, "service", "payload"),
                manifest,
                manifest.BuildDigest(),
                token).ConfigureAwait(false);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException)
        {
            throw SearchStoreIdentity.SchemaError();
        }
    }
    /// <summary>
    /// The store id is compared only when the request names one, and every owner field must be
    /// equal.
    /// </summary>
    private static bool Matches(SearchStoreOpenReceipt receipt, SearchStoreOpenRequest request) =>
        (!request.ExpectedStoreId.HasValue || receipt.StoreId == request.ExpectedStoreId) &&
        receipt.OwnerPluginId == request.OwnerPluginId &&
        receipt.OwnerVersion == request.OwnerVersion &&
        receipt.OwnerFingerprint == request.OwnerFingerprint;
    /// <summary>
    /// Linux gets its own platform, and any other OS uses the MacOS platform imported above.
    /// </summary>
    private static IServicePlatform CreatePlatform() =>
        OperatingSystem.IsLinux() ? new Taldenix.LocalServices.Platform.Linux.ServicePlatform() : new ServicePlatform();
}
