/*
 * Lists badge styles; Error and Danger are aliases with the same value as Destructive.
 */
namespace Taldenix.Agent.Common.UI.Controls;

public enum BadgeVariant
{
	Default,
	Secondary,
	Outline,
	Destructive,
	Success,
	Warning,
	Info,
	Error = Destructive,
	Danger = Destructive
}
