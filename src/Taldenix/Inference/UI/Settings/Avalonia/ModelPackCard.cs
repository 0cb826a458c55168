using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.UI.Settings.Avalonia;

/// <summary>
/// The "Choose your models" card for one pack: its name, download size, and the Installed /
/// Not downloaded chip. Activating it selects the pack for the review; the wizard's Next is what
/// advances (R1.8) - this card never performs the transition itself.
/// </summary>
internal sealed class ModelPackCard : UserControl
{
    public ModelPackCard(SetupChoice choice, bool selected, Action choose)
    {
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(choose);
        // A choice without install facts cannot show a size or chip, so it fails here rather than
        // rendering a half-empty card.
        SetupChoiceInstall install = choice.Install
            ?? throw new ArgumentException("A model pack card needs the choice's install facts.", nameof(choice));

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new TextBlock { Text = choice.DisplayName, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        var size = new TextBlock { Text = $"{SetupByteSize.Format(install.Size)} download" };
        size.Classes.Add("inference-settings-help");
        body.Children.Add(size);
        body.Children.Add(SetupInstallChip.ForChoice(install, "Not downloaded"));

        var card = new Button { Content = body, HorizontalContentAlignment = HorizontalAlignment.Left };
        card.Classes.Add("inference-model-pack-card");
        // The "selected" class is fixed at construction, so a change of selection needs a new
        // card; the style sheet keys the highlight on this class.
        card.Classes.Set("selected", selected);
        // Clicking only reports the choice; the wizard decides what selection follows.
        card.Click += (_, _) => choose();
        // The button's content is a panel, so screen readers get the pack name from here.
        AutomationProperties.SetName(card, choice.DisplayName);
        Content = card;
    }
}
