using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Taldenix.Agent.Common.UI.Themes;

/// <summary>The transcript's styles (TranscriptStyles.axaml), after ControlStyles in <see cref="CommonTheme"/>.</summary>
public sealed partial class TranscriptStyles : Styles
{
    public TranscriptStyles() => AvaloniaXamlLoader.Load(this);
}
