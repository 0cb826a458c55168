using System.Collections.Frozen;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Uniquely identifies a reproducible model artifact set.</summary>
public sealed record TensorModelKey( string ModelId, string Revision )
{
	/// <summary>Returns the key as "model@revision".</summary>
	public override string ToString() => ModelId + "@" + Revision;
}

/// <summary>One immutable file in a tensor model pack.</summary>
public sealed record TensorModelArtifactDefinition
{
	/// <summary>The artifact role, such as "model", "tokenizer", or "vector".</summary>
	public required string Role { get; init; }

	/// <summary>The physical model-home-relative path of this artifact.</summary>
	public required string RelativePath { get; init; }

	/// <summary>The exact artifact length, in bytes.</summary>
	public required long Length { get; init; }

	/// <summary>The SHA-256 hexadecimal digest, in any letter casing.</summary>
	public required string Sha256 { get; init; }

	/// <summary>Optional absolute HTTP(S) download locations.</summary>
	public IReadOnlyList<Uri> Sources { get; init; } = Array.Empty<Uri>();

	/// <summary>Optional source provenance.</summary>
	public TensorArtifactProvenance? Provenance { get; init; }
}

/// <summary>Records where an artifact originally came from.</summary>
public sealed record TensorArtifactProvenance(
	Uri Origin,
	string? Repository,
	string? Revision,
	string? Path,
	string? License );

/// <summary>Defines a tensor-family artifact pack.</summary>
public sealed record TensorModelPackDefinition
{
	/// <summary>Model identity and source revision.</summary>
	public required TensorModelKey Key { get; init; }

	/// <summary>The model family's intended tensor capability.</summary>
	public required TensorCapability Capability { get; init; }

	/// <summary>The runtime model architecture this pack requires.</summary>
	public required string RuntimeArchitecture { get; init; }

	/// <summary>The license or usage terms that apply to the pack.</summary>
	public required string License { get; init; }

	/// <summary>An optional public project, model-card, or source URI.</summary>
	public Uri? ProjectUri { get; init; }

	/// <summary>The backends this pack intentionally declares support for.</summary>
	public IReadOnlySet<TensorBackendKind> SupportedBackends { get; init; } = new HashSet<TensorBackendKind>();

	/// <summary>The complete immutable file membership for this model pack.</summary>
	public IReadOnlyList<TensorModelArtifactDefinition> Artifacts { get; init; } = Array.Empty<TensorModelArtifactDefinition>();
}

/// <summary>Stores and validates registered immutable tensor model-pack definitions.</summary>
public sealed class TensorModelCatalog
{
	private readonly Dictionary<TensorModelKey, TensorModelPackDefinition> _definitions = new();
	private readonly Lock _gate = new();

	/// <summary>Initializes a catalog with the given definitions.</summary>
	public TensorModelCatalog( IEnumerable<TensorModelPackDefinition> definitions )
	{
		ArgumentNullException.ThrowIfNull( definitions );
		// Any invalid or conflicting definition throws here and aborts construction of the
		// catalog.
		foreach( var tensorModelPackDefinition in definitions )
			Register( tensorModelPackDefinition );
	}

	/// <summary>Returns a point-in-time snapshot of all registered definitions.</summary>
	public IReadOnlyList<TensorModelPackDefinition> Definitions
	{
		get
		{
			// The array copy is made under the lock, so callers can enumerate the snapshot while
			// other threads register.
			using( _gate.EnterScope() )
				return _definitions.Values.ToArray().AsReadOnly();
		}
	}

	/// <summary>Validates and adds a definition, rejecting a key collision with a different value.</summary>
	public TensorModelPackDefinition Register( TensorModelPackDefinition definition )
	{
		ArgumentNullException.ThrowIfNull( definition );
		TensorModelDefinitionValidator.Validate( definition );
		// Sources and backends are copied into fresh read-only collections, so later changes to
		// the caller's list or set cannot reach the stored definition.
		var normalized = definition with
		{
			SupportedBackends = definition.SupportedBackends.ToFrozenSet(),
			Artifacts = definition.Artifacts.Select( artifact => artifact with
			{
				Sources = artifact.Sources.ToArray().AsReadOnly(),
				Sha256 = artifact.Sha256.ToLowerInvariant()
			} ).ToArray().AsReadOnly()
		};
		// Validated again after normalization so the stored copy, with lowercase hash and copied
		// collections, is itself known to meet every rule.
		TensorModelDefinitionValidator.Validate( normalized );
		using( _gate.EnterScope() )
		{
			// The lookup and the add happen under one lock, so two concurrent registrations of the
			// same key cannot both insert.
			if( _definitions.TryGetValue( normalized.Key, out var existing ) )
			{
				// Re-registering an equivalent definition is allowed and returns the instance
				// already stored, so callers always end up sharing one object per key.
				if( !Equivalent( existing, normalized ) )
					throw new ArgumentException( "The model key is already registered with a different definition.", nameof( definition ) );
				return existing;
			}
			_definitions.Add( normalized.Key, normalized );
			return normalized;
		}
	}

	/// <summary>Returns the required definition or throws a key error.</summary>
	public TensorModelPackDefinition GetRequired( TensorModelKey key )
	{
		ArgumentNullException.ThrowIfNull( key );
		using( _gate.EnterScope() )
		{
			if( _definitions.TryGetValue( key, out var definition ) )
				return definition;
			throw new KeyNotFoundException( $"Tensor model pack '{key}' is not registered." );
		}
	}

	/// <summary>
	/// Artifact order is ignored: each left artifact only needs a match somewhere on the right.
	/// This works as a set comparison because roles and paths are unique within a validated pack
	/// and the counts are compared first.
	/// </summary>
	private static bool Equivalent( TensorModelPackDefinition left, TensorModelPackDefinition right ) =>
		 left.Capability == right.Capability &&
		 left.RuntimeArchitecture == right.RuntimeArchitecture &&
		 left.License == right.License &&
		 left.ProjectUri == right.ProjectUri &&
		 left.SupportedBackends.SetEquals( right.SupportedBackends ) &&
		 right.Artifacts.Count == left.Artifacts.Count &&
		 left.Artifacts.All( artifact => right.Artifacts.Any( other =>
			 artifact.Role == other.Role &&
			 artifact.RelativePath == other.RelativePath &&
			 artifact.Length == other.Length &&
			 artifact.Sha256 == other.Sha256 &&
			 artifact.Provenance == other.Provenance &&
			 artifact.Sources.SequenceEqual( other.Sources ) ) );
}

/// <summary>Checks tensor model pack contracts before they enter a shared catalog.</summary>
public static class TensorModelDefinitionValidator
{
	/// <summary>Validates a pack definition and its contained artifacts.</summary>
	public static void Validate( TensorModelPackDefinition definition )
	{
		ArgumentNullException.ThrowIfNull( definition );
		ArgumentNullException.ThrowIfNull( definition.Key );
		ArgumentNullException.ThrowIfNull( definition.Artifacts );
		ArgumentNullException.ThrowIfNull( definition.SupportedBackends );
		if( !Enum.IsDefined( definition.Capability ) || definition.SupportedBackends.Any( backend => !Enum.IsDefined( backend ) ) )
			throw new ArgumentException( "Unknown capability or backend.", nameof( definition ) );
		ArgumentException.ThrowIfNullOrWhiteSpace( definition.Key.ModelId );
		ArgumentException.ThrowIfNullOrWhiteSpace( definition.Key.Revision );
		ArgumentException.ThrowIfNullOrWhiteSpace( definition.RuntimeArchitecture );
		ArgumentException.ThrowIfNullOrWhiteSpace( definition.License );
		if( definition.Artifacts.Count == 0 )
			throw new ArgumentException( "A tensor model pack must contain at least one artifact.", nameof( definition ) );

		// Roles and paths are compared ordinally, so "Model" and "model" count as different roles.
		var roles = new HashSet<string>( StringComparer.Ordinal );
		var paths = new HashSet<string>( StringComparer.Ordinal );
		foreach( var artifact in definition.Artifacts )
		{
			ArgumentNullException.ThrowIfNull( artifact );
			ArgumentNullException.ThrowIfNull( artifact.Sources );
			ArgumentException.ThrowIfNullOrWhiteSpace( artifact.Role );
			ArgumentException.ThrowIfNullOrWhiteSpace( artifact.Sha256 );
			ValidateRelativePath( artifact.RelativePath );
			if( artifact.Length < 0 )
				throw new ArgumentOutOfRangeException( nameof( definition ), "Artifact length cannot be negative." );
			// A SHA-256 digest is 32 bytes, so exactly 64 hex characters; Uri.IsHexDigit accepts
			// either letter case, and Register lowercases afterwards so stored hashes compare
			// ordinally.
			if( artifact.Sha256.Length != 64 || !artifact.Sha256.All( Uri.IsHexDigit ) )
				throw new ArgumentException( $"Artifact '{artifact.RelativePath}' must declare a lowercase or uppercase SHA-256 hash.", nameof( definition ) );
			if( !roles.Add( artifact.Role ) )
				throw new ArgumentException( $"Duplicate tensor model artifact role '{artifact.Role}'.", nameof( definition ) );
			if( !paths.Add( artifact.RelativePath ) )
				throw new ArgumentException( $"Duplicate tensor model artifact path '{artifact.RelativePath}'.", nameof( definition ) );
			foreach( var source in artifact.Sources )
			{
				ArgumentNullException.ThrowIfNull( source );
				if( !source.IsAbsoluteUri )
					throw new ArgumentException( "Artifact sources must be absolute URIs.", nameof( definition ) );
				// File URIs skip HTTP checks; every other absolute source must pass
				// TensorSourceHttp.ValidateUri.
				if( !source.IsFile )
					TensorSourceHttp.ValidateUri( source );
			}
			var provenance = artifact.Provenance;
			if( provenance is not null )
			{
				if( !provenance.Origin.IsFile )
					TensorSourceHttp.ValidateUri( provenance.Origin );
				if( provenance.Origin != ( provenance.Origin.IsFile ? new Uri( "file:///" ) : TensorSourceHttp.Origin( provenance.Origin ) ) )
					throw new ArgumentException( "Provenance must contain an origin, not a download URL.", nameof( definition ) );
				// Repository and revision are all-or-nothing: supplying either one requires both
				// to be non-blank.
				if( provenance.Repository is not null || provenance.Revision is not null )
				{
					ArgumentException.ThrowIfNullOrWhiteSpace( provenance.Repository );
					ArgumentException.ThrowIfNullOrWhiteSpace( provenance.Revision );
				}
				// A provenance path is mandatory and follows the same portable relative-path rules
				// as an artifact path.
				ValidateRelativePath( provenance.Path );
			}
		}
	}

	internal static void ValidateRelativePath( string? relativePath )
	{
		ArgumentException.ThrowIfNullOrWhiteSpace( relativePath, nameof( relativePath ) );
		// Backslashes are refused so a path has one portable meaning; on Windows they would
		// otherwise act as separators and slip past the segment check.
		if( Path.IsPathRooted( relativePath ) ||
			 relativePath.Contains( '\\', StringComparison.Ordinal ) ||
			 relativePath.Split( '/' ).Any( segment => segment == "" || segment == "." || segment == ".." ) )
			throw new ArgumentException( $"Invalid portable model artifact path '{relativePath}'.", nameof( relativePath ) );
	}
}
