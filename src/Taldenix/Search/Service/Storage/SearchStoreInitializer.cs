/*
 * Brings a PostgreSQL-backed store up to this build's schema and binds it to one store identity.
 * InitializeAsync compares the migrations this build knows with those already applied and rejects
 * a store recorded under another identity. It accepts a database migrated past this build only if
 * that database's recorded ReadableFrom migration is one this build knows. Missing migrations are
 * then applied, and the single store_identity row is created or updated inside a transaction.
 * Every failure is traced and rethrown.
 */
using System.Diagnostics;
using System.Text.Json;

using Taldenix.LocalServices;
using Taldenix.LocalServices.Contracts;
using Taldenix.Search.Contracts;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Taldenix.Search.Service.Storage;

/// <summary>
/// Creates or verifies the store identity and the forward-only PostgreSQL schema.
/// </summary>
public sealed class SearchStoreInitializer(IDbContextFactory<MemoryDbContext> contexts)
{
    /// <summary>
    /// Migration name stored in store_identity.ReadableFrom by a build that knows every applied
    /// migration; a build lacking later migrations can open the store only if it knows this name.
    /// </summary>
    internal const string ReadableFrom = "20261104184750_MemoryStorePostgreSql";

    public async Task InitializeAsync(Guid storeId, CancellationToken cancellationToken = default)
    {
        if (storeId == Guid.Empty)
        {
            throw new ArgumentException("A registered store identity is required.", nameof(storeId));
        }

        await using MemoryDbContext context = await contexts.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            string[] known = context.Database.GetMigrations().ToArray();
            string[] applied = (await context.Database.GetAppliedMigrationsAsync(cancellationToken)
                .ConfigureAwait(false)).ToArray();
            // With no applied migrations the database is treated as new, so its identity is not
            // checked.
            if (applied.Length > 0)
            {
                string? recorded = await RecordedStoreIdAsync(context, cancellationToken).ConfigureAwait(false);
                // A missing identity row passes here and is created further down with the given
                // id; ids are compared in the hyphenated "D" form, ignoring case.
                if (recorded is not null
                    && !string.Equals(recorded, storeId.ToString("D"), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ServiceProtocolException(ServiceErrorCode.UnsupportedStore);
                }
            }

            // True when the database holds migrations this build does not know, e.g. applied {A,
            // B, C} against known {A, B}.
            bool ahead = applied.Except(known, StringComparer.Ordinal).Any();
            if (ahead)
            {
                string? readable = await context.Database.SqlQueryRaw<string>(
                        "SELECT ReadableFrom AS \"Value\" FROM store_identity WHERE Singleton = 1")
                    .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
                // In that example the store opens only if its ReadableFrom is A or B.
                if (readable is null || !known.Contains(readable, StringComparer.Ordinal))
                {
                    throw Incompatible();
                }
            }

            // MigrateAsync runs only when some known migration is missing from the database; a
            // current database is left alone.
            if (known.Except(applied, StringComparer.Ordinal).Any())
            {
                await context.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            }

            // Reading and writing the identity row in one transaction makes its creation and
            // ReadableFrom update atomic.
            await using IDbContextTransaction transaction = await context.Database
                .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            StoreIdentityRow? identity = await context.Set<StoreIdentityRow>()
                .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            if (identity is null)
            {
                // New rows start at processing revision 1 with English as the only OCR language,
                // stored as a JSON array.
                identity = new StoreIdentityRow
                {
                    Singleton = 1,
                    StoreId = storeId.ToString("D"),
                    ProcessingRevision = 1,
                    OcrLanguages = JsonSerializer.Serialize(new[] { "en" }, SearchJson.Options)
                };
                context.Add(identity);
            }
            // When not ahead, this build stamps its own ReadableFrom; when ahead, the stored value
            // is kept but checked again against this build's migrations.
            if (!ahead)
            {
                identity.ReadableFrom = ReadableFrom;
            }
            else if (identity.ReadableFrom is null || !known.Contains(identity.ReadableFrom, StringComparer.Ordinal))
            {
                throw Incompatible();
            }
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The exception is rethrown unchanged, so callers still see the
            // ServiceProtocolException or database error.
            Trace.TraceError(
                "The Memory store could not be initialized or updated. {0}",
                exception);
            throw;
        }
    }

    /// <summary>
    /// Returns null when no identity row exists; SingleOrDefaultAsync throws if more than one row
    /// has Singleton = 1.
    /// </summary>
    private static async Task<string?> RecordedStoreIdAsync(MemoryDbContext context, CancellationToken cancellationToken)
    {
        return await context.Database.SqlQueryRaw<string>(
                "SELECT StoreId AS \"Value\" FROM store_identity WHERE Singleton = 1")
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Traces the cause and returns, not throws, an InternalError exception, so call sites write
    /// throw Incompatible(); the catch in InitializeAsync then traces the failure again.
    /// </summary>
    private static ServiceProtocolException Incompatible()
    {
        Trace.TraceError("The Memory store requires a compatible service package.");
        return new ServiceProtocolException(ServiceErrorCode.InternalError);
    }
}
