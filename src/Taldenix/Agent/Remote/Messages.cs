using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

/// <summary>
/// Outcome of a remote sign-in: either the agent is already signed in, an interactive
/// grant is in progress, or the request failed with a <c>Message</c>.
/// </summary>
/// <param name="FlowId">The id of the sign-in flow, or <c>Guid.Empty</c> when sign-in had nothing to start.</param>
/// <param name="Succeeded"><c>true</c> when the session was already in hand and reached.</param>
/// <param name="InProgress"><c>true</c> when an interactive flow was started.</param>
/// <param name="Message">A human-readable outcome, used on failure.</param>
public sealed record RemoteSignInResult(Guid FlowId, bool Succeeded, bool InProgress, string Message);

/// <summary>
/// Ask the Remote for its local sessions. Answered by a
/// <see cref="RemoteTerminals"/>.
/// </summary>
/// <param name="ProjectId">The project whose terminal shells to list.</param>
public sealed record RemoteTerminalsList(Guid ProjectId);

/// <summary>The local PTY sessions the Remote currently holds, for one project.</summary>
/// <param name="Shells">One entry per live local session, a projection safe to serialize.</param>
public sealed record RemoteTerminals(IReadOnlyList<RemoteTerminalShell> Shells);

/// <summary>One local PTY session as reported by the Remote.</summary>
/// <param name="Id">The session's stable id.</param>
/// <param name="ProjectId">The project the session belongs to.</param>
/// <param name="Title">The session's display title.</param>
/// <param name="Started">When the session was opened.</param>
/// <param name="ExitCode">Null while the session is running; the shell's exit code once it ended.</param>
public sealed record RemoteTerminalShell(
    Guid Id,
    Guid ProjectId,
    string Title,
    DateTimeOffset Started,
    int? ExitCode);

/// <summary>Open a new terminal shell in a project (request). Answered by a
/// <see cref="RemoteTerminalOpened"/>.</summary>
/// <param name="ProjectId">The project the new shell spawns in.</param>
/// <param name="Cols">Initial pty width, in columns.</param>
/// <param name="Rows">Initial pty height, in rows.</param>
public sealed record RemoteTerminalOpen(Guid ProjectId, int Cols, int Rows);

/// <summary>The Remote opened a new local PTY session (result of <see cref="RemoteTerminalOpen"/>).</summary>
/// <param name="Shell">The new session, a safe serializable projection.</param>
public sealed record RemoteTerminalOpened(RemoteTerminalShell Shell);

/// <summary>Subscribe to a session's output (request).</summary>
/// <param name="ShellId">The session whose output to stream.</param>
/// <param name="Cols">Your terminal's width, in columns, so the shell can reconcile its size.</param>
/// <param name="Rows">Your terminal's height, in rows.</param>
public sealed record RemoteTerminalAttach(Guid ShellId, int Cols, int Rows);

/// <summary>Refers to one terminal session by its id.</summary>
/// <param name="ShellId">The session referred to.</param>
public sealed record RemoteTerminalRef(Guid ShellId);

/// <summary>Bytes typed at a session (request).</summary>
/// <param name="ShellId">The session receiving the keystrokes.</param>
/// <param name="Data">The raw input bytes, as a terminal sends them (a keystroke or a paste).</param>
public sealed record RemoteTerminalInput(Guid ShellId, byte[] Data);
