/*
 * Declares a single read of window conditions, done on desktop from focus, window state and
 * visibility.
 */
namespace Taldenix.Agent.Host.Desktop;

internal interface IWindowConditions
{
    WindowConditions Read();
}
