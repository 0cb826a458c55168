/*
 * Declares an exit step that receives the report describing a hang.
 */
namespace Taldenix.Agent.Host.Desktop;

internal interface IHangExit
{
    void Exit(HangReport report);
}
