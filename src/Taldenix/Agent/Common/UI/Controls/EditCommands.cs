/*
 * Names the edit commands and the interfaces a control implements to carry them out.
 */
namespace Taldenix.Agent.Common.UI.Controls;

public enum EditCommand
{
	Undo,
	Redo,
	Cut,
	Copy,
	Paste,
	Delete,
	SelectAll
}

public interface IEditCommandTarget
{
	bool CanCopy { get; }

	void Copy();

	void SelectAll();
}

/// <summary>
/// Text targets add cut and paste to the copy and select-all base contract.
/// </summary>
public interface ITextEditTarget : IEditCommandTarget
{
	bool CanCut { get; }

	bool CanPaste { get; }

	void Cut();

	void Paste();
}
