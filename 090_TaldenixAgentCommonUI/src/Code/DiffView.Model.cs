using System.Buffers;

namespace Taldenix.Agent.Common.UI.Code;

public enum DiffLineKind
{
	Context,
	Add,
	Remove
}

/// <summary>
/// None is the zero value, so default(LineEnding) means no ending.
/// </summary>
public enum LineEnding
{
	None,
	Lf,
	CrLf,
	Cr
}
