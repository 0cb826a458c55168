namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>Observes package-file metadata without following a caller-designated path.</summary>
public interface IFileMetadata
{
	/// <summary>
	/// Whether files already loaded by the process may be overwritten on this platform.
	/// </summary>
	bool CanReplaceLoadedFiles { get; }
	FileKind Read(string path);
}

public enum FileKind
{
	Regular,
	Directory,
	SymbolicLink,
	/// <summary>
	/// Alias is listed apart from SymbolicLink so callers can treat each kind separately.
	/// </summary>
	Alias,
	Other
}
