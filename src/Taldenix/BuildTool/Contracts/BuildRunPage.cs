/*
 * Immutable records returned by IBuildRuns: ReadAsync yields a BuildRunPage, CancelAsync a
 * BuildCancelView.
 */
using System.Collections.Generic;
using System.Text.Json;
namespace Taldenix.BuildTool.Contracts;
public sealed record BuildRunPage(string Section,JsonElement Frame,
  IReadOnlyList<JsonElement> Units,int? Next);
public sealed record BuildCancelView(bool CancellationRequested,
  string TerminalState,bool Settled);
