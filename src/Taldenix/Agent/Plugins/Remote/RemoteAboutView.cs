/*
 * Asks for the "about" reply once on load and draws it as one flat row: a title with version and
 * build, then a line with SDK, runtime and system, the modules-unavailable text, and one line for
 * each module.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;

namespace Taldenix.Agent.Plugins.Remote;

internal sealed class RemoteAboutView : RemoteOwnerView
{
    public RemoteAboutView(RemoteServices services, IPluginUi ui) : base(services, ui)
    {
    }
    protected override async Task LoadAsync()
    {
        // ConfigureAwait(true) resumes on the captured context, so the Body changes below run
        // where the request started.
        var about = await RequestAsync<RemoteAbout>("about.read", RemoteEmpty.Value, "about").ConfigureAwait(true);
        // A null reply returns before the clear, so whatever the body already showed stays.
        if (about == null) return;
        Body.Children.Clear();

        // The commit is appended only when present, so a build without one reads "Taldenix 1.2 ·
        // build 34".
        var title = $"Taldenix {about.AppVersion} · build {about.Build}" + (about.SourceCommit != null ? " · " + about.SourceCommit : string.Empty);
        var lines = new List<string>
        {
            $"SDK {about.SdkVersion} · {about.Runtime} · {about.OperatingSystem}",
            about.ModulesUnavailable
        };
        // A module without a version reads "not running", so each module gets a line whether or
        // not it reports one.
        lines.AddRange(about.Modules.Select(module => $"{module.Name} · {module.Kind} · {module.Version ?? "not running"}"));
        Body.Children.Add(PanelParts.FlatRow(RemoteLayout.Lines(title, lines.ToArray())));
    }
}
