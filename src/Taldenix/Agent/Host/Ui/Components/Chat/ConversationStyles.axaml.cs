/*
 * An Avalonia style collection whose styles come from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>The conversation's shell-specific styling.</summary>
public sealed class ConversationStyles : Avalonia.Styling.Styles
{
    public ConversationStyles()
    {
        // Fills this collection from that markup; without this call it holds no styles.
        AvaloniaXamlLoader.Load(this);
    }
}
