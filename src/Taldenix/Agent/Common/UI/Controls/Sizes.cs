using System.Globalization;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>
/// Formats byte counts as megabytes, or as gigabytes from one gigabyte up.
/// </summary>
public static class Sizes
{
    private const double Megabyte = 1024d * 1024;
    private const double Gigabyte = 1024d * 1024 * 1024;

    /// <summary>
    /// Below one gigabyte the value stays in megabytes, e.g. 536870912 bytes gives "512.0 MB" and
    /// 1610612736 bytes gives "1.5 GB"; the decimal separator follows the current culture.
    /// </summary>
    public static string Format(long bytes) => bytes >= Gigabyte
        ? string.Create(CultureInfo.CurrentCulture, $"{bytes / Gigabyte:0.0} GB")
        : string.Create(CultureInfo.CurrentCulture, $"{bytes / Megabyte:0.0} MB");
}
