/*
 * Decides whether a chat file link can be shown and, if it can, hands it to the viewer opener,
 * turning the result into Unsupported, Opened or Failed. Extensions gives the set of extensions
 * this handler is registered under: the preview kinds plus every TextMate grammar extension.
 */
using Taldenix.Agent.Plugin;
using Taldenix.FileViewer.Contracts;
using TextMateSharp.Grammars;

namespace Taldenix.Agent.Plugins.FileViewer;

/// <summary>The single handler for every chat link the viewer can show.</summary>
public sealed class FileLinkHandler : IFileOpenHandler
{
    private DocumentLoader loader;
    private ViewerOpener opener;

    public FileLinkHandler(DocumentLoader loader, ViewerOpener opener)
    {
        this.loader = loader;
        this.opener = opener;
    }

    /// <summary>
    /// Builds a new set and new TextMate registry options on each call; grammar extensions are
    /// lowercased, and a language whose extension list is null adds nothing.
    /// </summary>
    public static IReadOnlySet<string> Extensions()
    {
        HashSet<string> extensions = [.. PreviewKinds.Extensions];
        RegistryOptions options = new(ThemeName.DarkPlus);
        foreach (TextMateSharp.Grammars.Language language in options.GetAvailableLanguages())
        {
            foreach (string extension in language.Extensions ?? [])
            {
                extensions.Add(extension.ToLowerInvariant());
            }
        }
        return extensions;
    }

    public async ValueTask<FileOpenOutcome> OpenAsync(FileOpenTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ConversationFileOrigin origin = new(target.ProjectId, target.Owner);
        // Checking first means an unsupported target returns Unsupported without ever reaching the
        // opener.
        if (!await loader.CanShowAsync(origin, target.Path, cancellationToken).ConfigureAwait(false))
        {
            return new(FileOpenStatus.Unsupported);
        }

        // Lines belong to text views only; a PDF opens at the top.
        int? line = PreviewKinds.Of(target.Path) == PreviewKind.Pdf ? null : target.Line;
        FileOpenRequest request = new(origin, target.Path, Line: line);
        ViewerOpenResult result = await opener.OpenAsync(request, target.SessionId, cancellationToken).ConfigureAwait(false);
        // On failure the opener's diagnostic is passed back with the Failed status.
        return result.Opened
            ? new(FileOpenStatus.Opened)
            : new(FileOpenStatus.Failed, result.Diagnostic);
    }
}
