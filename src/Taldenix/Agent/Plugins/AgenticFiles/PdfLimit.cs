using System.Threading.Tasks;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticFiles;

// The Largest PDF user setting that caps the PDF bytes Files_Read returns per response.
internal sealed class PdfLimit(IPluginSettings settings)
{
    private IPluginSettings pluginSettings = settings;

    // The setting's key and its display name.
    public const string Key = "pdfMaxBytes";
    /// <summary>
    /// Used in the wording of the too large diagnostic together with Key.
    /// </summary>
    public const string Name = "Largest PDF";

    /// <summary>
    /// The value comes from the User settings context, so each user has their own limit.
    /// </summary>
    public async ValueTask<long> ReadAsync(CancellationToken cancellationToken)
        => (await pluginSettings.GetAsync(SettingsContext.User, cancellationToken).ConfigureAwait(false)).Get<long>(Key);
}
