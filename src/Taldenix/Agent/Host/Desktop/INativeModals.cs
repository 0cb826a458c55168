/*
 * Reports whether a native dialog is open and which; Enter returns a disposable scope.
 */
namespace Taldenix.Agent.Host.Desktop;

internal interface INativeModals
{
    bool IsOpen { get; }

    long Generation { get; }

    string? Current { get; }

    IDisposable Enter(string dialog);
}
