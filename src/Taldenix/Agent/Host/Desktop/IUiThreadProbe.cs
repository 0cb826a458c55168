/*
 * Declares one method that posts a callback for the UI thread to run.
 */
namespace Taldenix.Agent.Host.Desktop;

internal interface IUiThreadProbe
{
    void Post(Action callback);
}
