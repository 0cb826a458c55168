/*
 * Immutable record holding one remote tool source's key, status text, nullable enabled flag, and
 * its tool and action lists.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteToolSourceInstance(
    string SourceKey,
    string Name,
    string Scope,
    string Status,
    bool Direct,
    bool? Enabled,
    IReadOnlyList<RemoteToolSourceTool> Tools,
    IReadOnlyList<RemoteToolSourceAction> Actions,
    string Diagnostic,
    string State,
    string Tone,
    string ControlKey);
