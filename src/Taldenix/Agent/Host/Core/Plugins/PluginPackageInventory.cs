using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>One observed filesystem member of a package.</summary>
public sealed record PluginPackageEntry(
    string RelativePath,
    string CanonicalPath,
    bool IsDirectory,
    long Length,
    DateTime LastWriteTimeUtc);

/// <summary>An enumerated installed package and its entries.</summary>
public sealed record PluginPackageInventory(string DirectoryPath, ImmutableArray<PluginPackageEntry> Entries);
