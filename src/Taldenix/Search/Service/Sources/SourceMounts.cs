/*
 * Records the mount point of each folder that sits on a different mount than its parent, starting
 * from a copied earlier map, then reports which recorded folders related to a root no longer
 * resolve on that mount point.
 */
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Sources;

internal sealed class SourceMounts
{
	private ISourceFileSystem _files;
	private readonly Dictionary<string, string> _observed;

	public SourceMounts( ISourceFileSystem files, IReadOnlyDictionary<string, string>? previous )
	{
		_files = files;
		_observed = previous == null
			? new Dictionary<string, string>( StringComparer.Ordinal )
			: new Dictionary<string, string>( previous, StringComparer.Ordinal );
	}

	internal void Observe( SourcePath path, SourcePath? parent )
	{
		// A folder with no parent counts as a mount boundary; deeper folders on their parent's
		// mount are not recorded.
		if( parent == null || path.MountPoint != parent.MountPoint )
		{
			_observed[ path.Locator ] = path.MountPoint;
		}
	}

	internal IReadOnlyDictionary<string, string> Observed => _observed;

	internal async Task<IReadOnlyList<string>> UnavailableAsync( string root, CancellationToken token )
	{
		var unavailable = new List<string>();

		foreach( var pair in _observed )
		{
			// Entries where neither path contains the other are skipped.
			if( !_files.Contains( root, pair.Key ) && !_files.Contains( pair.Key, root ) )
			{
				continue;
			}

			// The stored value is the mount point, so the probe checks whether the folder still
			// resolves on that mount point.
			var probe = await _files.ProbeAsync( pair.Key, token ).ConfigureAwait( false );
			if( probe.Path == null || !SamePath( pair.Value, probe.Path.MountPoint ) )
			{
				unavailable.Add( pair.Key );
			}
		}

		return unavailable;
	}

	private bool SamePath( string left, string right )
	{
		return _files.Contains( left, right ) && _files.Contains( right, left );
	}
}
