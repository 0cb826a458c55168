/*
 * Builds the library's style set and registers a default control theme for CompositionTarget,
 * keyed by its type. The template nests two DockPanels. The outer one docks the Before content and
 * slot at the top and the After content and slot at the bottom. The inner "composition-target"
 * panel does the same for InsideStart and InsideEnd, then fills the remaining space with Content.
 * Each content part is a ContentPresenter bound to the templated parent. Each slot comes from
 * CompositionTarget.Presenter, or is an empty Panel when none is set.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Taldenix.Agent.Common.UI.Composition;

namespace Taldenix.Agent.Common.UI.Themes;

public sealed class CommonTheme : Styles {
    public CommonTheme() {
        // The colour picker, editor and Markdown styles (with the Markdown renderer's default
        // resources) are included ahead of this library's own styles, so ControlStyles and the
        // transcript styles come later and take precedence where they overlap.
        Add(new StyleInclude(new System.Uri("avares://Taldenix.Agent.Common.UI")) {
            Source = new System.Uri("avares://Avalonia.Controls.ColorPicker/Themes/Fluent/Fluent.xaml")
        });
        Add(new StyleInclude(new System.Uri("avares://Taldenix.Agent.Common.UI")) {
            Source = new System.Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml")
        });
        Add(new StyleInclude(new System.Uri("avares://Taldenix.Agent.Common.UI")) {
            Source = new System.Uri("avares://LiveMarkdown.Avalonia/Styles.axaml")
        });
        Resources.MergedDictionaries.Add(new ResourceInclude(new System.Uri("avares://Taldenix.Agent.Common.UI")) {
            Source = new System.Uri("avares://LiveMarkdown.Avalonia/Defaults.axaml")
        });

        Add(new ControlStyles());
        Add(new TranscriptStyles());
        // A ControlTheme stored under a type key is the default theme for every control of that
        // type, so each CompositionTarget gets this template without a selector.
        Resources[typeof(CompositionTarget)] = CompositionTargetTheme();
    }

    private static ControlTheme CompositionTargetTheme() {
        var theme = new ControlTheme(typeof(CompositionTarget));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty,
            new FuncControlTemplate<CompositionTarget>((target, _) => {
                // Docked children stack in the order they are added: the After presenter is added
                // first, so it sits at the very bottom with the After slot above it, while the
                // Before presenter sits above the Before slot.
                var outside = new DockPanel { LastChildFill = true };
                Add(outside, Presenter(nameof(CompositionTarget.Before)), Dock.Top);
                Add(outside, Slot(target, CompositionSlot.Before), Dock.Top);
                Add(outside, Presenter(nameof(CompositionTarget.After)), Dock.Bottom);
                Add(outside, Slot(target, CompositionSlot.After), Dock.Bottom);

                var editor = new DockPanel { LastChildFill = true };
                editor.Classes.Add("composition-target");
                Add(editor, Presenter(nameof(CompositionTarget.InsideStart)), Dock.Top);
                Add(editor, Slot(target, CompositionSlot.InsideStart), Dock.Top);
                Add(editor, Presenter(nameof(CompositionTarget.InsideEnd)), Dock.Bottom);
                Add(editor, Slot(target, CompositionSlot.InsideEnd), Dock.Bottom);
                // Added last with no dock, so LastChildFill hands Content whatever space the
                // docked parts leave.
                editor.Children.Add(Presenter(nameof(CompositionTarget.Content)));

                outside.Children.Add(editor);
                return outside;
            })));
        return theme;
    }

    private static Control Slot(
        CompositionTarget target,
        CompositionSlot slot) =>
            CompositionTarget.Presenter?.CreateSlot(target, slot) ?? new Panel();

    private static void Add(DockPanel panel, Control child, Dock dock) {
        DockPanel.SetDock(child, dock);
        panel.Children.Add(child);
    }

    private static ContentPresenter Presenter(string property) {
        var presenter = new ContentPresenter();
        // The binding resolves the property by name on the templated CompositionTarget, so later
        // changes to it show up in the presenter.
        presenter.Bind(
            ContentPresenter.ContentProperty,
            new Binding(property) {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
            });
        return presenter;
    }
}
