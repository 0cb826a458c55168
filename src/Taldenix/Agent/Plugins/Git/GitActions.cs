/*
 * Immutable records carry a request to show one file, with an optional old side and a required new
 * side, and the labels and texts loaded for it.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Git;
internal sealed record CommitSide(string Reference, string Path) : GitSide;
internal sealed record GitDocumentRequest(string Root, string Worktree, string Path, GitSide? Old, GitSide New, GitView ReturnView);
internal sealed record GitDocumentShown(GitDocumentRequest Request, string Title, string FullPath, string OldLabel, string OldText, string NewLabel, string NewText, string Language, string Diagnostic, bool Loading)
{
    /// <summary>
    /// With no old side only one version is shown, as "at B · read-only"; otherwise both labels are
    /// joined, as "A ↔ B".
    /// </summary>
    public string Versions => Request.Old is null ? $"at {NewLabel} · read-only" : $"{OldLabel} ↔ {NewLabel}";
}
