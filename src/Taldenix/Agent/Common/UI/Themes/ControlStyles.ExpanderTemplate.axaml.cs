/*
 * Builds the Expander's control template in code. An outer Border takes its background, border and
 * corner settings from the templated control, and holds a DockPanel. In the DockPanel, a header
 * ToggleButton sits on top, and a content Border below it wraps the ContentPresenter. Each named
 * part is registered in the supplied name scope so that lookups by name from the templated control
 * can find it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Styling;

namespace Taldenix.Agent.Common.UI.Themes;
/// <summary>
/// Interaction logic for ControlStyles.xaml
/// </summary>
/// <filename>Taldenix.Agent.Common.UI/Themes/ControlStyles.axaml.cs</filename>
public sealed partial class ControlStyles : Styles
{
    private Control BuildExpanderTemplate(INameScope nameScope)
    {
        var root = new Border();
        root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        root.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var dockPanel = new DockPanel();
        root.Child = dockPanel;

        var header = new ToggleButton { Name = "ExpanderHeader" };
        dockPanel.Children.Add(header);
        nameScope.Register("ExpanderHeader", header);
        // Docking the header at the top leaves the content host, as the DockPanel's last child, to
        // fill the remaining space under the default LastChildFill.
        header.SetValue(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
        // The theme is looked up in these styles first, then in the application's resources. If
        // neither has the key, the header keeps its default theme.
        if (TryGetResource("ExpanderHeaderTheme", null, out var headerTheme)
            || Application.Current?.TryGetResource("ExpanderHeaderTheme", null, out headerTheme) == true)
        {
            header.SetValue(StyledElement.ThemeProperty, headerTheme as ControlTheme, BindingPriority.Template);
        }
        // TwoWay lets a click on the header change IsExpanded on the Expander, while changes to
        // IsExpanded made elsewhere still update the button's checked state.
        header.Bind(ToggleButton.IsCheckedProperty, new TemplateBinding(Expander.IsExpandedProperty) { Mode = BindingMode.TwoWay });
        header.Bind(ContentControl.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        header.Bind(ContentControl.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));

        var contentHost = new Border { Name = "ExpanderContent" };
        dockPanel.Children.Add(contentHost);
        nameScope.Register("ExpanderContent", contentHost);
        // Collapsing only hides the content; the content stays in the tree.
        contentHost.Bind(Visual.IsVisibleProperty, new TemplateBinding(Expander.IsExpandedProperty));

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        contentHost.Child = presenter;
        nameScope.Register("PART_ContentPresenter", presenter);
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

        return root;
    }
}
