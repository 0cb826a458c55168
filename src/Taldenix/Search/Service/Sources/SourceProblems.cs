/*
 * Keeps a set of problem reasons per source, keyed by kind, and writes to the store only the
 * reason whose key sorts first, and only when that reason changes. SetAsync updates the set under
 * a lock and runs writes one at a time through a semaphore; Drop forgets a source.
 */
namespace Taldenix.Search.Service.Sources;

internal sealed class SourceProblems
{
	private SourceWrites _writes;

	internal const string WatchKey = "watch";
	internal const string StoreKey = "store";

	private readonly object _gate;
	private readonly SemaphoreSlim _writing = new( 1, 1 );
	private readonly Dictionary<Guid, SortedDictionary<string, string>> _reasons;
	private readonly Dictionary<Guid, string> _shown;

	public SourceProblems( SourceWrites writes )
	{
		_writes = writes;
		_gate = new object();
		_reasons = new Dictionary<Guid, SortedDictionary<string, string>>();
		_shown = new Dictionary<Guid, string>();
	}

	internal async Task SetAsync( Guid sourceId, string key, string? reason, CancellationToken cancellationToken )
	{
		string? shown;
		// Calls run one at a time, so the store is written in the order the shown reasons were
		// chosen. The lock is released before the await, so the write runs outside it.
		await _writing.WaitAsync( cancellationToken ).ConfigureAwait( false );
		lock( _gate )
		{
			if( !_reasons.TryGetValue( sourceId, out var current ) )
			{
				_reasons[ sourceId ] = current = new SortedDictionary<string, string>( StringComparer.Ordinal );
			}

			if( reason == null )
			{
				current.Remove( key );
			}
			else
			{
				current[ key ] = reason;
			}

			// Ordinal order puts "store" before "watch", so a store reason is shown while both are
			// set; null means no problem.
			shown = current.Count == 0 ? null : current.First().Value;
			// An unchanged shown value skips the write, so the semaphore is released here.
			if( _shown.TryGetValue( sourceId, out var previous ) && previous == shown )
			{
				_writing.Release();
				return;
			}

			_shown[ sourceId ] = shown!;
		}

		try
		{
			await _writes.SetAvailabilityAsync( sourceId, shown, cancellationToken ).ConfigureAwait( false );
		}
		catch
		{
			lock( _gate )
			{
				// Forgetting the shown value makes the next call write again, even if it repeats.
				_shown.Remove( sourceId );
			}

			throw;
		}
		finally
		{
			_writing.Release();
		}
	}

	internal void Drop( Guid sourceId )
	{
		lock( _gate )
		{
			_reasons.Remove( sourceId );
			_shown.Remove( sourceId );
		}
	}
}
