/*
 * Moves a file or folder to the user's Trash by sending Objective-C messages to NSFileManager's
 * trashItemAtURL:resultingItemURL:error:. The work runs synchronously, so the returned task is
 * already complete, or faulted with an IOException when the move fails.
 */
namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Host.Infrastructure;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>The home directory's Trash on macOS, through NSFileManager.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacFileTrash : IFileTrash
{
    private const string Foundation = "/System/Library/Frameworks/Foundation.framework/Foundation";

    public Task MoveToTrashAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        // Loads Foundation so its classes can be looked up by name.
        NativeLibrary.Load(Foundation);
        // Objects autoreleased below, such as the path string, the URL and the error, belong to
        // this pool, which is drained in finally on every path.
        var pool = MacOsObjectiveC.Send(
            MacOsObjectiveC.Send(MacOsObjectiveC.Class("NSAutoreleasePool"), MacOsObjectiveC.Selector("alloc")),
            MacOsObjectiveC.Selector("init"));
        try
        {
            var url = MacOsObjectiveC.Send(
                MacOsObjectiveC.Class("NSURL"),
                MacOsObjectiveC.Selector("fileURLWithPath:"),
                MacOsObjectiveC.AutoreleasedString(path));
            var manager = MacOsObjectiveC.Send(
                MacOsObjectiveC.Class("NSFileManager"),
                MacOsObjectiveC.Selector("defaultManager"));
            // Passing zero for the resulting URL means that URL is not requested.
            var moved = MacOsObjectiveC.SendBool(
                manager,
                MacOsObjectiveC.Selector("trashItemAtURL:resultingItemURL:error:"),
                url,
                nint.Zero,
                out var error);
            if (moved != 0)
            {
                return Task.CompletedTask;
            }

            // The reason is copied into a managed string before the pool is drained. An error
            // without a description falls back to the fixed text.
            var reason = error == nint.Zero
                ? "no reason was given"
                : Marshal.PtrToStringUTF8(MacOsObjectiveC.Send(
                    MacOsObjectiveC.Send(error, MacOsObjectiveC.Selector("localizedDescription")),
                    MacOsObjectiveC.Selector("UTF8String"))) ?? "no reason was given";
            return Task.FromException(new IOException($"'{path}' could not be moved to the Trash: {reason}"));
        }
        finally
        {
            MacOsObjectiveC.Send(pool, MacOsObjectiveC.Selector("drain"));
        }
    }
}
