/*
 * Builds an Avalonia style sheet in code by filling a PluginManagementStyles collection with style
 * rules that give class-tagged text blocks, borders, buttons, grids and panels their fonts,
 * colours, spacing, hover states and fade animations. PopulateStyles makes one call to Add per
 * rule, in a fixed order. Each call joins a selector built by Classed, Child, Descendant or the
 * Selectors factory to setters built by Set, for fixed values, or Resource, for theme keys looked
 * up at run time. Rules are appended in order, and when two rules that match the same control set
 * the same property, the later one wins, so variant rules must stay below their base rules. The
 * one shared state is the static transparent brush, which many setters reuse.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Taldenix.Agent.Host.Core.Plugins.Views
{
    public sealed partial class PluginManagementStyles : Styles
    {
        /// <summary>
        /// The packed colour is read as ARGB, so the leading 00 alpha byte makes it fully
        /// transparent. Setting this brush, rather than leaving a background unset, keeps theme
        /// backgrounds from showing through. One immutable instance is reused by every setter that
        /// needs it.
        /// </summary>
        private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

        /// <summary>
        /// Each Add below appends one rule, so the order of these statements sets precedence. A
        /// modifier rule such as a chip's running or problem variant, an error line, or a failed
        /// version layer is placed after the rule it overrides; moving it above would let the base
        /// value win again.
        /// </summary>
        private static void PopulateStyles(IServiceProvider serviceProvider, PluginManagementStyles styles)
        {
            Add(styles, Classed(typeof(TextBlock), "plugin-import-skipped"),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(TextBlock), "plugin-counts"),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            // Only the top edge gets a 1-unit border, so stacked rows are separated by single
            // lines with no doubled borders and no outer frame.
            Add(styles, Classed(typeof(Border), "plugin-row"),
                Resource(Border.BorderBrushProperty, "color-border.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                Set(Decorator.PaddingProperty, new Thickness(8, 9, 8, 9)));

            Add(styles, Classed(typeof(Button), "plugin-version-toggle"),
                Set(TemplatedControl.BackgroundProperty, TransparentBrush),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0, 5, 0, 5)),
                Resource(TemplatedControl.ForegroundProperty, "text.brush"));

            // Matches the control named PART_ContentPresenter of type ContentPresenter inside the
            // template of a hovered plugin-version-toggle button. That keeps the presenter's
            // background transparent while the pointer is over the button, even if the control
            // template paints a hover fill on that part.
            Add(styles,
                Selectors.Name(
                    Selectors.OfType(
                        Selectors.Template(Classed(typeof(Button), "plugin-version-toggle", ":pointerover")),
                        typeof(ContentPresenter)),
                    "PART_ContentPresenter"),
                Set(ContentPresenter.BackgroundProperty, TransparentBrush));

            Add(styles, Classed(typeof(TextBlock), "plugin-row-name"),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));

            Add(styles, Classed(typeof(TextBlock), "plugin-row-line"),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"),
                Set(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            // Comes after the plain plugin-row-line rule, so a line that also has the error class
            // takes the destructive brush while keeping that rule's font, wrapping and alignment.
            Add(styles, Classed(typeof(TextBlock), "plugin-row-line", "error"),
                Resource(TextBlock.ForegroundProperty, "color-destructive.brush"));

            Add(styles, Classed(typeof(Button), "plugin-row-settings"),
                Set(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0)));

            Add(styles, Classed(typeof(TextBlock), "plugin-row-version"),
                Set(Visual.OpacityProperty, 0.8),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"),
                Set(Layoutable.MarginProperty, new Thickness(10, 0, 0, 0)),
                Set(Layoutable.MinWidthProperty, 64.0),
                Set(TextBlock.TextAlignmentProperty, TextAlignment.Right));

            // This is the base chip. The three variant pairs below repaint the background and,
            // through a separate child rule, the text colour; each variant needs both rules
            // because the Border rule cannot reach the TextBlock's foreground.
            Add(styles, Classed(typeof(Border), "plugin-chip"),
                Set(Layoutable.MarginProperty, new Thickness(10, 0, 6, 0)),
                Set(Decorator.PaddingProperty, new Thickness(8, 2, 8, 2)),
                Set(Border.CornerRadiusProperty, new CornerRadius(9)),
                Resource(Border.BackgroundProperty, "color-muted.brush"));

            // Child matches only a TextBlock that is a direct child of the chip. A TextBlock
            // wrapped in another panel inside the chip would not get these fonts or the muted
            // colour.
            Add(styles, Child(Classed(typeof(Border), "plugin-chip"), typeof(TextBlock)),
                Resource(TextBlock.FontFamilyProperty, "font-small"),
                Resource(TextBlock.FontSizeProperty, "font-size-small"),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(Border), "plugin-chip", "plugin-chip-running"),
                Resource(Border.BackgroundProperty, "color-success.brush.20"));

            Add(styles, Child(Classed(typeof(Border), "plugin-chip", "plugin-chip-running"), typeof(TextBlock)),
                Resource(TextBlock.ForegroundProperty, "color-success.brush"));

            Add(styles, Classed(typeof(Border), "plugin-chip", "plugin-chip-problem"),
                Resource(Border.BackgroundProperty, "color-destructive.brush.20"));

            Add(styles, Child(Classed(typeof(Border), "plugin-chip", "plugin-chip-problem"), typeof(TextBlock)),
                Resource(TextBlock.ForegroundProperty, "color-destructive.brush"));

            Add(styles, Classed(typeof(Border), "plugin-chip", "plugin-chip-built-in"),
                Resource(Border.BackgroundProperty, "color-info.brush.20"));

            Add(styles, Child(Classed(typeof(Border), "plugin-chip", "plugin-chip-built-in"), typeof(TextBlock)),
                Resource(TextBlock.ForegroundProperty, "color-info.brush"));

            // The 16-unit left margin indents the version list under its plugin row.
            Add(styles, Classed(typeof(StackPanel), "plugin-versions"),
                Set(Layoutable.MarginProperty, new Thickness(16, 4, 0, 8)));

            Add(styles, Classed(typeof(Grid), "plugin-version-columns"),
                Set(Layoutable.MarginProperty, new Thickness(8, 0, 8, 0)),
                Set(Visual.OpacityProperty, 0.7));

            Add(styles, Child(Classed(typeof(Grid), "plugin-version-columns"), typeof(TextBlock)),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"));

            Add(styles, Classed(typeof(Grid), "plugin-version"),
                Set(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
                Set(Panel.BackgroundProperty, TransparentBrush));

            // The pointerover pseudo-class is passed through Classed like any class name, and only
            // this later hover rule swaps the transparent background from the rule above for the
            // muted brush.
            Add(styles, Classed(typeof(Grid), "plugin-version", ":pointerover"),
                Resource(Panel.BackgroundProperty, "color-muted.brush"));

            Add(styles, Classed(typeof(TextBlock), "plugin-version-name"),
                Set(Visual.OpacityProperty, 0.75),
                Set(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));

            // ItemSpacing 12 separates items on one wrapped line and LineSpacing 4 separates
            // wrapped lines.
            Add(styles, Classed(typeof(WrapPanel), "plugin-version-detail"),
                Set(Layoutable.MarginProperty, new Thickness(24, 4, 8, 10)),
                Set(WrapPanel.ItemSpacingProperty, 12.0),
                Set(WrapPanel.LineSpacingProperty, 4.0),
                Set(Visual.OpacityProperty, 0.85));

            Add(styles, Child(Classed(typeof(WrapPanel), "plugin-version-detail"), typeof(TextBlock)),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"));

            Add(styles, Classed(typeof(TextBlock), "plugin-source"),
                Resource(TextBlock.FontFamilyProperty, "font-code"));

            Add(styles, Classed(typeof(Border), "plugin-log-line"),
                Resource(Border.BorderBrushProperty, "color-border.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                Set(Decorator.PaddingProperty, new Thickness(0, 3, 0, 3)));

            // Descendant matches TextBlocks at any depth under the log line, unlike the
            // direct-child rules above, so text in nested panels also gets the code font.
            Add(styles, Descendant(Classed(typeof(Border), "plugin-log-line"), typeof(TextBlock)),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"));

            // The class match is on the Border, so adding plugin-log-error to a log line recolours
            // every TextBlock under it.
            Add(styles, Descendant(Classed(typeof(Border), "plugin-log-line", "plugin-log-error"), typeof(TextBlock)),
                Resource(TextBlock.ForegroundProperty, "danger.brush"));

            Add(styles, Classed(typeof(Border), "plugin-profile"),
                Resource(Border.BorderBrushProperty, "color-border.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                Set(Decorator.PaddingProperty, new Thickness(0, 11, 0, 11)));

            Add(styles, Classed(typeof(Grid), "bus-topic"),
                Set(Grid.ColumnSpacingProperty, 10.0),
                Set(Layoutable.MarginProperty, new Thickness(0)));

            // Requires both sides: a Grid carrying bus-topic that is a direct child of a
            // StackPanel carrying bus-topics. A bus-topic grid placed anywhere else keeps its
            // default background.
            Add(styles, Selectors.Class(Child(Classed(typeof(StackPanel), "bus-topics"), typeof(Grid)), "bus-topic"),
                Set(Panel.BackgroundProperty, TransparentBrush));

            // Or applies the setters when any one of the three selectors matches, giving the text,
            // stack and expander children of a topic grid the same 7-unit vertical margin.
            Add(styles,
                Selectors.Or(new[]
                {
                    Child(Classed(typeof(Grid), "bus-topic"), typeof(TextBlock)),
                    Child(Classed(typeof(Grid), "bus-topic"), typeof(StackPanel)),
                    Child(Classed(typeof(Grid), "bus-topic"), typeof(Expander)),
                }),
                Set(Layoutable.MarginProperty, new Thickness(0, 7, 0, 7)));

            Add(styles, Child(Classed(typeof(Grid), "bus-topic-head"), typeof(TextBlock)),
                Resource(TextBlock.ForegroundProperty, "muted.brush"),
                Resource(TextBlock.FontFamilyProperty, "font-small"),
                Resource(TextBlock.FontSizeProperty, "font-size-small"));

            Add(styles, Classed(typeof(TextBlock), "bus-topic-name"),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"));

            Add(styles, Classed(typeof(TextBlock), "bus-topic-conflict"),
                Resource(TextBlock.ForegroundProperty, "danger.brush"),
                Resource(TextBlock.FontFamilyProperty, "font-small"),
                Resource(TextBlock.FontSizeProperty, "font-size-small"));

            Add(styles, Classed(typeof(Border), "dashboard-box"),
                Set(Decorator.PaddingProperty, new Thickness(16)),
                Resource(Border.BorderBrushProperty, "color-border.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(12)),
                Resource(Border.BackgroundProperty, "color-card.brush"));

            Add(styles, Classed(typeof(TextBlock), "dashboard-box-title"),
                Resource(TextBlock.FontFamilyProperty, "font-heading-4"),
                Resource(TextBlock.FontSizeProperty, "font-size-heading-4"),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));

            // One rule styles three unrelated hint and empty-state text classes alike, so changing
            // these setters changes all three at once.
            Add(styles,
                Selectors.Or(new[]
                {
                    Classed(typeof(TextBlock), "dashboard-box-hint"),
                    Classed(typeof(TextBlock), "alternates-hint"),
                    Classed(typeof(TextBlock), "alternates-empty"),
                }),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(TextBlock), "host-version"),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(Border), "host-stat"),
                Set(Layoutable.MinWidthProperty, 130.0),
                Set(Decorator.PaddingProperty, new Thickness(12, 8, 12, 8)),
                Resource(Border.BorderBrushProperty, "color-border.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(8)),
                Resource(Border.BackgroundProperty, "color-background.brush"));

            Add(styles, Classed(typeof(TextBlock), "host-stat-name"),
                Resource(TextBlock.FontFamilyProperty, "font-small"),
                Resource(TextBlock.FontSizeProperty, "font-size-small"),
                Set(TextBlock.LetterSpacingProperty, 0.9),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(TextBlock), "host-stat-value"),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-heading-4"),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold));

            // Sets a hand cursor on the card. The later module-card variants change only the
            // border brush, thickness or shadow, so the padding, minimum height and corner radius
            // set here still apply to every card.
            Add(styles, Classed(typeof(Border), "module-card"),
                Set(Layoutable.MinHeightProperty, 104.0),
                Set(Decorator.PaddingProperty, new Thickness(14, 14, 14, 12)),
                Resource(Border.BorderBrushProperty, "color-border.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(10)),
                Resource(Border.BackgroundProperty, "color-card.brush"),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));

            // The border grows from 1 to 2 units only while the focus-visible pseudo-class is set
            // on the card.
            Add(styles, Classed(typeof(Border), "module-card", ":focus-visible"),
                Resource(Border.BorderBrushProperty, "color-ring.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(2)));

            // The shadow string lists horizontal and vertical offsets of 0, a blur of 28, a spread
            // of -6 and a colour. The negative spread shrinks the shadow before blurring, so the
            // glow stays close to the card.
            Add(styles, Classed(typeof(Border), "module-card", "light-failed"),
                Resource(Border.BorderBrushProperty, "color-destructive.brush.60"),
                Set(Border.BoxShadowProperty, BoxShadows.Parse("0 0 28 -6 #80d66868")));

            Add(styles, Classed(typeof(Border), "module-card", "light-fallback"),
                Resource(Border.BorderBrushProperty, "color-warning.brush.40"));

            // The opacity transition set on the slot makes the later swap-target-dim rule fade the
            // slot to 0.4 over 200 ms, and fade back when the class is removed, instead of
            // jumping.
            Add(styles, Classed(typeof(Border), "module-card-slot"),
                Set(Border.CornerRadiusProperty, new CornerRadius(10)),
                Set(Animatable.TransitionsProperty, OpacityTransition(TimeSpan.FromMilliseconds(200))));

            // Targets a module-card Border that is a direct child of a slot marked swap-target-ok.
            // Because this rule comes after the focus-visible and light-failed rules, its
            // info-coloured 2-unit border wins over theirs on a matching card.
            Add(styles,
                Selectors.Class(Child(Classed(typeof(Border), "module-card-slot", "swap-target-ok"), typeof(Border)), "module-card"),
                Resource(Border.BorderBrushProperty, "color-info.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(2)));

            Add(styles, Classed(typeof(Border), "module-card-slot", "swap-target-dim"),
                Set(Visual.OpacityProperty, 0.4));

            // Fixed 24 by 24 buttons with zeroed minimum sizes, so larger minimums from another
            // style cannot stretch them. A corner radius of 12, half of 24, makes each button a
            // circle. Descendant reaches buttons nested at any depth in the controls panel.
            Add(styles, Descendant(Classed(typeof(StackPanel), "module-card-controls"), typeof(Button)),
                Set(Layoutable.WidthProperty, 24.0),
                Set(Layoutable.HeightProperty, 24.0),
                Set(Layoutable.MinHeightProperty, 0.0),
                Set(Layoutable.MinWidthProperty, 0.0),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.BackgroundProperty, TransparentBrush),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                Resource(TemplatedControl.ForegroundProperty, "color-muted-foreground.brush"),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));

            Add(styles, Classed(typeof(TextBlock), "module-name"),
                Set(Layoutable.MarginProperty, new Thickness(0, 0, 56, 0)),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium));

            // Shared code-font styling for three text classes. The module-progress rule further
            // down comes later and replaces only the foreground, so progress text keeps this font
            // but uses the info colour.
            Add(styles,
                Selectors.Or(new[]
                {
                    Classed(typeof(TextBlock), "module-version"),
                    Classed(typeof(TextBlock), "module-progress"),
                    Classed(typeof(TextBlock), "module-note"),
                }),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(TextBlock), "module-version"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"));

            Add(styles, Classed(typeof(TextBlock), "module-progress"),
                Resource(TextBlock.ForegroundProperty, "color-info.brush"));

            // Both classes are needed: module-note supplies the font through the group rule above,
            // and the warning or failed class then replaces its muted foreground.
            Add(styles, Classed(typeof(TextBlock), "module-note", "module-note-warning"),
                Resource(TextBlock.ForegroundProperty, "color-warning.brush"));

            Add(styles, Classed(typeof(TextBlock), "module-note", "module-note-failed"),
                Resource(TextBlock.ForegroundProperty, "color-destructive.brush"));

            Add(styles, Classed(typeof(TextBlock), "alternates-count"),
                Resource(TextBlock.FontFamilyProperty, "font-small"),
                Resource(TextBlock.FontSizeProperty, "font-size-small"),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(TextBlock), "alternates-for"),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"),
                Set(TextBlock.FontWeightProperty, FontWeight.Medium));

            // Fixed 78-unit height and a move cursor for each version layer. The version-front
            // rule below cancels the fixed height for the front layer.
            Add(styles, Classed(typeof(Border), "version-layer"),
                Set(Layoutable.HeightProperty, 78.0),
                Set(Decorator.PaddingProperty, new Thickness(10, 4, 10, 4)),
                Resource(Border.BorderBrushProperty, "color-border.brush"),
                Set(Border.BorderThicknessProperty, new Thickness(1)),
                Set(Border.CornerRadiusProperty, new CornerRadius(9)),
                Resource(Border.BackgroundProperty, "color-muted.brush"),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.SizeAll)));

            Add(styles, Classed(typeof(Border), "version-layer", ":pointerover"),
                Resource(Border.BorderBrushProperty, "color-ring.brush"));

            // Setting Height to NaN means auto size in Avalonia, which removes the fixed 78 from
            // the base rule. MinHeight 78 then lets the front layer grow with its content but
            // never shrink below the other layers.
            Add(styles, Classed(typeof(Border), "version-layer", "version-front"),
                Set(Layoutable.HeightProperty, double.NaN),
                Set(Layoutable.MinHeightProperty, 78.0),
                Set(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10)),
                Resource(Border.BackgroundProperty, "color-card.brush"));

            Add(styles, Classed(typeof(Border), "version-layer", "version-failed"),
                Resource(Border.BorderBrushProperty, "color-destructive.brush.60"));

            // Listed after both the plain hover rule and the failed rule, so a hovered failed
            // layer shows the full destructive brush instead of the ring brush or the 60 variant.
            Add(styles, Classed(typeof(Border), "version-layer", "version-failed", ":pointerover"),
                Resource(Border.BorderBrushProperty, "color-destructive.brush"));

            Add(styles, Classed(typeof(Border), "version-layer", "swap-dragging"),
                Set(Visual.OpacityProperty, 0.35));

            Add(styles, Classed(typeof(TextBlock), "version-number"),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            Add(styles, Classed(typeof(TextBlock), "version-origin"),
                Resource(TextBlock.FontFamilyProperty, "font-small"),
                Resource(TextBlock.FontSizeProperty, "font-size-small"),
                Set(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(TextBlock), "version-failed-note"),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"),
                Resource(TextBlock.ForegroundProperty, "color-destructive.brush"));

            // The swap button is invisible by default but still in the layout. The 150 ms
            // transition makes the opacity change from the next rule fade in and out.
            Add(styles, Classed(typeof(Button), "version-swap"),
                Set(Visual.OpacityProperty, 0.0),
                Set(Animatable.TransitionsProperty, OpacityTransition(TimeSpan.FromMilliseconds(150))));

            // Shows the swap button when its version-layer ancestor has the pointer over it or
            // holds keyboard focus anywhere inside it, so the button can still be reached without
            // a mouse.
            Add(styles,
                Selectors.Or(new[]
                {
                    Selectors.Class(Descendant(Classed(typeof(Border), "version-layer", ":pointerover"), typeof(Button)), "version-swap"),
                    Selectors.Class(Descendant(Classed(typeof(Border), "version-layer", ":focus-within"), typeof(Button)), "version-swap"),
                }),
                Set(Visual.OpacityProperty, 1.0));

            Add(styles, Classed(typeof(TextBlock), "module-version-number"),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            Add(styles,
                Selectors.Or(new[]
                {
                    Classed(typeof(TextBlock), "module-version-origin"),
                    Classed(typeof(TextBlock), "module-version-tag"),
                    Classed(typeof(TextBlock), "module-switch-reason"),
                }),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"),
                Set(Layoutable.MarginProperty, new Thickness(8, 0, 8, 0)),
                Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                Resource(TextBlock.ForegroundProperty, "color-muted-foreground.brush"));

            Add(styles, Classed(typeof(TextBlock), "module-detail-empty"),
                Resource(TextBlock.FontFamilyProperty, "font-secondary"),
                Resource(TextBlock.FontSizeProperty, "font-size-secondary"),
                Resource(TextBlock.ForegroundProperty, "faint.brush"));

            Add(styles, Classed(typeof(TextBlock), "module-log"),
                Resource(TextBlock.FontFamilyProperty, "font-code"),
                Resource(TextBlock.FontSizeProperty, "font-size-code"));

            // Run is a text element inside a TextBlock's inlines, so the foreground is set through
            // TextElement's property, which colours only that run.
            Add(styles, Classed(typeof(Run), "module-log-error"),
                Resource(TextElement.ForegroundProperty, "color-destructive.brush"));

            Add(styles, Classed(typeof(Run), "module-log-warning"),
                Resource(TextElement.ForegroundProperty, "color-warning.brush"));
        }

        /// <summary>
        /// Builds one Style from a selector and its setters, in the order given, and appends it to
        /// the end of the collection, which is what gives later calls precedence when rules
        /// conflict. With no setters it still adds an empty style.
        /// </summary>
        private static void Add(Styles styles, Selector selector, params SetterBase[] setters)
        {
            var style = new Style { Selector = selector };
            foreach (var setter in setters)
                style.Setters.Add(setter);
            styles.Add(style);
        }

        /// <summary>
        /// Starts from an OfType selector for the exact type and chains one class test per name, so
        /// every listed class must be present. For example, Classed(typeof(Border), "plugin-chip",
        /// "plugin-chip-running") matches only a Border carrying both classes. A name beginning
        /// with a colon, such as ":pointerover", is tested as a pseudo-class. With no names it
        /// matches every control of that type.
        /// </summary>
        private static Selector Classed(Type type, params string[] classes)
        {
            // OfType matches the control's style key exactly, so a subclass that reports its own
            // style key is not matched by a rule written for its base type.
            var selector = Selectors.OfType(null, type);
            foreach (var name in classes)
                selector = Selectors.Class(selector, name);
            return selector;
        }

        /// <summary>
        /// Adds a direct-child step and then a type test. The result matches a control of the given
        /// type whose logical parent matches the parent selector.
        /// </summary>
        private static Selector Child(Selector parent, Type type) =>
            Selectors.OfType(Selectors.Child(parent), type);

        /// <summary>
        /// Like Child, but the ancestor matching the parent selector may be at any depth above the
        /// control.
        /// </summary>
        private static Selector Descendant(Selector parent, Type type) =>
            Selectors.OfType(Selectors.Descendant(parent), type);

        /// <summary>
        /// The value is stored as given. Reference values such as the shared transparent brush and
        /// the Transitions objects built per call are what the setter applies to the control.
        /// </summary>
        private static Setter Set(AvaloniaProperty property, object value) =>
            new Setter(property, value);

        /// <summary>
        /// Wraps the key in a dynamic resource lookup, resolved against the control's resource
        /// scope at run time. A theme or resource change then updates the property without the
        /// styles being rebuilt.
        /// </summary>
        private static Setter Resource(AvaloniaProperty property, string key) =>
            new Setter(property, new DynamicResourceExtension(key));

        /// <summary>
        /// Returns a new Transitions list holding a single opacity transition each time it is
        /// called, so each style that uses it gets its own list instead of sharing one instance.
        /// </summary>
        private static Transitions OpacityTransition(TimeSpan duration) =>
            new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = duration },
            };
    }
}
