using Avalonia;
using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Composition;

/// <summary>Marks a control so the appearance editor can reach it by section name.</summary>
public static class AppearanceSection
{
	/// <summary>The section a control belongs to.</summary>
	public static readonly AttachedProperty<string?> NameProperty =
		AvaloniaProperty.RegisterAttached<Control, string?>("Name", typeof(AppearanceSection));

	/// <summary>
	/// The registry is told about every change on any control, including a change to null; nothing
	/// is reported while Registry is null.
	/// </summary>
	static AppearanceSection() =>
		NameProperty.Changed.AddClassHandler<Control>((control, change) =>
			Registry?.SectionChanged(control, change.GetNewValue<string?>()));

	/// <summary>Told about section changes when the app supplies it.</summary>
	public static IAppearanceSectionRegistry? Registry { get; set; }

	public static string? GetName(Control control) => control.GetValue(NameProperty);

	public static void SetName(Control control, string? section) => control.SetValue(NameProperty, section);
}
