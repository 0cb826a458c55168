/*
 * Builds read-only AvaloniaEdit editors whose font and colours come from theme resources, and
 * sends their copy and select-all keys to a view. Create makes the editor and styles it through
 * Bind. RouteEdits is a separate call that adds the context menu and key routing to an editor.
 * Brush looks up a single brush once and returns a fallback when none is found.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Agent.Common.UI.Code;

/// <summary>
/// Display-only AvaloniaEdit editors.
/// </summary>
internal static class CodeEditors
{
	public static TextEditor Create(bool lineNumbers)
	{
		TextEditor editor = new()
		{
			IsReadOnly = true,
			ShowLineNumbers = lineNumbers,
			WordWrap = false,
			Document = new TextDocument(),
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Options =
			{
				EnableHyperlinks = false,
				EnableEmailHyperlinks = false,
				HighlightCurrentLine = false,
			},
		};
		// Moves the text 8 pixels in from the line-number gutter or the left edge.
		editor.TextArea.TextView.Margin = new Thickness(8, 0, 0, 0);
		// Each Bind follows its resource key as it changes, so a theme switch restyles the editor
		// without rebuilding it.
		Bind(editor, TemplatedControl.FontFamilyProperty, "font-code");
		Bind(editor, TemplatedControl.ForegroundProperty, "text.brush");
		Bind(editor, TemplatedControl.BackgroundProperty, "panel.brush");
		Bind(editor, TextEditor.LineNumbersForegroundProperty, "muted.brush");
		return editor;
	}

	/// <summary>Routes copy and select-all through the view.</summary>
	public static void RouteEdits(TextEditor editor, IEditCommandTarget view)
	{
		editor.ContextFlyout = SelectionMenu.Text;
		// Tunnel routing lets the view see the key first; once the event is marked handled, later
		// handlers that skip handled events ignore it.
		editor.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
		{
			Avalonia.Input.Platform.PlatformHotkeyConfiguration? keys = EditRouting.Keys;
			// With no platform hotkey table, no keys are routed and the editor keeps its normal
			// key handling.
			if (keys == null) return;
			if (keys.Copy.Any(gesture => gesture.Matches(e)))
			{
				view.Copy();
				e.Handled = true;
			}
			else if (keys.SelectAll.Any(gesture => gesture.Matches(e)))
			{
				view.SelectAll();
				e.Handled = true;
			}
		}, Avalonia.Interactivity.RoutingStrategies.Tunnel);
	}

	/// <summary>
	/// A missing resource becomes UnsetValue, so the property falls back to its default rather than
	/// to null.
	/// </summary>
	public static void Bind(Control control, AvaloniaProperty property, string key)
		=> control.Bind(property, control.GetResourceObservable(key, value => value ?? AvaloniaProperty.UnsetValue));

	/// <summary>
	/// Reads the brush once for the current theme variant, and it does not update later; a resource
	/// that is not a brush also gives the fallback.
	/// </summary>
	public static IBrush? Brush(Control control, string key, IBrush? fallback)
		=> control.TryFindResource(key, control.ActualThemeVariant, out object? value) && value is IBrush brush
			? brush : fallback;
}
