using System.Globalization;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>Formats byte counts in the binary units this package's defaults are fixed in.</summary>
public static class ByteSize
{
    /// <summary>1,024 bytes to the kibibyte.</summary>
    private const long Kibibyte = 1024L;

    /// <summary>1,048,576 bytes to the mebibyte.</summary>
    private const long Mebibyte = 1024L * 1024L;

    /// <summary>Renders a byte count with its largest whole binary unit, falling back to plain bytes.</summary>
    public static string Format(long bytes) => bytes switch
    {
        > 0 when bytes % Mebibyte == 0 => string.Create(CultureInfo.InvariantCulture, $"{bytes / Mebibyte} MiB"),
        > 0 when bytes % Kibibyte == 0 => string.Create(CultureInfo.InvariantCulture, $"{bytes / Kibibyte} KiB"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{bytes} bytes")
    };
}
