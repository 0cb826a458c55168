/*
 * An Avalonia style collection whose styles come from its matching XAML when constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Taldenix.Inference.UI.Settings.Avalonia {
    public sealed class InferenceSettingsStyles : Styles {
        public InferenceSettingsStyles() {
            // Without this call the collection stays empty.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
