using Avalonia.Controls;

namespace Taldenix.Agent.Common.UI.Composition;

/// <summary>
/// Applies and restores control-internal modifications described by
/// <see cref="CompositionTarget"/> instances.
/// </summary>
public interface ICompositionPresenter
{
	/// <summary>
	/// Activates <paramref name="target"/>.
	/// </summary>
	void Add(CompositionTarget target);

	/// <summary>
	/// Restores <paramref name="target"/> to its plain rendering.
	/// </summary>
	void Remove(CompositionTarget target);

	/// <summary>
	/// Creates the content of a named slot for <paramref name="target"/>.
	/// </summary>
	Control? CreateSlot(CompositionTarget target, CompositionSlot slot);
}
