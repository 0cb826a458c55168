/*
 * Manages the on-disk artifacts of service startup attempts. PrepareOutput writes an empty log in
 * the runtime directory and an identity record in its attempts subfolder. ObserveExit later marks
 * that identity as exited with its status, and Collect then deletes the artifacts of clean exits
 * and of older attempts that a newer failed attempt with the same build digest supersedes. Failure
 * summaries are written and read beside the log, and each is bound to one attempt and its output
 * path. A separate state file, keyed by an operation id, is published, read and cleared in
 * whichever directory is passed as root, and the path-based entry points hold the package catalog
 * lease while they touch these files.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.LocalServices.Contracts;

namespace Taldenix.LocalServices;

/// <summary>
/// Private startup artifacts and their exact attempt lifecycle.
/// </summary>
internal static partial class ServiceStartupFiles
{
    /// <summary>
    /// Lives in whatever directory callers pass as root; ClearStateAsync passes the parent of the
    /// runtime directory.
    /// </summary>
    private const string StateFile = "startup-state.json";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; a missing required
    /// constructor parameter, a null in a non-nullable member or a repeated property all fail
    /// deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        AllowDuplicateProperties = false,
    };
    /// <summary>
    /// Copies the shared options and also rejects unknown properties, so an identity record with
    /// extra fields throws JsonException when read.
    /// </summary>
    private static readonly JsonSerializerOptions IdentityJson = new(Json)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// The N format has no hyphens, so an attempt's identity file is named differently from its log
    /// and summary, which use the hyphenated D format.
    /// </summary>
    private static string IdentityFile(Guid attempt) =>
        $"{attempt:N}.identity.json";

    private static string LogFile(Guid attempt) =>
        $"startup-{attempt:D}.log";

    /// <summary>
    /// Shares the startup-{id} stem with the log but ends in .json; Remove deletes the two
    /// together.
    /// </summary>
    private static string FailureFile(Guid attempt) =>
        $"startup-{attempt:D}.json";
    /// <summary>
    /// Returns the exact generated log path.
    /// </summary>
    internal static string OutputPath(string runtime, Guid attempt) =>
        Path.Combine(runtime, LogFile(attempt));
    /// <summary>
    /// Creates a fresh diagnostic-log publication identity under stable private storage.
    /// </summary>
    [SuppressMessage(
        "ReSharper.DPA",
        "DPA0007: Large number of DB operations",
        Justification = "The launch path inspects and creates several independent artifacts for one attempt."
    )]
    internal static string PrepareOutput(
        ServiceFileSystem files,
        ServiceRegistration registration,
        Guid attempt,
        string digest
    )
    {
        // The deadline bounds only the wait for the catalog lease; the lease then stays held until
        // this method returns.
        using var deadline = new CancellationTokenSource(ServiceProtocol.ConnectDeadline);
        using var cache = ServicePackageCache.OpenExisting(
            files,
            registration.PackageCachePath
        );
        using IServicePackageLease lease = cache.AcquireCatalogAsync(deadline.Token)
            .GetAwaiter()
            .GetResult();
        using ServiceDirectory? runtimeHandle = files.OpenPrivateDirectory(registration.RuntimePath);
        using ServiceDirectory? identityHandle = files.OpenPrivateDirectory(
            Path.Combine(registration.RuntimePath, "attempts")
        );
        // Stamps the attempt with the current UTC time, which Collect later uses to order attempts
        // that share a digest.
        string output = PrepareOutput(
            runtimeHandle!,
            identityHandle!,
            attempt,
            digest,
            DateTimeOffset.UtcNow
        );
        return output;
    }

    /// <summary>
    /// Publishes a fresh launch identity and bounded diagnostic log from a path-free owner handle.
    /// </summary>
    internal static string PrepareOutput(
        ServiceDirectory runtime,
        ServiceDirectory identities,
        Guid attempt,
        string digest,
        DateTimeOffset started
    )
    {
        // Refused before any file is written, so a rejected call leaves no artifacts behind.
        if (attempt == Guid.Empty)
        {
            throw new ArgumentException("A startup attempt is required.", nameof(attempt));
        }
        ServicePackageManifest.ValidateDigest(digest);
        // The log starts as a single newline and is published before the identity, so when this
        // method writes an identity, that attempt's log already exists.
        runtime.PublishPrivateFile(LogFile(attempt), "\n"u8, 4096);
        // ExitObserved starts false and NormalExit null; Collect ignores the attempt until
        // ObserveExit sets them.
        var identity = new Attempt(
            attempt,
            digest,
            started,
            false,
            null
        );
        identities.PublishPrivateFile(
            IdentityFile(attempt),
            JsonSerializer.SerializeToUtf8Bytes(identity, IdentityJson),
            4096
        );
        // Example: a runtime path of /run/svc gives /run/svc/startup-{attempt in D form}.log,
        // which is the same value WriteFailure and ReadFailure require in a summary's OutputPath.
        return OutputPath(runtime.Path, attempt);
    }

    /// <summary>
    /// Waits for an exit and reconciles the attempt diagnostics.
    /// </summary>
    [SuppressMessage(
        "ReSharper.DPA",
        "DPA0007: Large number of DB operations",
        Justification = "Exit observation and identity reconciliation are distinct filesystem boundaries."
    )]
    internal static async Task<ServiceProcessExit> ObserveExitAsync(
        ServiceFileSystem files,
        ServiceRegistration registration,
        Guid attempt,
        Task<ServiceProcessExit> completion
    )
    {
        // Awaited outside the try, so a faulted completion task propagates to the caller instead
        // of being traced.
        ServiceProcessExit exit = await completion.ConfigureAwait(false);
        try
        {
            using var deadline = new CancellationTokenSource(ServiceProtocol.ConnectDeadline);
            using var cache = ServicePackageCache.OpenExisting(
                files,
                registration.PackageCachePath
            );
            using var catalogLease = await cache.AcquireCatalogAsync(deadline.Token)
                .ConfigureAwait(false);
            using var runtime = files.OpenExistingPrivateDirectory(registration.RuntimePath);
            using var identities = files.OpenExistingPrivateDirectory(
                Path.Combine(registration.RuntimePath, "attempts")
            );
            // OpenExistingPrivateDirectory returns null for a missing directory; reconciliation is
            // then skipped and the exit is still returned.
            if (runtime is not null && identities is not null)
            {
                ObserveExit(
                    runtime,
                    identities,
                    attempt,
                    exit
                );
            }
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or JsonException
                or OperationCanceledException
        )
        {
            // Only a warning is traced and the exit is returned as usual, so these errors never
            // replace the process outcome.
            Trace.TraceWarning(
                "The ended service attempt's diagnostic files could not be reconciled."
            );
        }
        return exit;
    }

    /// <summary>
    /// Rewrites one attempt's identity with its exit status, then sweeps all attempts; a missing
    /// identity file ends the call without a sweep.
    /// </summary>
    internal static void ObserveExit(
        ServiceDirectory runtime,
        ServiceDirectory identities,
        Guid attempt,
        ServiceProcessExit exit
    )
    {
        Attempt? ending = ReadIdentity(identities, IdentityFile(attempt));
        if (ending is null)
        {
            return;
        }
        // Any nonzero exit code counts as abnormal, which keeps the attempt's files for Collect to
        // weigh.
        ending = ending with
        {
            ExitObserved = true,
            NormalExit = exit.ExitCode == 0,
        };
        identities.PublishPrivateFile(
            IdentityFile(attempt),
            JsonSerializer.SerializeToUtf8Bytes(ending, IdentityJson),
            4096
        );
        Collect(runtime, identities);
    }

    private static void Collect(
        ServiceDirectory runtime,
        ServiceDirectory identities
    )
    {
        // Holds the exited attempts that survive the first pass, each paired with a summary only
        // when that summary matches its digest.
        var observed = new List<(Attempt Identity, ServiceStartupFailure? Failure)>();
        foreach (string file in Directory.EnumerateFiles(
            identities.Path,
            "*.identity.json",
            SearchOption.TopDirectoryOnly
        ))
        {
            string fileName = Path.GetFileName(file);
            Attempt? identity = ReadIdentity(identities, fileName);
            // Attempts that are still running, or whose exit was never recorded, are left
            // untouched.
            if (identity is null || !identity.ExitObserved)
            {
                continue;
            }
            ServiceStartupFailure? failure = null;
            // A summary that fails to parse counts as absent, but an I/O or access error skips the
            // attempt entirely, so it is neither deleted nor grouped.
            try
            {
                failure = ReadFailure(runtime, identity.AttemptId);
            }
            catch (JsonException)
            {
                // A summary too damaged to parse is treated as absent.
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
            ) {
                continue;
            }
            // A summary written for a different build digest is discarded.
            if (!string.Equals(
                failure?.BuildDigest,
                identity.BuildDigest,
                StringComparison.Ordinal
            ))
            {
                failure = null;
            }
            // A clean exit with no matching summary has all three files deleted now; abnormal
            // exits, and clean exits that still left a summary, go on to grouping.
            if (identity.NormalExit == true && failure is null)
            {
                Remove(runtime, identities, identity);
            }
            else
            {
                observed.Add((identity, failure));
            }
        }
        // Within each digest, only the newest attempt can supersede the rest. Example: attempts A
        // at 10:00 and B at 10:05 share digest D, and B has a summary and its log still exists, so
        // A's files are removed and B's are kept. If B had no summary, both would stay.
        foreach (var group in observed.GroupBy(item => item.Identity.BuildDigest, StringComparer.Ordinal))
        {
            var ordered = group
                .OrderByDescending(static item => item.Identity.StartedUtc)
                .ThenByDescending(static item => item.Identity.AttemptId)
                .ToArray();
            var failed = ordered[0];
            if (failed.Failure is not null &&
                runtime.HasPrivateFile(LogFile(failed.Identity.AttemptId)))
            {
                foreach (var superseded in ordered.Skip(1))
                {
                    Remove(runtime, identities, superseded.Identity);
                }
            }
        }
    }

    /// <summary>
    /// The log and summary are deleted before the identity, so the identity file, which is how
    /// Collect finds an attempt, goes last.
    /// </summary>
    private static void Remove(
        ServiceDirectory runtime,
        ServiceDirectory identities,
        Attempt identity
    )
    {
        runtime.RemovePrivateFile(LogFile(identity.AttemptId));
        runtime.RemovePrivateFile(FailureFile(identity.AttemptId));
        identities.RemovePrivateFile(IdentityFile(identity.AttemptId));
    }

    /// <summary>
    /// Returns null when the file is absent. A present file that deserializes to null or lacks an
    /// id throws InvalidDataException, and otherwise its Value text is base64-decoded into the
    /// state bytes.
    /// </summary>
    internal static ServiceStartupState? ReadState(ServiceDirectory root)
    {
        byte[]? buffer = root.ReadPrivateFile(
            StateFile,
            4096
        );
        if (buffer is null)
        {
            return null;
        }
        var record = JsonSerializer.Deserialize<State>(buffer, Json)
            ?? throw new InvalidDataException("The startup input is missing.");
        if (record.Id == Guid.Empty)
        {
            throw new InvalidDataException("The startup input has no operation identity.");
        }
        return new ServiceStartupState(record.Id, Convert.FromBase64String(record.Value));
    }

    /// <summary>
    /// Stores the bytes as base64 text inside JSON, the inverse of ReadState.
    /// </summary>
    internal static void PublishState(ServiceDirectory root, ServiceStartupState state)
    {
        if (state.Id == Guid.Empty)
        {
            throw new ArgumentException("A startup operation is required.", nameof(state));
        }
        root.PublishPrivateFile(
            StateFile,
            JsonSerializer.SerializeToUtf8Bytes(
                new State(state.Id, Convert.ToBase64String(state.Value.Span)),
                Json
            ),
            4096
        );
    }

    /// <summary>
    /// Removes the file only when it belongs to this operation. Example: a stored id X with id Y
    /// leaves it in place, and an absent file gives null, which never equals id, so nothing is
    /// removed.
    /// </summary>
    internal static void ClearState(ServiceDirectory root, Guid id)
    {
        ServiceStartupState? state = ReadState(root);
        if (state?.Id == id)
        {
            root.RemovePrivateFile(StateFile);
        }
    }

    /// <summary>
    /// Removes the startup state of one operation while holding the package catalog lease.
    /// </summary>
    [SuppressMessage(
        "ReSharper.DPA",
        "DPA0007: Large number of DB operations",
        Justification = "The cache ownership boundary is distinct from the runtime path."
    )]
    internal static async Task ClearStateAsync(
        ServiceFileSystem files,
        string cachePath,
        string runtime,
        Guid id,
        CancellationToken token
    )
    {
        // The catalog lease is taken first and is held while the state is cleared.
        using var cache = ServicePackageCache.OpenExisting(files, cachePath);
        using var lease = await cache.AcquireCatalogAsync(token).ConfigureAwait(false);
        using ServiceDirectory installation = files.OpenExistingPrivateDirectory(
            Path.GetDirectoryName(runtime)!
        ) ?? throw new ServiceProtocolException(ServiceErrorCode.InternalError);
        // The state file is looked up in the runtime path's parent directory, not in the runtime
        // directory itself.
        ClearState(installation, id);
    }

    /// <summary>
    /// Publishes a startup failure summary into the runtime directory.
    /// </summary>
    [SuppressMessage(
        "ReSharper.DPA",
        "DPA0007: Large number of DB operations",
        Justification = "One opaque attempt is bound to its current temporary boot."
    )]
    internal static Task WriteFailureAsync(
        ServiceFileSystem files,
        ServiceStart start,
        ServiceStartupFailure failure,
        CancellationToken token
    )
    {
        // Runs synchronously, and the token is checked only once, before the directory is opened.
        token.ThrowIfCancellationRequested();
        using var handle = files.OpenExistingPrivateDirectory(start.RuntimePath)
            ?? throw new ServiceProtocolException(ServiceErrorCode.InternalError);
        WriteFailure(handle, start, failure);
        return Task.CompletedTask;
    }

    internal static void WriteFailure(
        ServiceDirectory directory,
        ServiceStart start,
        ServiceStartupFailure failure
    )
    {
        // The summary must name this attempt, its build digest and the exact log path that
        // OutputPath derives, and the handle must be the attempt's runtime directory; otherwise
        // nothing is written.
        if (start.AttemptId == Guid.Empty ||
            directory.Path != start.RuntimePath ||
            failure.AttemptId != start.AttemptId ||
            failure.BuildDigest != start.BuildDigest ||
            failure.OutputPath != OutputPath(start.RuntimePath, start.AttemptId))
        {
            throw new ArgumentException(
                "The startup summary does not match its attempt.",
                nameof(failure)
            );
        }
        // The digest format is checked after the matching checks and before anything is published.
        ServicePackageManifest.ValidateDigest(start.BuildDigest);
        directory.PublishPrivateFile(
            FailureFile(start.AttemptId),
            JsonSerializer.SerializeToUtf8Bytes(failure, Json),
            4096
        );
    }

    [SuppressMessage(
        "ReSharper.DPA",
        "DPA0007: Large number of DB operations",
        Justification = "One opaque attempt is bound to its current temporary boot."
    )]
    internal static Task<ServiceStartupFailure?> ReadFailureAsync(
        ServiceFileSystem files,
        string runtime,
        Guid attempt,
        CancellationToken token
    )
    {
        token.ThrowIfCancellationRequested();
        using var handle = files.OpenExistingPrivateDirectory(runtime);
        // A missing runtime directory yields null rather than an exception.
        return Task.FromResult(handle is null ? null : ReadFailure(handle, attempt));
    }

    private static ServiceStartupFailure? ReadFailure(ServiceDirectory directory, Guid attempt)
    {
        byte[]? buffer = directory.ReadPrivateFile(
            FailureFile(attempt),
            4096
        );
        // An absent file yields null, and malformed content surfaces as JsonException.
        ServiceStartupFailure? failure = buffer is null
            ? null
            : JsonSerializer.Deserialize<ServiceStartupFailure>(buffer, Json);
        // A summary read from this directory must carry this attempt's id and the output path
        // derived for it here, or an exception is thrown.
        if (failure is not null &&
            (failure.AttemptId != attempt ||
             failure.OutputPath != OutputPath(directory.Path, attempt)))
        {
            throw new InvalidDataException(
                "The startup summary does not match its attempt."
            );
        }
        // Returns a record with its own array of the owner evidence, so callers do not share the
        // deserialized collection.
        return failure is null
            ? null
            : failure with { OwnerEvidence = failure.OwnerEvidence?.ToArray() };
    }

    private static Attempt? ReadIdentity(ServiceDirectory identities, string fileName)
    {
        byte[]? buffer = identities.ReadPrivateFile(fileName, 4096);
        // Uses the stricter identity options, so unknown fields in an identity file throw
        // JsonException.
        return buffer is null ? null : JsonSerializer.Deserialize<Attempt>(buffer, IdentityJson);
    }

    private sealed record State(Guid Id, string Value);

    /// <summary>
    /// The serialized identity record; NormalExit stays null until ObserveExit sets it from the
    /// exit code.
    /// </summary>
    private sealed record Attempt(
        Guid AttemptId,
        string BuildDigest,
        DateTimeOffset StartedUtc,
        bool ExitObserved,
        bool? NormalExit
    );
}
