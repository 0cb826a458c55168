using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Composition;

/// <summary>
/// Receives notice when a named section of a control changes, so that an active
/// appearance treatment can address that section.
/// </summary>
public interface IAppearanceSectionRegistry
{
	/// <summary>
	/// Called whenever a control reports a named section element as ready/changed.
	/// </summary>
	void SectionChanged(Control control, string section);
}
