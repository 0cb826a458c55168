/*
 * Exposes PosixPseudoTerminal.Open through IPseudoTerminalFactory, opening a terminal at the
 * requested size.
 */
using System.Runtime.Versioning;

namespace Taldenix.Agent.Host.Infrastructure;

[SupportedOSPlatform("macos")]
[SupportedOSPlatform("linux")]
internal sealed class PosixPseudoTerminalFactory : IPseudoTerminalFactory
{
    public IPseudoTerminalDevice Open(Taldenix.Agent.Sdk.TerminalSize size)
        => PosixPseudoTerminal.Open(size);
}
