using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>
/// Lets a denizen pick a file on this machine and sends it to the Harness. The bytes are read here and go
/// through <see cref="RemoteUpload"/>, so the Harness never reads a path it was handed.
/// </summary>
internal static class RemoteFilePick
{
    /// <summary>
    /// Returns null when there is no storage provider that can open files, when the pick is
    /// cancelled, or when the upload fails; failures are reported through say.
    /// </summary>
    public static async Task<Guid?> UploadAsync(Control anchor, RemoteControl control, string title, Action<string?> say)
    {
        TopLevel? top = TopLevel.GetTopLevel(anchor);
        if (top?.StorageProvider is not { CanOpen: true } provider) return null;
        IReadOnlyList<IStorageFile> picked = await provider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = false }).ConfigureAwait(true);
        if (picked.Count == 0) return null;

        try
        {
            await using Stream source = await picked[0].OpenReadAsync().ConfigureAwait(true);
            say("Uploading…");
            // The stream's length is passed as the declared size, so the source must be seekable.
            // The status is cleared only after a successful send.
            Guid id = await RemoteUpload.SendFileAsync(control.SendRequestAsync, picked[0].Name, source, source.Length, CancellationToken.None).ConfigureAwait(true);
            say(null);
            return id;
        }
        catch (Exception exn) when (exn is RemoteErrorException or RemoteUnavailableException or TimeoutException or IOException or Taldenix.OAuthBroker.Client.RelayFrameTooLargeException)
        {
            // The error replaces the "Uploading…" status; on failure say is never called with
            // null.
            say(exn is RemoteErrorException f ? f.Shown : exn.Message);
            return null;
        }
    }
}
