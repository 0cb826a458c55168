/*
 * Lists button sizes; Sm, Compact, Inline and Medium are aliases sharing their target member's
 * value.
 */
namespace Taldenix.Agent.Common.UI.Controls;

public enum ButtonSize
{
	Default,
	Small,
	ExtraSmall,
	Large,
	Sm = Small,
	Compact = Small,
	Inline = ExtraSmall,
	Medium = Default
}
