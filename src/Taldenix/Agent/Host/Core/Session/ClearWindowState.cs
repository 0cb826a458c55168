namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Where a session's clear stands: its window is open but the clear is not yet decided, or the
/// clear is running.
/// </summary>
internal enum ClearWindowState { Unresolved, Executing }
