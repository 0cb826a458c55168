using Taldenix.Agent.Host.Core.Session;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Registers the durable default session store.
/// </summary>
public static class SqliteSessionStoreRegistration
{
	/// <summary>Registers EF Core over SQLite and the session-store service.</summary>
	public static IServiceCollection AddSqliteSessionStore(this IServiceCollection services, Action<SessionStoreOptions> configure)
	{
		ArgumentNullException.ThrowIfNull(services);
		ArgumentNullException.ThrowIfNull(configure);
		var options = new SessionStoreOptions();
		// The delegate runs once, here; every registered lambda captures this same instance.
		configure(options);
		services.AddSingleton(options);
		// TryAdd keeps an ownership registered earlier, so the options and the factory resolve a
		// single shared one.
		services.TryAddSingleton<SessionStoreOwnership>();
		services.AddSingleton(provider => ContextOptions(
			options,
			provider.GetRequiredService<SessionStoreOwnership>()));
		services.AddSingleton(provider => new SessionContextFactory(
			options,
			provider.GetRequiredService<SessionStoreOwnership>()));
		// The EF factory interface resolves to the same SessionContextFactory singleton rather
		// than to a second instance.
		services.AddSingleton<IDbContextFactory<AgentDbContext>>(provider =>
			provider.GetRequiredService<SessionContextFactory>());
		services.AddSingleton<ISessionStore, SqliteSessionStore>();
		return services;
	}

	/// <summary>Every short-lived database gets the configured durability and a busy timeout.</summary>
	internal static DbContextOptions<AgentDbContext> ContextOptions(
		SessionStoreOptions options,
		SessionStoreOwnership ownership)
	{
		// A blank location fails here rather than silently becoming a relative file path.
		if (string.IsNullOrWhiteSpace(options.Location))
		{
			throw new InvalidOperationException("The session store location must be resolved before the database opens.");
		}
		// Passes a one-element list and takes the single directory that comes back.
		var directory = ownership.AcquireDirectories([options.Location])[0];
		// The busy timeout is rounded up to whole seconds: 1.5 s becomes 2 and 0 stays 0.
		// Foreign-key enforcement is always on.
		return new DbContextOptionsBuilder<AgentDbContext>()
			.UseSqlite(ConnectionString(options, FileFor(directory)))
			.AddInterceptors(new DurabilityInterceptor(options.Durability), new SnapshotReleaseInterceptor())
			.Options;
	}

	/// <summary>The complete parsed connection string, including the host's busy timeout.</summary>
	internal static string ConnectionString(SessionStoreOptions options, string file) =>
		new SqliteConnectionStringBuilder
		{
			DataSource = file,
			DefaultTimeout = (int)Math.Ceiling(options.BusyTimeout.TotalSeconds),
			ForeignKeys = true,
		}.ConnectionString;

	/// <summary>
	/// Joins the file name to the directory, for example "data" gives "data/agent-ds.sqlite3" on
	/// Unix. A blank location gives the bare file name.
	/// </summary>
	internal static string FileFor(string location) =>
		string.IsNullOrWhiteSpace(location)
			? "agent-ds.sqlite3"
			: Path.Combine(location, "agent-ds.sqlite3");

	/// <summary>
	/// Stateless apart from the durability value, so one instance serves every connection that uses
	/// these options.
	/// </summary>
	private sealed class DurabilityInterceptor(SessionDurability durability) : DbConnectionInterceptor
	{
		/// <summary>
		/// Safe maps to FULL; every other durability value maps to NORMAL.
		/// </summary>
		private string Pragma =>
			durability == SessionDurability.Safe ? "PRAGMA synchronous=FULL;" : "PRAGMA synchronous=NORMAL;";

		public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
		{
			Apply(connection);
			base.ConnectionOpened(connection, eventData);
		}

		public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData,
			CancellationToken cancellationToken = default)
		{
			Apply(connection);
			await base.ConnectionOpenedAsync(connection, eventData, cancellationToken).ConfigureAwait(false);
		}

		private void Apply(DbConnection connection)
		{
			// Connections of any other provider are left unchanged.
			if (connection is not SqliteConnection)
			{
				return;
			}
			using var command = connection.CreateCommand();
			command.CommandText = Pragma;
			command.ExecuteNonQuery();
		}
	}
}
