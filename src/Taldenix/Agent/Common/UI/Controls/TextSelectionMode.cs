using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Taldenix.Agent.Common.UI.Controls;

/// <summary>Which rendered blocks an extraction includes.</summary>
public enum TextSelectionMode
{
	/// <summary>
	/// Auto is the zero value, so an unset mode means Auto.
	/// </summary>
	Auto,
	Skip,
	Include,
	/// <summary>Selectable text that also copies as a whole from its row's menu.</summary>
	Selectable,
	/// <summary>Selectable, while clicks pass through to the control beneath.</summary>
	SelectablePassThrough,
	/// <summary>A row whose text is selected as one block.</summary>
	Row,
	/// <summary>Text the element selects and copies itself.</summary>
	Manual,
	/// <summary>An interactive element; its text stays selectable.</summary>
	Interactive,
	/// <summary>Left out of selection, like Skip.</summary>
	Off,
	/// <summary>Left out of selection, like Skip.</summary>
	Suppress
}
