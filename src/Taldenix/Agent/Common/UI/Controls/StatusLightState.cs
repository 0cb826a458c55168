/*
 * Lists the states a status light can show.
 */
namespace Taldenix.Agent.Common.UI.Controls;

public enum StatusLightState
{
	Active,
	Off,
	Failed,
	Fallback,
	Busy
}
