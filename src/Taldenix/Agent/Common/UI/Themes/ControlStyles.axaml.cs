/*
 * Builds Avalonia style objects for ControlStyles: a ControlTheme for ToggleButton in Build_1 and
 * a ControlTheme for Expander in Build_4. Each Build method gets a fresh context from
 * CreateContext, then pushes and pops every object it is filling so markup extensions see the
 * right parent chain. Control templates and the focus adorner are not built up front. Their
 * content is a factory that calls Build_2, Build_3 or Build_5 with the same context whenever a
 * control needs a fresh visual tree. Resource keys such as "radius-sm" are stored as
 * dynamic-resource bindings, so later resource changes reach controls that already exist.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Taldenix.Agent.Common.UI.Themes;

public sealed partial class ControlStyles : global::Avalonia.Styling.Styles
{
    /// <summary>
    /// Optional hook for ta: while it is non-null, ta passes the instance to it and skips the sz
    /// path entirely.
    /// </summary>
    private static global::System.Action<object>? sy;
    /// <summary>
    /// Fills a ControlStyles instance, either through sy when set or otherwise through sz.
    /// </summary>
    private static void ta(ControlStyles e)
    {
        // A set sy takes precedence, and the early return means sz never runs in that case.
        if (sy is not null) 
        { 
            sy(e);
            return;
        }
        // The root service provider is created with no parent provider, so no enclosing root
        // object is passed to CreateContext from here.
        sz(global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.CreateRootServiceProviderV3((global::System.IServiceProvider?)null), e);
    }
    private partial class XamlClosure_1 
    {
        /// <summary>
        /// Builds the ToggleButton ControlTheme: base setters, a focus adorner, a control template,
        /// a ":checked" chevron rotation and a ":pointerover" colour change, and returns the theme.
        /// </summary>
        public static unsafe object Build_1(global::System.IServiceProvider e)
        {
            // Every nested object below is built against this context, and its parent stack must
            // be balanced by the final PopParent before return.
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> x = CreateContext(e);
            global::Avalonia.Styling.ControlTheme @if = new global::Avalonia.Styling.ControlTheme();
            global::Avalonia.Styling.ControlTheme y = @if;
            // Makes the theme the current parent while its setters are created; this is matched by
            // the PopParent just before return.
            x.PushParent(y);
            y.TargetType = typeof(global::Avalonia.Controls.Primitives.ToggleButton);
            // y, @if, @in, amu, ang and ano all name this one ControlTheme, so every Add in this
            // method lands on the same theme.
            global::Avalonia.Styling.ControlTheme @in = y;
            ((global::Avalonia.Styling.StyleBase)y).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                // Background starts as a fixed immutable brush built from a packed colour value;
                // the ":pointerover" style below replaces it with a resource brush.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty
                , Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
            });
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty
                , Value = (object)new global::Avalonia.Thickness(0D, 0D, 0D, 0D)
            });
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                // Thickness takes left, top, right, bottom, so this gives 8 units of horizontal
                // and 5 of vertical inner spacing; Build_3 binds its header Border's Padding to
                // this value.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty
                , Value = (object)new global::Avalonia.Thickness(8.0D, 5.0D, 8.0D, 5.0D)
            });
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                // A zero MinHeight lets the button shrink to its content plus the 5+5 vertical
                // padding.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MinHeightProperty
                , Value = (object)0D
            });
            // The CornerRadius setter is built step by step rather than with an initializer
            // because its value comes from a markup extension that needs the parent stack.
            global::Avalonia.Styling.ControlTheme amu = @in;
            global::Avalonia.Styling.Setter amv = new global::Avalonia.Styling.Setter();
            global::Avalonia.Styling.Setter @as = amv;
            x.PushParent(@as);
            @as.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty;
            global::Avalonia.Styling.Setter amw = @as;
            // "radius-sm" is looked up as a dynamic resource, so the value is a binding that
            // follows the resource rather than a copied value.
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension amx = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"radius-sm");
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> amy = x;
            // ProvideTargetProperty is set only for the duration of ProvideValue and cleared right
            // after, so the next extension does not see a stale target.
            x.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.amf();
            global::Avalonia.Data.BindingBase amz = amx.ProvideValue((global::System.IServiceProvider)amy);
            x.ProvideTargetProperty = null;
            // The setter stores the binding itself; Avalonia resolves it per control when the
            // theme is applied.
            amw.Value = (object)amz;
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)amu).Add((global::Avalonia.Styling.SetterBase)amv);
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                // The button hugs the left edge of its container instead of stretching, and its
                // content is also left-aligned and vertically centred.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty
                , Value = (object)global::Avalonia.Layout.HorizontalAlignment.Left
            });
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty
                , Value = (object)global::Avalonia.Layout.HorizontalAlignment.Left
            });
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty
                , Value = (object)global::Avalonia.Layout.VerticalAlignment.Center
            });
            global::Avalonia.Styling.ControlTheme ang = @in;
            global::Avalonia.Styling.Setter anh = new global::Avalonia.Styling.Setter();
            @as = anh;
            x.PushParent(@as);
            // The focus adorner is a FocusAdornerTemplate whose content is a deferred factory.
            // Build_2 runs each time an adorner is instantiated, and the template is pushed as
            // parent while the factory is set up.
            @as.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Control.FocusAdornerProperty;
            global::Avalonia.Styling.Setter ani = @as;
            global::Avalonia.Markup.Xaml.Templates.FocusAdornerTemplate anj = new global::Avalonia.Markup.Xaml.Templates.FocusAdornerTemplate();
            global::Avalonia.Markup.Xaml.Templates.FocusAdornerTemplate by = anj;
            x.PushParent(by);
            ((global::Avalonia.Markup.Xaml.Templates.Template)by).Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint) (delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_2), x);
            x.PopParent();
            ani.Value = (object)anj;
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)ang).Add((global::Avalonia.Styling.SetterBase)anh);
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                // The ToggleButton template is likewise deferred, and Build_3 produces a new
                // header tree for each templated control.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty
                , Value = (object)new global::Avalonia.Markup.Xaml.Templates.ControlTemplate()
                {
                    Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint) (delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_3), x)
                }
            });
            // Nested styles added to the theme below apply only while their selector matches on
            // the same control.
            global::Avalonia.Styling.ControlTheme ano = @in;
            global::Avalonia.Styling.Style anp = new global::Avalonia.Styling.Style();
            global::Avalonia.Styling.Style @do = anp;
            x.PushParent(@do);
            // Reads inside out: the nesting parent (the styled ToggleButton) with class
            // ":checked", then through its template, a Viewbox named "ExpanderChevron", the
            // element Build_3 creates.
            @do.Selector = global::Avalonia.Styling.Selectors.Name(global::Avalonia.Styling.Selectors.OfType(global::Avalonia.Styling.Selectors.Template(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector?)null), ":checked")), typeof(global::Avalonia.Controls.Viewbox)), "ExpanderChevron");
            global::Avalonia.Styling.Style anq = @do;
            global::Avalonia.Styling.Setter anr = new global::Avalonia.Styling.Setter();
            @as = anr;
            x.PushParent(@as);
            @as.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Visual.RenderTransformProperty;
            // The transform string is parsed with the invariant culture so number parsing does not
            // depend on the user's locale; a checked button shows the chevron turned 90 degrees.
            @as.Value = (object?)(global::Avalonia.Media.ITransform?)new global::Avalonia.Media.TransformConverter().ConvertFrom((global::System.ComponentModel.ITypeDescriptorContext?)x, global::System.Globalization.CultureInfo.InvariantCulture, (object)"rotate(90deg)");
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)anq).Add((global::Avalonia.Styling.SetterBase)anr);
            // Balances the PushParent of the checked style before the style is attached to the
            // theme.
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)ano).Add((global::Avalonia.Styling.IStyle)anp);
            // Second nested style, reusing the @do variable. ant and anu both name this new
            // ":pointerover" style, so both of its setters go into it.
            global::Avalonia.Styling.Style ans = new global::Avalonia.Styling.Style();
            @do = ans;
            x.PushParent(@do);
            @do.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector?)null), ":pointerover");
            global::Avalonia.Styling.Style ant = @do;
            global::Avalonia.Styling.Style anu = @do;
            global::Avalonia.Styling.Setter anv = new global::Avalonia.Styling.Setter();
            @as = anv;
            x.PushParent(@as);
            @as.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            global::Avalonia.Styling.Setter anw = @as;
            // On hover, Background switches from the fixed brush to the "text.brush.3" resource,
            // and Build_3 passes it to the header Border through its template binding.
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension anx = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"text.brush.3");
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> any = x;
            x.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.amf();
            global::Avalonia.Data.BindingBase anz = anx.ProvideValue((global::System.IServiceProvider)any);
            x.ProvideTargetProperty = null;
            anw.Value = (object)anz;
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)anu).Add((global::Avalonia.Styling.SetterBase)anv);
            global::Avalonia.Styling.Setter aoa = new global::Avalonia.Styling.Setter();
            @as = aoa;
            x.PushParent(@as);
            @as.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
            global::Avalonia.Styling.Setter aob = @as;
            // Foreground also follows a resource on hover; no base Foreground setter exists in
            // this theme, so outside hover the inherited or default value applies.
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension aoc = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"text.brush");
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> aod = x;
            x.ProvideTargetProperty = global::CompiledAvaloniaXaml.XamlIlHelpers.amf();
            global::Avalonia.Data.BindingBase aoe = aoc.ProvideValue((global::System.IServiceProvider)aod);
            x.ProvideTargetProperty = null;
            aob.Value = (object)aoe;
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)ant).Add((global::Avalonia.Styling.SetterBase)aoa);
            // Closes the pointerover style; the following Add attaches it to the theme.
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)@in).Add((global::Avalonia.Styling.IStyle)ans);
            // Final pop matches the theme's PushParent, leaving the context's parent stack as it
            // started.
            x.PopParent();
            return @if;
        }


        /// <summary>
        /// Creates the per-build context used for parent tracking, name scopes and resource lookup,
        /// and copies in the root object when the provider has one.
        /// </summary>
        public static unsafe global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> CreateContext(global::System.IServiceProvider e)
        {
            // The context receives the incoming provider, a one-element object array holding
            // fw.fx.Singleton, and the resource URI of the theme file as its base.
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> x = new global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles>(e, (object[])new object[]{(object)(object)global::CompiledAvaloniaXaml.fw.fx.Singleton}, (global::System.String?)"avares://Taldenix.Agent.Common.UI/Themes/ControlStyles.axaml");
            // A null provider is allowed: the context is still returned, only without a
            // RootObject.
            if (e is not null)
            {
                object y = e.GetService(typeof(global::Avalonia.Markup.Xaml.IRootObjectProvider));
                if (y is not null)
                {
                    // The provider's root is cast to ControlStyles, so the root must be a
                    // ControlStyles instance or null for this assignment to succeed.
                    y = ((global::Avalonia.Markup.Xaml.IRootObjectProvider)y).RootObject;
                    x.RootObject = (global::Taldenix.Agent.Common.UI.Themes.ControlStyles?)y;
                }
            }
            return x;
        }


        /// <summary>
        /// Builds one focus adorner visual: a 1-unit Border whose brush and corner radius come from
        /// resources.
        /// </summary>
        public static unsafe object Build_2(global::System.IServiceProvider e)
        {
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> x = CreateContext(e);
            // The Border is recorded as the context's IntermediateRoot before its properties are
            // set, so extensions evaluated below can reach it.
            x.IntermediateRoot = new global::Avalonia.Controls.Border();
            // BeginInit here and EndInit before return bracket all property setup on the Border.
            object @as = x.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)@as).BeginInit();
            global::Avalonia.Controls.Border y = (global::Avalonia.Controls.Border)@as;
            x.PushParent(y);
            object by = @as;
            global::Avalonia.Controls.Border @do = y;
            global::Avalonia.Controls.Border @if = y;
            // @if, @do and y are the same Border; the aliases only split the binding steps.
            global::Avalonia.StyledProperty<global::Avalonia.Media.IBrush?> @in = global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension @is = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"color-ring.brush");
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> on = x;
            // Unlike the style setters in Build_1, the target property here is the concrete Border
            // property being bound.
            x.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            global::Avalonia.Data.BindingBase @or = @is.ProvideValue((global::System.IServiceProvider)on);
            x.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)@if).Bind((global::Avalonia.AvaloniaProperty)@in, @or);
            // BorderThickness is a plain value of 1 on every side; only brush and radius track
            // resources.
            @do.BorderThickness = new global::Avalonia.Thickness(1d, 1d, 1d, 1d);
            global::Avalonia.StyledProperty<global::Avalonia.CornerRadius> to = global::Avalonia.Controls.Border.CornerRadiusProperty;
            global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension @add = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"radius-sm");
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> amr = x;
            x.ProvideTargetProperty = global::Avalonia.Controls.Border.CornerRadiusProperty;
            global::Avalonia.Data.BindingBase ams = @add.ProvideValue((global::System.IServiceProvider)amr);
            x.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)@do).Bind((global::Avalonia.AvaloniaProperty)to, ams);
            // Pops the Border pushed at the start; EndInit follows only after all bindings exist.
            x.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)by).EndInit();
            // Returns the Border as object, because the deferred factory expects the built visual.
            return @as;
        }


        /// <summary>
        /// Builds the ToggleButton's visual tree: a named Border holding a DockPanel with a chevron
        /// Viewbox on the left and a ContentPresenter filling the rest.
        /// </summary>
        public static unsafe object Build_3(global::System.IServiceProvider e)
        {
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> x = CreateContext(e);
            // Each call creates a new Border, so every ToggleButton using the theme gets its own
            // tree.
            x.IntermediateRoot = new global::Avalonia.Controls.Border();
            object @in = x.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)@in).BeginInit();
            ((global::Avalonia.StyledElement)@in).Name = "ExpanderHeaderRow";
            // The name is also registered in the template's name scope so name lookups inside the
            // template can find this Border.
            object y = @in;
            x.AvaloniaNameScope.Register((string?)"ExpanderHeaderRow", y);
            // Background, CornerRadius and Padding below are template bindings to the
            // ToggleButton, so theme setters and the ":pointerover" background show up on this
            // Border.
            object @is = @in;
            object on = @is;
            ((global::Avalonia.AvaloniaObject)on).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.BackgroundProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty).ProvideValue());
            ((global::Avalonia.AvaloniaObject)on).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Border.CornerRadiusProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty).ProvideValue());
            ((global::Avalonia.AvaloniaObject)on).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Decorator.PaddingProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty).ProvideValue());
            object amx = on;
            global::Avalonia.Controls.DockPanel amy = new global::Avalonia.Controls.DockPanel();
            // The DockPanel becomes the Border's only Child; its BeginInit is closed by the
            // EndInit calls near the end, after the last child is configured.
            global::Avalonia.Controls.DockPanel @as = amy;
            ((global::System.ComponentModel.ISupportInitialize)amy).BeginInit();
            ((global::Avalonia.Controls.Decorator)amx).Child = (global::Avalonia.Controls.Control?)amy;
            global::Avalonia.Controls.DockPanel amz = @as;
            global::Avalonia.Controls.DockPanel ana = @as;
            global::Avalonia.Controls.DockPanel anb = @as;
            global::Avalonia.Controls.Controls anc = ((global::Avalonia.Controls.Panel)@as).Children;
            // The Viewbox is added to the DockPanel's children before its properties are set,
            // which places it first in dock order.
            global::Avalonia.Controls.Viewbox @and = new global::Avalonia.Controls.Viewbox();
            global::Avalonia.Controls.Viewbox by = @and;
            ((global::System.ComponentModel.ISupportInitialize)@and).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)anc).Add((global::Avalonia.Controls.Control)@and);
            global::Avalonia.Controls.Viewbox ane = by;
            // This name must stay "ExpanderChevron": the ":checked" style in Build_1 selects a
            // Viewbox by exactly this name to rotate it.
            global::Avalonia.Controls.Viewbox anf = by;
            ((global::Avalonia.StyledElement)by).Name = "ExpanderChevron";
            y = by;
            x.AvaloniaNameScope.Register((string?)"ExpanderChevron", y);
            ((global::Avalonia.AvaloniaObject)anf).SetValue<global::Avalonia.Controls.Dock>((global::Avalonia.StyledProperty<global::Avalonia.Controls.Dock>)global::Avalonia.Controls.DockPanel.DockProperty, (global::Avalonia.Controls.Dock)global::Avalonia.Controls.Dock.Left, (global::Avalonia.Data.BindingPriority)2);
            ((global::Avalonia.AvaloniaObject)anf).SetValue<double>(global::Avalonia.Layout.Layoutable.WidthProperty, 10d, (global::Avalonia.Data.BindingPriority)2);
            ((global::Avalonia.AvaloniaObject)anf).SetValue<double>(global::Avalonia.Layout.Layoutable.HeightProperty, 10d, (global::Avalonia.Data.BindingPriority)2);
            ((global::Avalonia.AvaloniaObject)anf).SetValue<global::Avalonia.Thickness>(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0d, 0d, 8d, 0d), (global::Avalonia.Data.BindingPriority)2);
            ((global::Avalonia.AvaloniaObject)anf).SetValue<global::Avalonia.Layout.VerticalAlignment>(global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, (global::Avalonia.Layout.VerticalAlignment)global::Avalonia.Layout.VerticalAlignment.Center, (global::Avalonia.Data.BindingPriority)2);
            // The chevron is 10 by 10, docked left with an 8-unit right margin, and the Viewbox
            // scales the Icon inside to that box.
            global::Avalonia.Controls.Viewbox ang = anf;
            // The Icon's Source is set to AppIcons.Chevron, the glyph that the ":checked" style
            // rotates.
            global::Taldenix.Agent.Common.UI.Icons.Icon anh = new global::Taldenix.Agent.Common.UI.Icons.Icon();
            global::Taldenix.Agent.Common.UI.Icons.Icon @do = anh;
            ((global::System.ComponentModel.ISupportInitialize)anh).BeginInit();
            ang.Child = (global::Avalonia.Controls.Control?)anh;
            global::Taldenix.Agent.Common.UI.Icons.Icon ani = @do;
            ((global::Avalonia.AvaloniaObject)ani).SetValue<global::Taldenix.Agent.Common.UI.Icons.IconSource>((global::Avalonia.StyledProperty<global::Taldenix.Agent.Common.UI.Icons.IconSource>)global::Taldenix.Agent.Common.UI.Icons.Icon.SourceProperty, (global::Taldenix.Agent.Common.UI.Icons.IconSource)global::Taldenix.Agent.Common.UI.Icons.AppIcons.Chevron, (global::Avalonia.Data.BindingPriority)2);
            ((global::System.ComponentModel.ISupportInitialize)ani).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)ane).EndInit();
            // The Icon and the Viewbox have already been closed with EndInit, innermost first,
            // before the second DockPanel child is started.
            global::Avalonia.Controls.Controls anj = ((global::Avalonia.Controls.Panel)ana).Children;
            // As the last DockPanel child with no Dock set, the ContentPresenter takes the
            // remaining space under DockPanel's default last-child fill.
            global::Avalonia.Controls.Presenters.ContentPresenter ank = new global::Avalonia.Controls.Presenters.ContentPresenter();
            global::Avalonia.Controls.Presenters.ContentPresenter @if = ank;
            ((global::System.ComponentModel.ISupportInitialize)ank).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)anj).Add((global::Avalonia.Controls.Control)ank);
            global::Avalonia.Controls.Presenters.ContentPresenter anl = @if;
            global::Avalonia.Controls.Presenters.ContentPresenter anm = @if;
            ((global::Avalonia.StyledElement)@if).Name = "PART_ContentPresenter";
            y = @if;
            // The name "PART_ContentPresenter" is registered in the template name scope.
            x.AvaloniaNameScope.Register((string?)"PART_ContentPresenter", y);
            // Content is assigned through XamlDynamicSetters.aml, while ContentTemplate and both
            // content alignments are bound directly to the ToggleButton's ContentControl
            // properties.
            global::CompiledAvaloniaXaml.XamlDynamicSetters.aml(anm, (global::Avalonia.Data.BindingPriority)2, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.ContentProperty).ProvideValue());
            ((global::Avalonia.AvaloniaObject)anm).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.ContentTemplateProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.ContentTemplateProperty).ProvideValue());
            ((global::Avalonia.AvaloniaObject)anm).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.HorizontalContentAlignmentProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty).ProvideValue());
            ((global::Avalonia.AvaloniaObject)anm).Bind((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Presenters.ContentPresenter.VerticalContentAlignmentProperty, new global::Avalonia.Data.TemplateBinding((global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty).ProvideValue());
            ((global::System.ComponentModel.ISupportInitialize)anl).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)amz).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)@is).EndInit();
            // Returns the outer Border after EndInit has run on the presenter, then the DockPanel,
            // then the Border, closing initialization from the inside out.
            return @in;
        }


        /// <summary>
        /// Builds the Expander ControlTheme: flat base setters and a template whose content is
        /// produced lazily by Build_5.
        /// </summary>
        public static unsafe object Build_4(global::System.IServiceProvider e)
        {
            // Uses its own context, so its parent stack is independent of the one in Build_1.
            global::CompiledAvaloniaXaml.XamlIlContext.Context<ControlStyles> x = CreateContext(e);
            global::Avalonia.Styling.ControlTheme @do = new global::Avalonia.Styling.ControlTheme();
            global::Avalonia.Styling.ControlTheme y = @do;
            x.PushParent(y);
            // @do, y and @if all name this theme, so every Add below goes to it.
            y.TargetType = typeof(global::Avalonia.Controls.Expander);
            global::Avalonia.Styling.ControlTheme @if = y;
            ((global::Avalonia.Styling.StyleBase)y).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                // Same fixed background and zero border as the ToggleButton theme, but with zero
                // padding and content stretched vertically instead of centred.
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty
                , Value = (object)new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u)
            });
            ((global::Avalonia.Styling.StyleBase)@if).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty
                , Value = (object)new global::Avalonia.Thickness(0D, 0D, 0D, 0D)
            });
            ((global::Avalonia.Styling.StyleBase)@if).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty
                , Value = (object)new global::Avalonia.Thickness(0D, 0D, 0D, 0D)
            });
            ((global::Avalonia.Styling.StyleBase)@if).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty
                , Value = (object)global::Avalonia.Layout.HorizontalAlignment.Left
            });
            ((global::Avalonia.Styling.StyleBase)@if).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter()
            {
                Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.ContentControl.VerticalContentAlignmentProperty
                , Value = (object)global::Avalonia.Layout.VerticalAlignment.Stretch
            });
            // The Template setter is built in steps so the setter and then the ControlTemplate can
            // each be pushed as parent while the deferred content is attached.
            global::Avalonia.Styling.Setter amv = new global::Avalonia.Styling.Setter();
            global::Avalonia.Styling.Setter @as = amv;
            x.PushParent(@as);
            @as.Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
            global::Avalonia.Styling.Setter amw = @as;
            global::Avalonia.Markup.Xaml.Templates.ControlTemplate amx = new global::Avalonia.Markup.Xaml.Templates.ControlTemplate();
            global::Avalonia.Markup.Xaml.Templates.ControlTemplate by = amx;
            // Build_5 is stored as a factory, not called here; it runs once for each Expander that
            // applies the template.
            x.PushParent(by);
            by.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint) (delegate*<global::System.IServiceProvider, object>)(&XamlClosure_1.Build_5), x);
            x.PopParent();
            amw.Value = (object)amx;
            x.PopParent();
            ((global::Avalonia.Styling.StyleBase)@if).Add((global::Avalonia.Styling.SetterBase)amv);
            // Pops the theme, balancing the first PushParent so the context ends with an empty
            // parent stack.
            x.PopParent();
            // Returns the finished Expander theme; no nested state styles are added to it in this
            // method.
            return @do;
        }
    }
}
