/*
 * Provides a named, tagged slot whose content and four surrounding parts (before, after, inside
 * start, inside end) are styled properties for a control template to show. Scope records which
 * project and session the slot belongs to. While the slot is in the visual tree, it is registered
 * with the static Presenter: it is added on attach and removed on detach. A slot that attaches
 * while Presenter is null is not added if Presenter is set later.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Taldenix.Agent.Common.UI.Composition;

/// <summary>A replaceable slot in a surface. Registers itself with the presenter while attached.</summary>
public sealed class CompositionTarget : TemplatedControl
{
	/// <summary>
	/// No default value is registered, so TargetName reads null until it is set, even though its
	/// type is non-nullable.
	/// </summary>
	public static readonly StyledProperty<string> TargetNameProperty =
		AvaloniaProperty.Register<CompositionTarget, string>(nameof(TargetName));

	/// <summary>
	/// Defaults to an empty array, so Tags is not null unless null is assigned.
	/// </summary>
	public static readonly StyledProperty<IReadOnlyList<string>> TagsProperty =
		AvaloniaProperty.Register<CompositionTarget, IReadOnlyList<string>>(nameof(Tags), Array.Empty<string>());

	/// <summary>
	/// The default is one SurfaceScopeContext instance shared by every slot that leaves Scope
	/// unset; both its ids are null, and as a record it compares equal to any other empty scope.
	/// </summary>
	public static readonly StyledProperty<SurfaceScopeContext> ScopeProperty =
		AvaloniaProperty.Register<CompositionTarget, SurfaceScopeContext>(nameof(Scope), new SurfaceScopeContext());

	public static readonly StyledProperty<object?> ContentProperty =
		AvaloniaProperty.Register<CompositionTarget, object?>(nameof(Content));

	public static readonly StyledProperty<object?> BeforeProperty =
		AvaloniaProperty.Register<CompositionTarget, object?>(nameof(Before));

	public static readonly StyledProperty<object?> AfterProperty =
		AvaloniaProperty.Register<CompositionTarget, object?>(nameof(After));

	public static readonly StyledProperty<object?> InsideStartProperty =
		AvaloniaProperty.Register<CompositionTarget, object?>(nameof(InsideStart));

	public static readonly StyledProperty<object?> InsideEndProperty =
		AvaloniaProperty.Register<CompositionTarget, object?>(nameof(InsideEnd));

	/// <summary>Supplied by the app; targets add themselves on attach and remove themselves on detach.</summary>
	public static ICompositionPresenter? Presenter { get; set; }

	public string TargetName { get => GetValue(TargetNameProperty); set => SetValue(TargetNameProperty, value); }

	public IReadOnlyList<string> Tags { get => GetValue(TagsProperty); set => SetValue(TagsProperty, value); }

	public SurfaceScopeContext Scope { get => GetValue(ScopeProperty); set => SetValue(ScopeProperty, value); }

	public object? Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

	public object? Before { get => GetValue(BeforeProperty); set => SetValue(BeforeProperty, value); }

	public object? After { get => GetValue(AfterProperty); set => SetValue(AfterProperty, value); }

	public object? InsideStart { get => GetValue(InsideStartProperty); set => SetValue(InsideStartProperty, value); }

	public object? InsideEnd { get => GetValue(InsideEndProperty); set => SetValue(InsideEndProperty, value); }

	protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// Base attach runs first, so the slot is fully attached when the presenter receives it.
		Presenter?.Add(this);
	}

	protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
	{
		// Removal happens before base detach, the reverse of the attach order, so the presenter
		// drops the slot while it is still in the tree.
		Presenter?.Remove(this);
		base.OnDetachedFromVisualTree(e);
	}
}
