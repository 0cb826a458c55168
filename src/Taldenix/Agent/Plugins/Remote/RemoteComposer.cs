using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Composes a message with attachments for the selected remote session: the files are
/// uploaded first and the message is then sent with their ids. A failed send keeps the
/// message and its attachments.
/// </summary>
internal sealed class RemoteComposer : UserControl
{
    private readonly TextBox text;
    private readonly WrapPanel chips;
    private readonly TextBlock note;
    private readonly List<Pending> files = new();

    /// <summary>An attachment waiting to upload: its name, its length, and how to open its bytes.</summary>
    private sealed record Pending(string Name, long Length, Func<Task<Stream>> Open);

    private Func<Task<RemoteAttachmentRules>>? rules;
    private Func<string, IReadOnlyList<Guid>, Task<bool>>? send;
    private IClipboardService? clipboard;
    private RemoteControl? control;
    private bool sending;
    private readonly Border box;

    public RemoteComposer()
    {
        text = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 60, PlaceholderText = "Message", Margin = new(0) };
        text.Classes.Add("panel-text");
        chips = new WrapPanel();
        note = PanelParts.Status(string.Empty);

        AutomationProperties.SetName(text, "Message to the remote session");
        // Pasting goes through the clipboard service once one is bound.
        text.AddHandler<RoutedEventArgs>(TextBox.PastingFromClipboardEvent, (e, args) =>
        {
            // Until Bind supplies a clipboard service, the paste is left unhandled, so the TextBox
            // pastes plain text itself.
            if (clipboard is not { } service)
            {
                return;
            }
            args.Handled = true;
            _ = PasteAsync(service);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var attach = PanelParts.TextButton("Attach", "secondary", PickAsync);
        AutomationProperties.SetName(attach, "Attach files");
        var send = PanelParts.TextButton("Send", "primary", SendAsync);
        // The buttons sit at the bottom of the message rather than in the middle of it.
        send.VerticalAlignment = VerticalAlignment.Bottom;
        send.Margin = new(6, 0, 0, 0);
        attach.VerticalAlignment = VerticalAlignment.Bottom;
        attach.Margin = new(0, 0, 6, 0);
        var dock = new DockPanel();
        DockPanel.SetDock(send, Dock.Right);
        DockPanel.SetDock(attach, Dock.Left);
        dock.Children.Add(send);
        dock.Children.Add(attach);
        dock.Children.Add(text);
        note.IsVisible = false;
        box = new Border { Child = Forms.Stack(4, chips, note, dock) };
        // Drop onto the composer to attach. A drag enters a child of the box, so the drop is
        // taken on the way up from anywhere inside it.
        DragDrop.SetAllowDrop(box, true);
        box.AddHandler<DragEventArgs>(DragDrop.DragOverEvent, (_, args) =>
        {
            // Only drags that carry files are claimed. Anything else is left unhandled, so the
            // text box can still take dragged text.
            if (!args.DataTransfer.Contains(DataFormat.File))
            {
                return;
            }
            args.Handled = true;
            args.DragEffects = DragDropEffects.Copy;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        box.AddHandler<DragEventArgs>(DragDrop.DropEvent, (e, args) =>
        {
            if (!args.DataTransfer.Contains(DataFormat.File))
            {
                return;
            }
            args.Handled = true;
            var picked = new List<IStorageFile>();
            // Dropped folders are dropped silently, since only files are kept.
            picked.AddRange((args.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>()).OfType<IStorageFile>());
            _ = AddAsync(picked);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Content = box;
    }

    /// <summary>Bind to the selected remote control, its sender and the clipboard.</summary>
    internal void Bind(RemoteControl selected, Func<string, IReadOnlyList<Guid>, Task<bool>> sender,
        IClipboardService clipboard)
    {
        control = selected;
        // The rules are read again on every add or paste, and always from the control passed to
        // the latest Bind.
        rules = () => selected.RulesAsync(CancellationToken.None);
        send = sender;
        this.clipboard = clipboard;
    }

    internal void Clear()
    {
        files.Clear();
        ShowChips();
        Show(null);
    }

    private async Task PickAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is not { CanOpen: true } provider)
        {
            return;
        }
        var picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach files",
            AllowMultiple = true,
        }).ConfigureAwait(true);
        await AddAsync(picked).ConfigureAwait(true);
    }

    /// <summary>Queue the picked files the rules allow; show why the rest are refused.</summary>
    private async Task AddAsync(IReadOnlyList<IStorageFile> picked)
    {
        var rules = await RulesAsync().ConfigureAwait(true);
        var refused = new List<string>();
        foreach (var file in picked)
        {
            var properties = await file.GetBasicPropertiesAsync().ConfigureAwait(true);
            // An unknown size counts as zero, so the size rule can only refuse a file whose size
            // was reported.
            var size = (long)(properties.Size ?? 0);
            var name = file.Name;
            // With no rules, from an unbound composer or a failed read, every file is queued
            // unchecked.
            var refusal = rules?.Refusal(name, size);
            if (refusal is not null)
            {
                refused.Add(refusal);
                continue;
            }
            // A file whose name is already queued is skipped without a refusal, so picking the
            // same file twice leaves one chip, and a second file of the same name never uploads.
            if (!files.Any(existing => existing.Name == name))
            {
                files.Add(new Pending(name, size, async () =>
                    await file.OpenReadAsync().ConfigureAwait(false)));
            }
        }
        // A refusal is shown for each file, one per line. Success clears any message that was
        // shown earlier, including an error from reading the rules.
        Show(refused.Count == 0 ? null : string.Join(Environment.NewLine, refused));
        ShowChips();
    }

    /// <summary>The selected control's attachment limits, or null when there are none to read.</summary>
    private async Task<RemoteAttachmentRules?> RulesAsync()
    {
        var load = rules;
        if (load is null)
        {
            return null;
        }
        try
        {
            // Only remote and timeout failures become a status line and a null result. Any other
            // exception reaches the caller.
            return await load().ConfigureAwait(true);
        }
        catch (Exception caught) when (caught is RemoteErrorException or RemoteUnavailableException or TimeoutException)
        {
            Show(caught.Message);
            return null;
        }
    }

    /// <summary>Paste files, text or an image from the clipboard.</summary>
    private async Task PasteAsync(IClipboardService service)
    {
        switch (await service.ReadPasteAsync(text).ConfigureAwait(true))
        {
            case ClipboardPaste.Files files:
                var picked = new List<IStorageFile>();
                picked.AddRange(files.Items.OfType<IStorageFile>());
                await AddAsync(picked).ConfigureAwait(true);
                break;
            case ClipboardPaste.Text pasted:
                text.SelectedText = pasted.Value;
                break;
            case ClipboardPaste.Image image:
                await PasteImageAsync(image.Bitmap).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// A pasted image is attached as a PNG, named with the first free "Pasted image" name.
    /// Without attachment rules nothing is added.
    /// </summary>
    private async Task PasteImageAsync(Bitmap bitmap)
    {
        // The PNG bytes are kept in memory, and each Open hands out a fresh read-only stream over
        // them, so a retried send after a failure reads the image again from the start.
        byte[] bytes;
        using (var png = new MemoryStream())
        {
            bitmap.Save(png, PngBitmapEncoderOptions.Default);
            bytes = png.ToArray();
        }
        var rules = await RulesAsync().ConfigureAwait(true);
        // A pasted image has no file to fall back on, so it is only queued once the rules could be
        // read to check it. Dropped or picked files are still queued when there are no rules.
        if (rules is null)
        {
            return;
        }
        var name = "Pasted image.png";
        // Each taken name moves to the next number, so with "Pasted image.png" and "Pasted image
        // 2.png" queued the new image becomes "Pasted image 3.png". The name is picked before the
        // rules run, so a refusal can quote it.
        for (var run = 2; files.Any(file => file.Name == name); run++)
        {
            name = string.Create(CultureInfo.InvariantCulture, $"Pasted image {run}.png");
        }
        if (rules.Refusal(name, bytes.Length) is { } refusal)
        {
            Show(refusal);
            return;
        }
        files.Add(new Pending(name, bytes.Length, () => Task.FromResult<Stream>(new MemoryStream(bytes, writable: false))));
        Show(null);
        ShowChips();
    }

    private async Task SendAsync()
    {
        var message = text.Text ?? string.Empty;
        var selected = control;
        var sender = send;
        // The flag stops a second click from starting another upload while one is running. A
        // message with only whitespace still goes when it has files.
        if (sending || selected is null || sender is null || string.IsNullOrWhiteSpace(message) && files.Count == 0)
        {
            return;
        }
        sending = true;
        Show(files.Count switch
        {
            0 => "Sending…",
            1 => $"Sending {files[0].Name}…",
            _ => $"Sending {files.Count} files…",
        });
        try
        {
            // The bytes go first; the send then carries only the ids.
            var uploads = new List<Guid>();
            // The loop walks a copy, so a chip removed while the uploads are running does not
            // break the enumeration. The removed file is still sent in this round.
            var batch = files.ToArray();
            foreach (var file in batch)
            {
                await using var content = await file.Open().ConfigureAwait(true);
                uploads.Add(await RemoteUpload.SendFileAsync(new RemoteUpload.Request(selected.SendRequestAsync),
                    file.Name, content, file.Length,
                    CancellationToken.None).ConfigureAwait(true));
            }
            // The send happens only after every upload has finished. If one upload throws, the
            // message is not sent, and the files stay queued for another try.
            var ack = await sender(message, uploads).ConfigureAwait(true);
            // A refused send keeps the text and the attachments and clears only the status line.
            // The uploads made for this attempt are not reused, so the next attempt uploads them
            // again.
            if (!ack)
            {
                Show(null);
                return;
            }
            // Only the sent text and files are cleared, so anything added while sending stays queued.
            var current = text.Text ?? string.Empty;
            text.Text = current.StartsWith(message, StringComparison.Ordinal) ? current[message.Length..] : current;
            files.RemoveAll(batch.Contains);
            ShowChips();
            Show(null);
        }
        // A frame too large for the relay, or a file that won't read, is shown as a single
        // line, not a crash.
        catch (Exception caught) when (caught is RemoteErrorException or RemoteUnavailableException or TimeoutException
            or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException or IOException or UnauthorizedAccessException)
        {
            Show(caught.Message);
        }
        finally
        {
            // The flag is reset on every path, including an exception this handler does not catch,
            // so the Send button works again afterwards.
            sending = false;
        }
    }

    private void ShowChips()
    {
        chips.Children.Clear();
        foreach (var file in files)
        {
            // The handler holds on to this exact record and removes it by value equality. Names
            // are unique in the list, so only this chip's entry goes.
            var remove = PanelParts.RowButton("Remove", () => { files.Remove(file); ShowChips(); return Task.CompletedTask; });
            AutomationProperties.SetName(remove, $"Remove {file.Name}");
            chips.Children.Add(PanelParts.FlatRow(RemoteLayout.Detail(file.Name), remove));
        }
    }

    private void Show(string? message)
    {
        note.Text = message ?? string.Empty;
        // A null message hides the line. An empty string leaves an empty line visible.
        note.IsVisible = message is not null;
    }

}
