/*
 * Builds the macOS driver prerequisites: library search directories taken from DYLD_LIBRARY_PATH,
 * followed by /usr/local/lib and /opt/homebrew/lib, and one requirement entry per backend. An
 * unset variable leaves only the two fixed directories, and empty entries, such as the one in
 * "a::b", are dropped.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Core.Drivers;

/// <summary>Describes how a backend situates its native acceleration library on macOS.</summary>
[SupportedOSPlatform("macos")]
public static class MacDriverPrerequisites
{
    public static DriverPrerequisites Create()
    {
        var paths = (Environment.GetEnvironmentVariable("DYLD_LIBRARY_PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return new([.. paths, "/usr/local/lib", "/opt/homebrew/lib"], new Dictionary<string, DriverBackendRequirement>
        {
            ["cpu"] = new(null, null, null),
            ["metal"] = new(null, null, null),
            ["mlx"] = new(null, null, null),
            ["cuda"] = new(null, null, "CUDA is not available on macOS."),
            ["vulkan"] = new("libvulkan.1.dylib", "the Vulkan loader", null)
        });
    }
}
