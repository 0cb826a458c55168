using System;
using System.Linq;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using static Taldenix.Agent.Common.UI.Controls.Forms;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// The core setting groups of one section, each under its title, with an
/// optional extra control appended to a group.
/// </summary>
internal static class CoreGroups
{
    internal static StackPanel Build(ShellContext shell, PreparedSettings core, string sectionId,
        Func<string, Control> extra = null)
    {
        var page = Stack(20);
        // Groups flagged as Control are left out of this page.
        foreach (var entry in SettingsLayout.CoreGroupsFor(sectionId).Where(item => !item.Control))
        {
            var title = Heading(entry.Title, 3);
            title.Classes.Add("settings-group-title");
            var box = Stack(4, title);
            box.Classes.Add("settings-group");

            foreach (var key in entry.Keys)
            {
                // Keys with no matching definition are skipped rather than failing the group.
                var setting = core.Definition.Settings.FirstOrDefault(item => item.Key == key);
                if (setting is not null)
                    box.Children.Add(CoreLayout.Row(setting, core.Values, shell));
            }

            // The extra callback receives the group title, so it must match titles exactly as laid
            // out.
            var more = extra?.Invoke(entry.Title);
            if (more is not null)
                box.Children.Add(more);
            page.Children.Add(box);
        }

        return page;
    }
}

/// <summary>
/// Agent settings: how agents behave and where their instructions come from.
/// </summary>
public sealed class AgentSection : UserControl
{
    public AgentSection(ShellContext shell, PreparedSettings core)
    {
        Content = Stack(20, CoreGroups.Build(shell, core, "agent"),
            new BaseInstructionsSettings(shell));
    }
}

/// <summary>Storage settings.</summary>
public sealed class StorageSection : UserControl
{
    public StorageSection(ShellContext shell, PreparedSettings core)
    {
        Content = CoreGroups.Build(shell, core, "storage");
    }
}

/// <summary>Advanced: diagnostic logging.</summary>
public sealed class AdvancedSection : UserControl
{
    public AdvancedSection(ShellContext shell, PreparedSettings core)
    {
        Content = CoreGroups.Build(shell, core, "advanced",
            group => group == "Diagnostics" ? LogFiles(shell) : null);
    }

    /// <summary>
    /// The log directory is the application's own (<see cref="AppPaths" />),
    /// revealed through the host's reveal service. The logs hold no
    /// conversation text.
    /// </summary>
    static Grid LogFiles(ShellContext shell)
    {
        var problem = Text(string.Empty, "error");
        // The problem line stays hidden until a reveal fails.
        problem.IsVisible = false;

        var reveal = shell.Get<IFolderReveal>();
        var open = Forms.Button(reveal.ActionLabel, "secondary", async () =>
        {
            try
            {
                await reveal.RevealAsync(AppPaths.LogDirectory);
                // A later successful reveal clears the earlier error.
                problem.IsVisible = false;
            }
            catch (Exception error) when (error is System.IO.FileNotFoundException
                or InvalidOperationException or PlatformNotSupportedException
                or System.IO.IOException or System.ComponentModel.Win32Exception)
            {
                // A missing folder gets a plain message, since logs may not have been written yet.
                problem.Text = error is System.IO.FileNotFoundException
                    ? "This folder does not exist yet."
                    : error.Message;
                problem.IsVisible = true;
            }
        }, ButtonSize.Small, true);

        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 16,
            Name = CoreLayout.Anchor("Log files")
        };
        grid.Classes.Add("setting-line");
        Grid.SetColumn(open, 1);
        grid.Children.Add(Stack(2, Text("Log files", "setting-name"),
            Text("The application's own logs. They never contain conversation text.", "setting-help"),
            problem));
        grid.Children.Add(open);
        return grid;
    }
}

/// <summary>
/// The macOS helper's own settings.
/// </summary>
public sealed class AppleHelperSection : UserControl
{
    public AppleHelperSection(ShellContext shell, PreparedSettings core) =>
        Content = CoreGroups.Build(shell, core, "advanced/apple-helper");
}

/// <summary>
/// Security: the account, encryption, what the agent is never allowed to
/// touch, and folder access.
///
/// The account part sits in a region, so that if it fails -- a helper that
/// cannot be reached, say -- it is replaced by its message instead of taking
/// the page, and the other parts, with it.
/// </summary>
public sealed class SecuritySection : UserControl
{
    public SecuritySection(ShellContext shell)
    {
        // The sections are built once, each from the same shell.
        Content = Stack(24,
            new UiRegion("Taldenix account",
                () => new Components.Settings.Security.BrokerAccountSection(shell)),
            new Components.Settings.Security.EncryptionSection(shell),
            new BlockedActionsGroup(shell),
            new FolderAccessGroup(shell));
    }
}
