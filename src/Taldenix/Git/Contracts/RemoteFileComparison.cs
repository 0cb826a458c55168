using System.Collections.Generic;
using Taldenix.Agent.Common.UI.Code;

namespace Taldenix.Git.Contracts;

/// <summary>
/// A structured line-level comparison produced at the Host owner boundary.
/// </summary>
public sealed record RemoteFileComparison(
    string? BeforeLabel,
    string? AfterLabel,
    bool BeforeAbsent,
    bool AfterAbsent,
    IReadOnlyList<DiffHunk> Hunks);
