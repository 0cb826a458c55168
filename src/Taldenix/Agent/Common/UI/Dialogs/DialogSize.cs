/*
 * Lists dialog sizes; Large is an alias with the same value as Wide.
 */
namespace Taldenix.Agent.Common.UI.Dialogs;

public enum DialogSize
{
	Narrow,
	Medium,
	Wide,
	Large = Wide
}
