using Taldenix.LocalServices.Platform.Windows;
using Xunit;

namespace Taldenix.Tests.LocalServices;

public sealed class WindowsLaunchTests
{
    /// <summary>
    /// Each launch argument reaches the Windows service as one argument: always quoted, inner quotes
    /// escaped, backslashes doubled only before a quote, and a null character refused.
    /// </summary>
    [Theory]
    [InlineData("", "\"\"")]
    [InlineData("C:\\Program Files\\a b", "\"C:\\Program Files\\a b\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData("C:\\dir\\", "\"C:\\dir\\\\\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    public void ArgumentsAreQuotedForTheWindowsCommandLine(string value, string quoted)
    {
        Assert.Equal(quoted, WindowsDetachedLauncher.QuoteArgument(value));
        Assert.Throws<ArgumentException>(() => WindowsDetachedLauncher.QuoteArgument("a\0b"));
    }
}
