namespace Taldenix.Agent.Host.Desktop.Platform;

using Taldenix.Agent.Sdk;

/// <summary>Reveals a folder in Finder on macOS.</summary>
internal sealed class MacFolderReveal : IFolderReveal
{
    public string ActionLabel => "Show in Finder";

    public Task RevealAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string[] arguments;
        // A folder is opened in Finder directly; a path that is neither folder nor file throws
        // instead of calling open.
        if (Directory.Exists(path))
        {
            arguments = [path];
        }
        else if (File.Exists(path))
        {
            // open -R highlights the file in its folder instead of trying to run it.
            arguments = ["-R", path];
        }
        else
        {
            throw new FileNotFoundException("The folder does not exist.", path);
        }

        return MacOpenCommand.RunAsync(
            arguments,
            giveScreen: true,
            "The Finder could not show the folder",
            cancellationToken);
    }
}
