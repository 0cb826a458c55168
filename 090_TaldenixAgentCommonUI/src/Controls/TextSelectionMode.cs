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
	Include
}
