using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Taldenix.Agent.Common.UI.Transcript;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Components.Links;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Markdown;

namespace Taldenix.Agent.Host.Ui.Components.Chat;

/// <summary>Where the pixels of a preview image are read from.</summary>
public abstract record PreviewImageSource;

/// <summary>A waiting response image the host persisted for exactly one owner.</summary>
public sealed record RetainedPreviewImage(ConversationOwner Owner, Guid HolderId, Guid PreviewId) : PreviewImageSource;

/// <summary>A user draft image the chat panel passes while its attachment remains available.</summary>
public sealed record DraftPreviewImage(Guid AttachmentId, ReadOnlyMemory<byte> Data, string MediaType) : PreviewImageSource;

/// <summary>Provides preview pixels only while that same conversation remains bound.</summary>
public static class AttachmentPreviewOwner
{
	/// <summary>The bytes that <i>only</i> this caller's owner-bound callback may release.</summary>
	public static AttachmentPreviewImages Images(ISessionCommands? commands)
		=> new(async (source, cancellationToken) => source switch
		{
			RetainedPreviewImage image when commands is not null =>
				await commands.ReadAttachmentPreviewAsync(
						image.Owner, image.HolderId, image.PreviewId, cancellationToken) is
					{ Status: AttachmentPreviewStatus.ReadyImage, Png: { } png } read
					? (png, read.Width, read.Height)
					: ((ReadOnlyMemory<byte>, int?, int?)?)null,
			DraftPreviewImage image => (image.Data, (int?)null, (int?)null),
			_ => null
		});

	/// <summary>Everything every viewer of one owner's conversation may respond to, bound to that owner.</summary>
	///
	/// <param name="plugin">The owner's plugin context: its services and its cancellation.</param>
	/// <param name="notifications">Reports a file saved and a prompt queued.</param>
	/// <param name="picker">Offers the save dialog for tool content.</param>
	/// <param name="commands">Releases a retained preview only for the bound conversation.</param>
	/// <param name="owner">The conversation every action in the result is bound to.</param>
	/// <param name="finder">Finds the file references rendering makes actionable.</param>
	/// <param name="fileLinks">Resolves a file token for an owner-checked action.</param>
	internal static TranscriptContext Context(
		PluginContext plugin, NotificationRouter notifications, IFilePicker? picker,
		ISessionCommands? commands, ConversationOwner owner, FileReferenceFinder finder,
		TranscriptFileLinks fileLinks)
	{
		// One link source serves both the rendered markdown and the transcript.
		IMarkdownLinkSource links = TranscriptMarkdown.Source(finder);
		return new TranscriptContext(
			(text, streaming) => new TranscriptMarkdown(plugin, links, text, streaming),
			Images(commands),
			links,
			async (target, anchor) =>
			{
				// External targets open through the shell; any other target goes through the file
				// links with the owner, so a file token is resolved only for the conversation that
				// made it.
				if (ShellLinks.IsExternal(target))
					await ShellContext.Of(anchor).Get<ShellLinks>().OpenAsync(target);
				else
					await fileLinks.ActivateAsync(target, anchor, owner);
			},
			async (name, data) =>
			{
				// Assumes a picker was supplied whenever a tool content save can be offered; a
				// null path means the dialog was cancelled and nothing is written or announced.
				var path = await picker!.PickSaveAsync("Save tool content", name);
				if (path is null) return;
				// An existing file at the chosen path is overwritten.
				await File.WriteAllBytesAsync(path, data);
				await notifications.NotifyAsync(new ToastNotification(
					"Saved", Path.GetFileName(path), ToastLevel.Success));
			},
			message => notifications.NotifyAsync(new ToastNotification(
				"Queued message", message, ToastLevel.Info)));
	}

	/// <summary>Routes an activated link from any viewer, whatever it may activate.</summary>
	///
	/// <remarks>
	/// The viewers that embed this transcript forward link activations as a
	/// routed event carrying the target; an event already handled is left alone,
	/// and one handled here stops.
	/// </remarks>
	/// <param name="pane">The viewer whose activations this routes.</param>
	/// <param name="context">What each activation does, bound to one conversation.</param>
	internal static void RouteLinks(TranscriptPane pane, TranscriptContext context)
		=> pane.View.AddHandler<LinkActivatedEventArgs>(
			LinkActivation.ActivatedEvent,
			(_, args) =>
			{
				// Handlers already marked handled are skipped, so two routes on one viewer never
				// open the same link twice.
				if (args.Handled) return;
				args.Handled = true;
				// Fire and forget keeps the routed event synchronous; the activating control, or
				// the pane when the source is not a control, anchors the shell lookup and any
				// popup.
				_ = context.OpenLink(args.Target, args.Source as Control ?? pane.View);
			},
			RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

	/// <summary>Builds an immutable waiting frame from a session-owned prompt and preview metadata.</summary>
	internal static TranscriptWaiting Waiting(WaitingPrompt waiting, ConversationOwner owner)
	{
		var descriptor = new WaitingMessage(
			waiting.PromptId, waiting.Text, waiting.Previews.Count)
		{
			Previews = [.. waiting.Previews.Select(ChatMessage.PreviewMetadataOf)]
		};
		// Each retained image is tagged with this owner, so the session commands release its
		// pixels only to the conversation it was persisted for.
		return TranscriptPresentation.FromWaiting(
			descriptor,
			(holder, preview) => new RetainedPreviewImage(owner, holder, preview));
	}

	/// <summary>Builds the observation-only collapsed state for a composed preview.</summary>
	///
	/// <param name="name">The attachment's display name.</param>
	/// <param name="preview">The host's local preview result.</param>
	internal static TranscriptPreview Draft(string name, DraftPreview preview)
	{
		// A draft has no prompt or holder, so empty ids and a zero index stand in; the factory
		// ignores them and always returns this preview's image.
		var metadata = new PreviewMetadata(Guid.Empty, 0, name,
			preview.Description.Classification.ToString(), preview.Description.Status.ToString());
		var draft = TranscriptPresentation.FromWaiting(
			new WaitingMessage(Guid.Empty, string.Empty, 1) { Previews = [metadata] },
			(_, _) => preview.Image);
		// The waiting message declares exactly one preview, so index zero is always present.
		return draft.Previews[0];
	}
}
