/*
 * Combines the common theme and the shell's own styles into one style set.
 */
using Taldenix.Agent.Common.UI.Themes;

namespace Taldenix.Agent.Host.Ui.Themes;

public sealed class ShellTheme : Avalonia.Styling.Styles
{
    public ShellTheme()
    {
        Add(new CommonTheme());
        Add(new ShellStyles());
    }
}
