/*
 * Names the kind of hang detected; only a UI thread hang is defined.
 */
namespace Taldenix.Agent.Host.Desktop;

internal enum HangKind
{
    UiThread = 0,
}
