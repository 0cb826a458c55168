/*
 * Contract for activating and settling a process's windows and asking which process is frontmost
 * or owns a screen point.
 */
namespace Taldenix.Agent.Host.AgenticTools.Common;

internal interface IWindowServer
{
    int ProcessId { get; }

    void Activate();

    void Settle();

    int? FrontmostProcess();

    int? OwnerAt(ScreenPoint point);
}
