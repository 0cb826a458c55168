/*
 * Sends the Search service's log entries and newly seen engine failures to this plugin's logger.
 * The constructor starts two background loops: one forwards streamed log entries, mapping their
 * levels, and the other lists the engines once and again after each item from the change stream.
 * The loops share one cancellation source, which only disposal cancels. Disposal then awaits both
 * loops before releasing the source.
 */
namespace Taldenix.Agent.Plugins.Memory;

using Taldenix.Search.Client;
using Taldenix.Search.Contracts;
using Microsoft.Extensions.Logging;

/// <summary>Logs the local Search service and fresh engine failures to this plugin's log.</summary>
internal sealed class SearchServiceLog : IAsyncDisposable
{
	private readonly SearchClient client;
	private readonly ILogger logger;
	private readonly Task watching;
	private readonly Task forwarding;
	private Task? disposing;
	/// <summary>
	/// Both loops and each engine listing use this token, so cancelling it ends all of them.
	/// </summary>
	private readonly CancellationTokenSource lifetime = new();
	/// <summary>
	/// Failures already reported, so re-listing repeats nothing; a new failure text for the same
	/// engine kind is still logged.
	/// </summary>
	private readonly HashSet<(ProcessingEngineKind Kind, string Failure)> logged = [];

	internal SearchServiceLog(SearchClient client, ILogger logger)
	{
		this.client = client;
		this.logger = logger;
		this.forwarding = ForwardAsync();
		// Both loops run from here until disposal, so each instance must be disposed.
		this.watching = WatchAsync();
	}

	/// <inheritdoc />
	public ValueTask DisposeAsync()
	{
		// Later calls get the first call's stored task instead of cancelling and awaiting again.
		return new ValueTask(this.disposing ??= this.DisposeCoreAsync());
	}

	private async Task DisposeCoreAsync()
	{
		await this.lifetime.CancelAsync().ConfigureAwait(false);
		await this.watching.ConfigureAwait(false);
		await this.forwarding.ConfigureAwait(false);
		// Disposed only after both loops finish, since they still read its token.
		this.lifetime.Dispose();
	}

	/// <summary>Writes the local Search service's log entries to this plugin's log.</summary>
	private async Task ForwardAsync()
	{
		try
		{
			await foreach (var entry in this.client.WatchLogAsync(this.lifetime.Token).ConfigureAwait(false))
			{
				var level = Level(entry.Level);
				if (this.logger.IsEnabled(level))
				{
					// The formatter returns the message unchanged, so braces in service text are
					// not read as placeholders.
					this.logger.Log(level, ServiceLine, entry.Message, null, (message, _) => message);
				}
			}
		}
		catch (OperationCanceledException) when (this.lifetime.IsCancellationRequested)
		{
		}
	}

	/// <summary>
	/// Error and any unlisted value map to Error.
	/// </summary>
	private static LogLevel Level(SearchLogLevel level) => level switch
	{
		SearchLogLevel.Debug => LogLevel.Debug,
		SearchLogLevel.Information => LogLevel.Information,
		SearchLogLevel.Warning => LogLevel.Warning,
		_ => LogLevel.Error,
	};

	private async Task WatchAsync()
	{
		try
		{
			// The first listing reports failures that already exist without waiting for a change.
			await this.ReadAsync().ConfigureAwait(false);
			await foreach (var _ in this.client.WatchChangesAsync(this.lifetime.Token).ConfigureAwait(false))
			{
				await this.ReadAsync().ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) when (this.lifetime.IsCancellationRequested)
		{
		}
		catch (Exception exception) when (exception is IOException or InvalidOperationException)
		{
			WatchStopped(this.logger, exception);
		}
	}

	private async Task ReadAsync()
	{
		var reply = await this.client.ListEnginesAsync(this.lifetime.Token).ConfigureAwait(false);
		// A null Value counts as no engines.
		foreach (var engine in reply.Value ?? [])
		{
			if (engine.Failure is { } failure && this.logged.Add((engine.Kind, failure)))
			{
				EngineFailed(this.logger, engine.Kind, failure, null);
			}
		}
	}

	private static readonly Action<ILogger, ProcessingEngineKind, string, Exception?> EngineFailed =
		LoggerMessage.Define<ProcessingEngineKind, string>(LogLevel.Error, new EventId(1, "SearchEngineFailed"), "The Search engine {Engine} failed: {Failure}");

	private static readonly Action<ILogger, Exception?> WatchStopped =
		LoggerMessage.Define(LogLevel.Error, new EventId(2, "SearchEngineWatchStopped"), "Memory stopped reading the Search engines' failures.");

	private static readonly EventId ServiceLine = new(3, "SearchServiceLog");
}
