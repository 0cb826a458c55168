/*
 * Lets a plugin send prompts into a session and manage queued prompts for the person. Every public
 * method calls administration.Require, then wraps the caller's token in a PluginOwnedOperation
 * bound to the plugin generation and passes the operation's token to ICoreSessions. Sending turns
 * each file into an attachment, read either from a path or from in-memory content. It appends a
 * note of file names and paths to the text and sends the prompt as the person or, through
 * SendAsPluginAsync, as the plugin.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginPersonSends(
    ICoreSessions sessions,
    IServiceProvider hostServices,
    PluginGenerationLifetime generation,
    PluginAdministrationGate administration) : Plugin.IPersonSends
{
    /// <summary>
    /// The two send methods differ only in the flag that picks the session call at the end of
    /// SendCoreAsync.
    /// </summary>
    public Task<Guid> SendAsync(Guid sessionId, string text, IReadOnlyList<Plugin.PersonSendFile> files, CancellationToken cancellationToken = default) => SendCoreAsync(sessionId, text, files, false, cancellationToken);
    public Task<Guid> SendAsPluginAsync(Guid sessionId, string text, IReadOnlyList<Plugin.PersonSendFile> files, CancellationToken cancellationToken = default) => SendCoreAsync(sessionId, text, files, true, cancellationToken);

    public async Task RemoveQueuedAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default)
    {
        administration.Require();
        // The using declaration disposes the operation when the method returns, after the session
        // call has completed or thrown.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await sessions.RemovePromptAsync(sessionId, promptId, operation.Token).ConfigureAwait(false);
    }

    public async Task<Plugin.QueuedEditStart> BeginQueuedEditAsync(Guid sessionId, Guid promptId, CancellationToken cancellationToken = default)
    {
        administration.Require();
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await sessions.BeginQueuedEditAsync(sessionId, promptId, operation.Token).ConfigureAwait(false);
    }

    public async Task<Plugin.QueuedEditSaveStatus> SaveQueuedEditAsync(Guid sessionId, Guid promptId, Guid editId, string text, IReadOnlyList<int> kept, CancellationToken cancellationToken = default)
    {
        // Null checks run before Require, so a null text or kept list throws ArgumentNullException
        // whatever Require would do.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(kept);
        administration.Require();
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await sessions.SaveQueuedEditAsync(sessionId, promptId, editId, text, kept, operation.Token).ConfigureAwait(false);
    }

    public async Task CancelQueuedEditAsync(Guid sessionId, Guid promptId, Guid editId, CancellationToken cancellationToken = default)
    {
        administration.Require();
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await sessions.CancelQueuedEditAsync(sessionId, promptId, editId, operation.Token).ConfigureAwait(false);
    }

    private async Task<Guid> SendCoreAsync(Guid sessionId, string text, IReadOnlyList<Plugin.PersonSendFile> files, bool asPlugin, CancellationToken cancellationToken)
    {
        // Only files is null-checked; a null text is allowed and becomes an empty string when the
        // note is appended.
        ArgumentNullException.ThrowIfNull(files);
        administration.Require();
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        // The three lists stay index-aligned, with one attachment, one source and one note per
        // file in input order.
        var attachments = new List<Attachment>(files.Count);
        var sources = new List<UserAttachmentSource>(files.Count);
        var notes = new List<(string Name, string Path)>(files.Count);
        string? store = null;
        foreach (var file in files)
        {
            ArgumentNullException.ThrowIfNull(file, nameof(files));
            ArgumentException.ThrowIfNullOrWhiteSpace(file.Name, nameof(files));
            var path = file.Path;
            // A non-empty path takes priority over content: the file is read from that path and
            // renamed to file.Name, and the source keeps the original path.
            if (path is { Length: > 0 })
            {
                var attachment = await AttachmentReader.ReadAsync(path, operation.Token).ConfigureAwait(false);
                attachments.Add(attachment with { Name = file.Name });
                sources.Add(new UserAttachmentSource(path));
                notes.Add((file.Name, path));
                continue;
            }
            // A file with neither a path nor content throws and aborts the whole send, so no file
            // is sent.
            if (file.Content is not { } content)
            {
                throw new ArgumentException(file.Name + " has neither a path nor content.", nameof(files));
            }
            // The attachments folder is read at most once per send, and only when a file carries
            // inline content.
            store ??= await hostServices.GetRequiredService<CoreSettings>().ReadAttachmentsFolderAsync(operation.Token).ConfigureAwait(false);
            var imported = await AttachmentReader.ReadAsync(file.Name, content, null, null, operation.Token).ConfigureAwait(false);
            // The note and the source for inline content use this computed path, built from the
            // folder, the imported attachment's id and the file name.
            var promptPath = UserAttachmentSnapshots.PathFor(store, imported.Id, file.Name);
            attachments.Add(imported);
            sources.Add(new UserAttachmentSource(null, promptPath));
            notes.Add((file.Name, promptPath));
        }
        var principal = Plugin.SourceFilesNote.Append(text ?? string.Empty, notes);
        var promptAttachments = new List<LlmAttachment>();
        // Image attachments map to Image; every other kind is sent as Document.
        promptAttachments.AddRange(attachments.Select(static file => new LlmAttachment { Kind = file.Kind == AttachmentKind.Image ? LlmBinaryKind.Image : LlmBinaryKind.Document, FileName = file.Name, Data = file.Data }));
        var request = new PromptInput(principal, promptAttachments.AsReadOnly());
        // The plugin variant passes the generation's plugin id, while the person variant passes
        // null as its fourth argument; either way the returned Guid comes from the session call.
        return asPlugin ? await sessions.SendFeaturePromptAsync(sessionId, generation.PluginId, request, sources, operation.Token).ConfigureAwait(false)
            : await sessions.SendPromptAsync(sessionId, request, sources, null, operation.Token).ConfigureAwait(false);
    }
}
