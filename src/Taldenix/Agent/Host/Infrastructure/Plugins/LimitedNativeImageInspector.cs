/*
 * Recognizes native libraries only by file suffix and reports every one as having unknown
 * compatibility, without reading the file.
 */
using System.Runtime.InteropServices;

namespace Taldenix.Agent.Host.Infrastructure.Plugins;

internal static class NativeLibraryNames
{
  private static readonly string[] Suffixes = [".dylib", ".so"];

  /// <summary>
  /// Matching is ordinal and case-sensitive, so "lib.so" matches but "LIB.SO" does not.
  /// </summary>
  internal static bool HasNativeSuffix(string relativePath) =>
    Suffixes.Any(suffix => relativePath.EndsWith(suffix, StringComparison.Ordinal));
}

/// <summary>Used where the host cannot independently inspect native-library metadata.</summary>
public sealed class UnsupportedNativeImageInspector : INativeImageInspector
{
  public bool IsNativeLibrary(string relativePath) => NativeLibraryNames.HasNativeSuffix(relativePath);
  public string? Incompatibility(string path, Architecture architecture, CancellationToken cancellationToken) {
    cancellationToken.ThrowIfCancellationRequested();
    return "cannot be inspected on this operating system, so its compatibility is unknown.";
  }
}
