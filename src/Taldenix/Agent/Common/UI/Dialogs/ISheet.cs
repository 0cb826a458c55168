/*
 * A sheet that is disposed asynchronously and whose Completion task yields a bool result.
 */
namespace Taldenix.Agent.Common.UI.Dialogs;

public interface ISheet : IAsyncDisposable
{
	Task<bool> Completion { get; }

	void Complete();

	void RequestDismiss();
}
