using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core;

/// <summary>Lets the user pick files, a plugin archive, or a save location.</summary>
public interface IFilePicker : IFolderPicker
{
    Task<IReadOnlyList<string>> PickFilesAsync(string title);

    /// <summary>
    /// Returns null when the user cancels.
    /// </summary>
    Task<string?> PickPluginArchiveAsync();

    /// <summary>
    /// Returns null when cancelled; suggestedName fills the initial file name.
    /// </summary>
    Task<string?> PickSaveAsync(string title, string suggestedName);
}
