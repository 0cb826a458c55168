/*
 * Records an extension's runtime kind plus optional turn-context handler settings: handler id,
 * fail-on-error flag, timeout seconds.
 */
using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record ExtensionDeclaration(
    ExtensionRuntimeKind Runtime,
    TurnContextDeclaration? TurnContext);

public sealed record TurnContextDeclaration(
    string HandlerId,
    bool FailTurnOnError,
    int TimeoutSeconds);
