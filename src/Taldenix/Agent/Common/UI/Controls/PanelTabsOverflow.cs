/*
 * Two ways to handle panel tabs that overflow: trimming them or scrolling.
 */
namespace Taldenix.Agent.Common.UI.Controls;

public enum PanelTabsOverflow
{
	Trim,
	Scroll
}
