/*
 * Browses a remote Project's or session's workspace through request calls on RemoteControl, and
 * draws folder listings, text, Markdown, PDFs and Git comparisons into one content area below a
 * title bar. Navigation starts by calling Begin, which swaps the shared current token source and
 * cancels the one before it. A result is applied only while IsCurrent still holds for its token,
 * so a late answer cannot overwrite a newer view. TryAsync wraps the remote calls and turns the
 * failures it knows into the message line. The file and text fields carry the open file and its
 * decoded contents between renderings, and disposal cancels closing, which every request token is
 * linked to.
 */
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Markdown;
using Taldenix.Agent.Common.UI.Pdf;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Common.Markdown;
using Taldenix.Common.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using A = Avalonia.Controls;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Browses a remote Project's or session's workspace and shows its files: text and Markdown,
/// PDFs, and a file's comparison with its last Git commit.
/// </summary>
internal sealed class RemoteViewerView : A.UserControl, IAsyncDisposable
{
    /// <summary>
    /// Byte caps handed to the readers: 268435456 is 256 MiB for PDFs, matching the error text
    /// below, and 8388608 is 8 MiB for text.
    /// </summary>
    private const long MaxPdfBytes = 268435456L;
    private const long MaxTextBytes = 8388608L;
    /// <summary>
    /// Used both as a version a listed file can be read at and as the fixed right-hand side of
    /// every comparison.
    /// </summary>
    private const string LastCommit = "commit:HEAD";

    private readonly RemoteServices services;
    private readonly RemoteOwner owner;
    private readonly string clientId;
    /// <summary>
    /// Each per-request source is linked to this one, so cancelling it on disposal ends every
    /// request still in flight.
    /// </summary>
    private readonly CancellationTokenSource closing = new();

    private readonly A.TextBlock title = Forms.Text(string.Empty, "label");
    private readonly A.TextBlock message = Forms.Text(string.Empty, "muted");
    private readonly A.StackPanel actions = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
    private readonly A.ContentControl shown = new() { MinHeight = 360 };

    /// <summary>The newest request's token: a view abandoned is one cancelled, and so one whose answer cannot still arrive.</summary>
    private CancellationTokenSource? current;
    /// <summary>
    /// The PDF currently on screen, held so it can be disposed when replaced or when the view
    /// closes.
    /// </summary>
    private IPdfDocument? document;

    /// <summary>
    /// Ids are sent as the version of a file read; the selector offering them appears only for
    /// files opened from a listing.
    /// </summary>
    private static readonly (string Id, string Label)[] Versions =
    [
        ("worktree", "Working tree"), ("index", "Git index"), (LastCommit, "Last commit"),
    ];

    /// <summary>What the viewer is showing, the folder to return to, and the version chosen.</summary>
    private sealed record ViewedFile(string? Folder, string Path, string Name, View View)
    {
        /// <summary>
        /// Copies made with "with" keep the chosen version across view switches.
        /// </summary>
        public string Version { get; init; } = "worktree";
    }

    private enum View
    {
        Source,
        Preview,
        Document,
        Changes,
    }

    /// <summary>The file shown right now, its folder to return to, and its rendering.</summary>
    private ViewedFile? file;
    /// <summary>
    /// Decoded contents of the open file; null means it must be read again, while a Source/Preview
    /// switch keeps it and so does not refetch.
    /// </summary>
    private string? text;
    /// <summary>
    /// The listing on screen and its folder and More button, kept so a further page can be appended
    /// instead of rebuilding the list.
    /// </summary>
    private A.StackPanel? listed;
    private A.ScrollViewer? listedView;
    private string? listedFolder;
    private A.Button? more;
    private bool disposed;

    public RemoteViewerView(RemoteServices services, RemoteOwner owner)
    {
        this.services = services;
        this.owner = owner;
        // The client id is captured once and used for PDFs opened from links; construction fails
        // when no Destination is selected.
        clientId = services.Control.Destination?.ClientId
            ?? throw new InvalidOperationException("No Destination is selected.");

        // Hidden until Say gives it text.
        message.IsVisible = false;
        // Actions dock right before the title is added, so the title, as the bar's last child,
        // takes the remaining width.
        A.DockPanel bar = new() { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        A.DockPanel.SetDock(actions, A.Dock.Right);
        bar.Children.Add(actions);
        bar.Children.Add(title);

        // The shown area is added last so it fills what the bar and message leave below them.
        A.DockPanel canvas = new();
        A.DockPanel.SetDock(bar, A.Dock.Top);
        A.DockPanel.SetDock(message, A.Dock.Top);
        canvas.Children.Add(bar);
        canvas.Children.Add(message);
        canvas.Children.Add(shown);
        Content = canvas;
    }

    /// <summary>The Project or session its workspace belongs to.</summary>
    public RemoteOwner Owner => owner;

    private RemoteControl Control => services.Control;

    /// <summary>Opens what a received link names, by the kind it claims.</summary>
    public Task OpenLinkAsync(RemoteFileLink link) => link.Kind switch
    {
        "pdf" => OpenAsync(new ViewedFile(Folder: null, link.Path, link.Name, View.Document)),
        "text" => OpenAsync(new ViewedFile(null, link.Path, link.Name,
            IsMarkdown(link.Name) ? View.Preview : View.Source)),
        _ => Unshown(link.Name),
    };

    /// <summary>Opens on the owner's working directory.</summary>
    public async Task BrowseAsync()
    {
        CancellationToken token = Begin();
        // Owners of kind "project" read the project's detail; any other kind reads the session
        // workspace. TryAsync yields null on failure, which leaves folder null.
        string? folder = owner.Kind == "project"
            ? (await TryAsync(false, () => Control.RequestAsync<RemoteProjectDetail>(
                "project.read", new RemoteProjectRead(owner.Id), "project", token), token).ConfigureAwait(true))?.WorkingDirectory
            : (await TryAsync(false, () => Control.RequestAsync<RemoteSessionWorkspace>(
                "session.workspace.read", new RemoteSessionRef(owner.Id),
                "session.workspace", token), token).ConfigureAwait(true))?.WorkingDirectory;
        // If another navigation began while the folder was being read, the listing is skipped;
        // ListAsync then takes a token of its own.
        if (folder is not null && IsCurrent(token))
        {
            await ListAsync(folder).ConfigureAwait(true);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal runs only once.
        if (disposed)
        {
            return;
        }
        disposed = true;
        // Cancelling first makes in-flight requests end before the PDF they might be opening is
        // disposed.
        await closing.CancelAsync().ConfigureAwait(true);
        // Taking the document out with Exchange leaves null behind, so it is disposed here only
        // once.
        if (Interlocked.Exchange(ref document, null) is { } open)
        {
            await open.DisposeAsync().ConfigureAwait(true);
        }
        current?.Dispose();
        closing.Dispose();
    }

    /// <summary>Abandons what is asking and takes up a new request's token.</summary>
    private CancellationToken Begin()
    {
        // After disposal an already-cancelled token is returned, so any new request ends at once
        // and never counts as current.
        if (disposed)
        {
            return new CancellationToken(canceled: true);
        }
        CancellationTokenSource? previous = current;
        current = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        if (previous is not null)
        {
            // Cancelling the previous source makes its awaited request end in
            // OperationCanceledException, which TryAsync turns into null.
            previous.Cancel();
            previous.Dispose();
        }
        return current.Token;
    }

    /// <summary>Whether nothing replaced a request since it asked.</summary>
    private bool IsCurrent(CancellationToken token) => !disposed
        && !token.IsCancellationRequested && current?.Token == token;

    /// <summary>
    /// start is null for the first page, otherwise the Next cursor of the page before it.
    /// </summary>
    private async Task ListAsync(string folder, int? start = null)
    {
        CancellationToken token = Begin();
        RemoteFileListing? listing = await TryAsync(false, () => Control.RequestAsync<RemoteFileListing>(
            "files.list", new RemoteFilesList(owner, folder, start), "files", token), token).ConfigureAwait(true);
        if (listing is null || !IsCurrent(token))
        {
            return;
        }
        // A further page is appended only when a list with a More button exists, the answer names
        // the same folder, and that list is still shown. Example: page one of "/a" gives Next 50;
        // More calls ListAsync("/a", 50), the button is removed, and the new entries plus any
        // newer More button follow.
        if (start is not null && listed is not null && more is not null
            && string.Equals(listedFolder, listing.Folder, StringComparison.Ordinal) && shown.Content == listedView)
        {
            listed.Children.Remove(more);
            AddEntries(listed, listing);
            return;
        }
        // Clearing the file leaves file viewing, so later view or version callbacks find nothing
        // open.
        file = null;
        text = null;
        // Head shows a "Reading…" placeholder, which the scroll viewer below replaces.
        Head(listing.Folder);
        A.StackPanel entries = Forms.Stack(2);
        if (listing.Parent is { } parent)
        {
            entries.Children.Add(Forms.Button("Up", "ghost", () => ListAsync(parent), ButtonSize.Small));
        }
        if (listing.Entries.Count == 0)
        {
            entries.Children.Add(Forms.Text("This folder is empty.", "muted"));
        }
        listed = entries;
        listedFolder = listing.Folder;
        AddEntries(entries, listing);
        listedView = new A.ScrollViewer { Content = entries };
        shown.Content = listedView;
    }

    /// <summary>
    /// Folders list on click; files open as a PDF, Markdown preview or source by extension. A file
    /// of Length 1234 reads "name · 1,234 bytes" with the culture's group separator; without a
    /// Length it shows only its name.
    /// </summary>
    private void AddEntries(A.StackPanel entries, RemoteFileListing listing)
    {
        foreach (RemoteFileEntry entry in listing.Entries)
        {
            A.Button row = entry.Folder
                ? Forms.Button(entry.Name + "/", "ghost", () => ListAsync(entry.Path), ButtonSize.Small)
                : Forms.Button(entry.Length is { } length ? $"{entry.Name} · {length:N0} bytes" : entry.Name, "ghost",
                    () => OpenAsync(new ViewedFile(listing.Folder, entry.Path, entry.Name,
                        IsPdf(entry.Name) ? View.Document : IsMarkdown(entry.Name) ? View.Preview : View.Source)),
                    ButtonSize.Small);
            row.HorizontalAlignment = HorizontalAlignment.Left;
            entries.Children.Add(row);
        }
        // Reset here so the field names the button of the newest page only, or null when there is
        // no further page.
        more = null;
        if (listing.Next is { } next)
        {
            // Copying the folder into a local keeps the button tied to this page's folder.
            string folder = listing.Folder;
            more = Forms.Button($"More ({listing.Omitted:N0})", "ghost", () => ListAsync(folder, next), ButtonSize.Small);
            more.HorizontalAlignment = HorizontalAlignment.Left;
            entries.Children.Add(more);
        }
    }

    /// <summary>
    /// Clearing text makes ShowFileAsync read the new file instead of reusing the previous one's
    /// contents.
    /// </summary>
    private Task OpenAsync(ViewedFile opened)
    {
        file = opened;
        text = null;
        return ShowFileAsync();
    }

    /// <summary>
    /// Shows the open file, keeping its read whatever switches its rendering. A file is read
    /// once, in full, and everything afterwards is the bytes in hand.
    /// </summary>
    private async Task ShowFileAsync()
    {
        if (file is not { } viewed)
        {
            return;
        }
        CancellationToken token = Begin();
        List<A.Control> buttons = [];
        // Back appears only for files opened from a listing; files opened from links carry no
        // folder.
        if (viewed.Folder is { } folder)
        {
            buttons.Add(Forms.Button("Back", "ghost", () => ListAsync(folder), ButtonSize.Small));
        }
        // PDFs get no view buttons, since Source, Preview and Changes all work on text.
        if (viewed.View != View.Document)
        {
            buttons.Add(ViewButton("Source", View.Source));
            if (IsMarkdown(viewed.Name))
            {
                buttons.Add(ViewButton("Preview", View.Preview));
            }
            buttons.Add(ViewButton("Compare with Git", View.Changes));
        }
        // Choosing a version clears text and starts a fresh read of that version; the selector is
        // left out of the Changes view, whose sides are fixed.
        if (viewed.Folder is not null && viewed.View != View.Changes)
        {
            A.ComboBox versions = Forms.Select(Versions, viewed.Version,
                chosen =>
                {
                    file = viewed with { Version = chosen };
                    text = null;
                    _ = ShowFileAsync();
                });
            Avalonia.Automation.AutomationProperties.SetName(versions, "Version");
            buttons.Add(versions);
        }
        Head(viewed.Name, [.. buttons]);

        if (viewed.View == View.Document)
        {
            // Linked PDFs are read by client id and capped by the same limit, where a null answer
            // means too large and becomes the error; listed PDFs go through ReadAsync at the
            // chosen version.
            byte[]? pdf = viewed.Folder is null
                ? await TryAsync<byte[]>(true, async () => await Control.ReadFileAsync(clientId, owner.Id, viewed.Path,
                    MaxPdfBytes, token).ConfigureAwait(true) ?? throw new RemoteErrorException(
                        "invalid", "This PDF is larger than 256 MiB."), token).ConfigureAwait(true)
                : await ReadAsync("file.pdf", viewed, MaxPdfBytes, token).ConfigureAwait(true);
            if (pdf is not null && IsCurrent(token))
            {
                await ShowPdfAsync(pdf, null, token).ConfigureAwait(true);
            }
            return;
        }
        if (viewed.View == View.Changes)
        {
            await CompareAsync(viewed, token).ConfigureAwait(true);
            return;
        }
        // Text already in hand is reused, so a switch between Source and Preview needs no request.
        string? read = text;
        if (read is null && viewed.Folder is null)
        {
            // The same transfer id goes into the request and to the transfer reader, tying the
            // answer's chunks to this read.
            Guid transferId = Guid.NewGuid();
            RemoteLinkedText? linked = await TryAsync(true, () => RemoteDownload.ReadTransferAsync<RemoteLinkedText>(
                new RemoteUpload.Request(Control.SendRequestAsync), "file.linked.text",
                new RemoteLinkedTextRead(owner.Id, viewed.Path, transferId), transferId, token), token).ConfigureAwait(true);
            read = linked?.Text;
        }
        else if (read is null && await ReadAsync("file.text", viewed, MaxTextBytes, token).ConfigureAwait(true) is { } bytes)
        {
            // The bytes are decoded as UTF-8.
            read = Encoding.UTF8.GetString(bytes);
        }
        // A failed read leaves whatever TryAsync put on screen; a stale one must not replace the
        // newer view.
        if (read is null || !IsCurrent(token))
        {
            return;
        }
        text = read;
        ShowText(viewed, read);
    }

    /// <summary>
    /// The current view's button is drawn as "secondary"; clicking it again does nothing, and
    /// another view keeps text and redraws.
    /// </summary>
    private A.Button ViewButton(string label, View view) => Forms.Button(
        label, file?.View == view ? "secondary" : "ghost",
        () =>
        {
            if (file is { } following && following.View != view)
            {
                file = following with { View = view };
                _ = ShowFileAsync();
            }
        }, ButtonSize.Small);

    /// <summary>
    /// Chunks are asked for by index with the owner, path and version; a null from ReadChunksAsync
    /// means the limit was passed and becomes an error that TryAsync shows, clearing the area.
    /// </summary>
    private Task<byte[]?> ReadAsync(string type, ViewedFile viewed, long limit, CancellationToken token) => TryAsync<byte[]>(true, async () =>
        await RemoteDownload.ReadChunksAsync(new RemoteUpload.Request(Control.SendRequestAsync), type,
            index => new RemoteFileVersionRead(owner, viewed.Path, viewed.Version, index), limit, token).ConfigureAwait(true)
        ?? throw new RemoteErrorException("invalid", "This file is too large to show here."), token);

    /// <summary>
    /// Compares the working tree with the last commit whatever version was chosen, and puts both
    /// sides' labels in the title.
    /// </summary>
    private async Task CompareAsync(ViewedFile viewed, CancellationToken token)
    {
        Guid transferId = Guid.NewGuid();
        RemoteFileComparison? comparison = await TryAsync(true, () => RemoteDownload.ReadTransferAsync<RemoteFileComparison>(
            new RemoteUpload.Request(Control.SendRequestAsync), "file.compare",
            new RemoteFileCompare(owner, viewed.Path, "worktree", LastCommit, transferId),
            transferId, token), token).ConfigureAwait(true);
        if (comparison is null || !IsCurrent(token))
        {
            return;
        }
        title.Text = $"{viewed.Name} · {comparison.BeforeLabel} → {comparison.AfterLabel}";
        DiffView diff = new();
        diff.ShowHunks(comparison.Hunks.Select(Hunk).ToList());
        A.StackPanel body = Forms.Stack(4);
        // Notes for a missing side or identical versions sit above the diff, which is added even
        // when it has no hunks.
        if (comparison.BeforeAbsent)
        {
            body.Children.Add(Forms.Text(comparison.BeforeLabel + " has no such file.", "muted"));
        }
        if (comparison.AfterAbsent)
        {
            body.Children.Add(Forms.Text(comparison.AfterLabel + " has no such file.", "muted"));
        }
        if (comparison.Hunks.Count == 0)
        {
            body.Children.Add(Forms.Text("The versions are the same.", "muted"));
        }
        body.Children.Add(diff);
        shown.Content = body;
    }

    /// <summary>
    /// Maps wire hunks to DiffHunk, parsing each line's Kind and Ending by enum name.
    /// </summary>
    internal static DiffHunk Hunk(RemoteDiffHunk hunk) => new(
        hunk.OldStartLine, hunk.OldCount, hunk.NewStartLine, hunk.NewCount, hunk.Lines
            .Select(line => new DiffLine(Enum.Parse<DiffLineKind>(line.Kind), line.Text,
                Enum.Parse<LineEnding>(line.Ending), line.OldLine, line.NewLine)).ToList());

    /// <summary>
    /// Only a ".md" extension counts, in any case: "README.MD" matches, "notes.markdown" does not.
    /// </summary>
    private static bool IsMarkdown(string name) => string.Equals(Path.GetExtension(name), ".md", StringComparison.OrdinalIgnoreCase);

    private static bool IsPdf(string name) => string.Equals(Path.GetExtension(name), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Preview renders Markdown in a scroll viewer with link handling; Source uses the extension,
    /// such as ".cs", as the language.
    /// </summary>
    private void ShowText(ViewedFile viewed, string content)
    {
        if (viewed.View == View.Preview)
        {
            MarkdownViewer markdown = new() { Text = content };
            markdown.LinkActivated += OnLinkActivated;
            shown.Content = new A.ScrollViewer { Content = markdown };
            return;
        }
        shown.Content = new SourceView { Text = content, Language = Path.GetExtension(viewed.Name) };
    }

    private async Task ShowPdfAsync(byte[] bytes, string? password, CancellationToken token)
    {
        // Checked before opening so a Harness without PDF support shows a message instead of
        // failing.
        if (!services.Pdf.IsAvailable)
        {
            Say("This Harness cannot show PDFs.");
            return;
        }
        PdfOpenResult result;
        try
        {
            result = await services.Pdf.OpenAsync(bytes, password, token).ConfigureAwait(true);
        }
        catch (IOException failure)
        {
            // An open error is shown only while this request is still current.
            if (IsCurrent(token))
            {
                Say(failure.Message);
            }
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Any status other than Opened, or no document, leads to the password prompt; the wording
        // depends only on whether it was IncorrectPassword.
        if (result.Status != PdfOpenStatus.Opened || result.Document is not { } open)
        {
            if (!IsCurrent(token))
            {
                return;
            }
            // The retry button calls Begin, so a retry is a new request, and it passes the bytes
            // in hand, so the file is not read again.
            A.TextBox secret = new() { PasswordChar = '•', PlaceholderText = "The PDF's password" };
            Avalonia.Automation.AutomationProperties.SetName(secret, "PDF password");
            A.Button open2 = Forms.Button("Open", "primary",
                () => ShowPdfAsync(bytes, secret.Text ?? string.Empty, Begin()), ButtonSize.Small);
            shown.Content = Forms.Stack(6,
                Forms.Text(result.Status == PdfOpenStatus.IncorrectPassword ? "That password does not open this PDF." : "This PDF needs a password.", "muted"),
                Forms.Row(secret, open2));
            return;
        }
        // A document that opened after the view moved on is disposed at once rather than shown.
        if (!IsCurrent(token))
        {
            await open.DisposeAsync().ConfigureAwait(true);
            return;
        }
        // The new document replaces the held one, and the one it replaced is disposed.
        if (Interlocked.Exchange(ref document, open) is { } replaced)
        {
            await replaced.DisposeAsync().ConfigureAwait(true);
        }
        shown.Content = new PdfViewer { Document = open };
    }

    /// <summary>
    /// Reached for link kinds other than "pdf" and "text"; the area is emptied so only the message
    /// remains.
    /// </summary>
    private Task Unshown(string name)
    {
        Head(name);
        Say("This kind of file cannot be shown here.");
        shown.Content = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the title and buttons and shows a reading placeholder until the caller's result
    /// arrives.
    /// </summary>
    private void Head(string heading, params A.Control[] buttons)
    {
        title.Text = heading;
        actions.Children.Clear();
        foreach (A.Control button in buttons)
        {
            actions.Children.Add(button);
        }
        shown.Content = Forms.Text("Reading…", "muted");
    }

    private void OnLinkActivated(object? sender, MarkdownLinkEventArgs e)
    {
        // Only targets MarkdownSafety allows and that parse as absolute URIs are handed to the
        // browser service, with no cancellation.
        if (MarkdownSafety.IsAllowedTarget(e.Target) && Uri.TryCreate(e.Target, UriKind.Absolute, out Uri? uri))
        {
            services.Browser.OpenAsync(uri, CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs one request, letting a cancelled one go quietly. Only a request still current may
    /// replace what is Shown: a replaced one's work must not end another view's.
    /// </summary>
    private async Task<T?> TryAsync<T>(bool clear, Func<Task<T>> request, CancellationToken token) where T : class
    {
        // With clear set, a failure also empties the area so the "Reading…" placeholder does not
        // stay; exceptions outside the filter below are not caught.
        try
        {
            T result = await request().ConfigureAwait(true);
            if (IsCurrent(token))
            {
                // A success clears an earlier error only while the request is still current.
                Say(null);
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception failure) when (failure is RemoteErrorException or RemoteUnavailableException
            or TimeoutException or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException
            or JsonException)
        {
            if (IsCurrent(token))
            {
                // A RemoteErrorException shows its Shown text; the other failures show their
                // Message.
                Say(failure is RemoteErrorException denied ? denied.Shown : failure.Message);
                if (clear)
                {
                    shown.Content = null;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Null hides the message line; any other text, even empty, shows it.
    /// </summary>
    private void Say(string? text)
    {
        message.Text = text ?? string.Empty;
        message.IsVisible = text is not null;
    }
}
