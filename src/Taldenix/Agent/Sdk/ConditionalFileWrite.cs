using System.IO;
using Taldenix.Encryption;

namespace Taldenix.Agent.Sdk;

/// <summary>A new or replacement file in a conditional batch. Every replacement must carry its observed SHA-256.</summary>
/// <param name="Path">Absolute non-reparse target path. Symlinked parents are refused before temp creation.</param>
/// <param name="ExpectedHash">Lowercase observed SHA-256 of existing content, or <c>absent</c> to create only a missing file.</param>
public sealed record ConditionalFileWrite(
    string Path, string ExpectedHash, byte[] Content, bool CreateParents, UnixFileMode? Mode);
