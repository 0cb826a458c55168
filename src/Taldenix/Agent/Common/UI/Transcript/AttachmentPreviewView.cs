using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Icons;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <summary>
/// One message attachment's preview and optional name. Images are leased from the conversation's shared
/// image cache while the view is in the visual tree; every other case is its icon or a textual fallback.
/// </summary>
public sealed class AttachmentPreviewView : UserControl
{
	private readonly string name;
	private readonly PreviewState state;
	private readonly IconSource? documentIcon;
	private readonly string? documentLabel;
	private readonly object? image;
	private readonly AttachmentPreviewSize size;
	private readonly AttachmentPreviewImages? images;
	private AttachmentPreviewImages.Lease? lease;
	private readonly ContentControl body = new();

	/// <summary>Creates the preview for one attachment.</summary>
	/// <param name="preview">The attachment and its preview, as the transcript derived it.</param>
	/// <param name="size">Thumbnail above input / display size in message bubbles.</param>
	/// <param name="images">The conversation's image cache.</param>
	/// <param name="showName">Whether the attachment's name is shown below the preview.</param>
	public AttachmentPreviewView(TranscriptPreview preview, AttachmentPreviewSize size, AttachmentPreviewImages? images, bool showName = true)
	{
		name = preview.Name;
		state = preview.State;
		documentIcon = preview.DocumentIcon;
		documentLabel = preview.DocumentLabel;
		// Only a ready image keeps a cache key; every other state never leases anything.
		image = state == PreviewState.ReadyImage ? preview.ImageKey : null;
		this.size = size;
		this.images = images;
		var panel = new StackPanel { Spacing = 4 };
		panel.Classes.Add("attachment-preview");
		panel.Classes.Add(size == AttachmentPreviewSize.Display ? "attachment-preview-display" : "attachment-preview-thumbnail");
		panel.Children.Add(body);
		if (showName)
		{
			var label = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis };
			label.Classes.Add("attachment-preview-name");
			ToolTip.SetTip(label, name);
			panel.Children.Add(label);
		}
		Content = panel;
		// Without a key or a cache, the view starts directly at its final icon rather than at the
		// loading one.
		ShowIcon(loading: image is not null && images is not null && preview.State == PreviewState.ReadyImage);
	}

	/// <summary>Subscribes to the shared image when it becomes visible in a realized transcript.</summary>
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// A second attach without a detach reuses the existing lease instead of taking another.
		if (image is null || images is null || lease is not null) return;
		// The cache decodes on a background task, so this is often already finished;
		// otherwise the loading icon stays until it lands.
		var current = lease = images.Acquire(image);
		// A decode that has already finished is shown immediately, so the loading icon never
		// appears for it.
		if (current.Image.IsCompletedSuccessfully) ShowImage(current.Image.Result);
		else _ = ShowAsync(current);
	}

	/// <summary>Returns this bubble's reference; the decoded bitmap lives with its other clients, never per bubble.</summary>
	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		lease?.Dispose();
		lease = null;
		// The view drops its Image control, which references the shared bitmap; the cache disposes
		// that bitmap once no lease remains.
		ShowIcon(loading: image is not null && images is not null);
	}

	// Replace the icon with the bitmap when its background decode lands — unless this bubble
	// scrolled out (lease released).
	private async Task ShowAsync(AttachmentPreviewImages.Lease current)
	{
		var made = await current.Image;
		var shown = made;
		Dispatcher.UIThread.Post(() =>
		{
			// The lease is re-checked on the UI thread, so a result for a bubble that has since
			// detached or re-leased is discarded.
			if (ReferenceEquals(current, lease)) ShowImage(shown);
		});
	}

	private void ShowImage(PreviewImage? made)
	{
		if (made is null)
		{
			ShowIcon(loading: false);
			return;
		}
		var view = new Image { Source = made.Bitmap, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
		// Never larger than the intrinsic pixel size; downscale-only stretch.
		if (made.Width is { } pixelWidth) view.MaxWidth = pixelWidth;
		if (made.Height is { } pixelHeight) view.MaxHeight = pixelHeight;
		view.Classes.Add("attachment-preview-image");
		// Name the preview for assistive technology so a screen reader hears which attachment it is.
		AutomationProperties.SetName(view, "Preview of " + name);
		body.Content = view;
	}

	private void ShowIcon(bool loading)
	{
		var (source, text, stateClass) = loading
			? (AttachmentPreviewIcons.Image, "Loading the preview of " + name, "attachment-preview-loading")
			: state == PreviewState.Document
				? (documentIcon ?? AttachmentPreviewIcons.Other, documentLabel!, (string?)null)
				: (AttachmentPreviewIcons.UnavailableImage, "Image preview unavailable", "attachment-preview-unavailable");
		// A border keeps the glyph left-aligned whatever the host.
		var icon = new Border { Child = new Icon { Source = source }, HorizontalAlignment = HorizontalAlignment.Left };
		icon.Classes.Add("attachment-preview-icon");
		if (stateClass is not null) icon.Classes.Add(stateClass);
		AutomationProperties.SetName(icon, text);
		// An unavailable image at display size gets a text note beside its icon; thumbnails,
		// loading states and documents show the icon alone.
		body.Content = !loading && state != PreviewState.Document && size == AttachmentPreviewSize.Display
			? new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
				Children = { icon, Controls.Forms.Text("Preview unavailable", "attachment-preview-note") } }
			: icon;
	}
}

/// <summary>The shared list of attachment previews, for both draft and saved message text.</summary>
public static class AttachmentPreviewList
{
	/// <summary>Builds the list, or null when there is nothing to preview.</summary>
	/// <param name="previews">The attachments and their previews, as the transcript derived them.</param>
	/// <param name="images">The conversation's image cache, when one is open.</param>
	/// <param name="size">Thumbnail above input / display above message text.</param>
	public static WrapPanel? Of(IReadOnlyList<TranscriptPreview> previews, AttachmentPreviewImages? images,
		AttachmentPreviewSize size = AttachmentPreviewSize.Display)
	{
		// An empty list yields null, so the caller adds no empty row.
		if (previews.Count == 0) return null;
		var row = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
		row.Classes.Add("attachment-previews");
		if (size == AttachmentPreviewSize.Display) row.Classes.Add("attachment-previews-display");
		foreach (var item in previews)
			row.Children.Add(new AttachmentPreviewView(item, size, images, showName: true));
		return row;
	}
}
