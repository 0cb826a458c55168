namespace Taldenix.Agent.Common.UI.Composition;

/// <summary>
/// Named injection point relative to a control's visual tree.
/// </summary>
public enum CompositionSlot
{
	/// <summary>Outside the control's box, directly before its root (sibling injection).</summary>
	Before,

	/// <summary>Outside the control's box, directly after its root (sibling injection).</summary>
	After,

	/// <summary>Inside the control's box, before its own content.</summary>
	InsideStart,

	/// <summary>Inside the control's box, after its own content.</summary>
	InsideEnd
}
