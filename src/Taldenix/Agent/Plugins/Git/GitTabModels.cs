using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia;
using Avalonia.Data.Converters;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>A changed path with its change kind and whether it is staged.</summary>
internal sealed record GitChangeRow(string? Path, string? OriginalPath, GitChangeKind Kind, bool Staged);

/// <summary>A local branch, or an origin-tracking branch when <see cref="Origin" /> is true.</summary>
internal sealed record GitBranchRow(
    string RefName,
    string DisplayName,
    bool Origin,
    bool Current,
    string? CheckedOutElsewhere,
    int? Ahead,
    int? Behind);

/// <summary>One commit in an object history.</summary>
internal sealed record GitHistoryRow(
    string Oid,
    string ShortOid,
    string Subject,
    string Author,
    DateTimeOffset AuthorTime,
    string? PathAtCommit);

/// <summary>A page of one path's commit history.</summary>
internal sealed record GitHistoryShown(string Path, string ResolvedOid, ShownList<GitHistoryRow> Rows, bool HasMore);

/// <summary>A commit row.</summary>
internal sealed record GitCommitRow(
    string Oid,
    string ShortOid,
    string Subject,
    string Author,
    DateTimeOffset AuthorTime);

/// <summary>A side of the compare picker.</summary>
internal abstract record GitSide;

/// <summary>
/// The working-tree side of the compare picker. It holds no data, so record equality makes every
/// instance equal to every other one.
/// </summary>
internal sealed record WorkingTreeSide : GitSide;

/// <summary>
/// The index side of the compare picker, tied to one path. Record equality compares the path and
/// the type, so two index sides for the same path are equal and an index side never equals a
/// working-tree side.
/// </summary>
internal sealed record IndexSide(string Path) : GitSide;
