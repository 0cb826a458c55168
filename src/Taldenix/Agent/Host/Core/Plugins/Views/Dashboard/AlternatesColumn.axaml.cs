using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins.Dashboard;

namespace Taldenix.Agent.Host.Core.Plugins.Views.Dashboard;

/// <summary>The grouped alternates column.</summary>
/// <remarks>
/// <para>Three tabs, one for <see cref="DashboardGroup.Core"/>, the modules that extend no one,
/// one for <see cref="DashboardGroup.Plugin"/>, the modules that extend a plugin, and one for
/// <see cref="DashboardGroup.Extension"/>, the modules that extend an extension. Each tab carries a
/// header count badge that the swap refresh keeps current through
/// <see cref="AlternatesColumn.Update"/>. Each listed module shows its versions in the spread fan
/// and the per-module swap that <see cref="AlternateVersions"/> carries.</para>
/// </remarks>
public sealed class AlternatesColumn : UserControl
{
    /// <summary>Every group, in tab order, carrying the tab header text.</summary>
    private static readonly (DashboardGroup Group, string Title)[] Groups =
    [
        (DashboardGroup.Core, "Core"),
        (DashboardGroup.Plugin, "Plugin"),
        (DashboardGroup.Extension, "Extension"),
    ];

    private readonly KeyedViews<string, DashboardModule, StackPanel>[] stackViews;
    private readonly TabControl tabs = new TabControl();
    /// <summary>
    /// The counts, empties and stacks arrays are indexed in parallel with Groups, so one index
    /// selects the same tab in each array.
    /// </summary>
    private readonly TextBlock[] counts = [.. Groups.Select(_ => Forms.Text("0", "alternates-count"))];
    private readonly TextBlock[] empties = [.. Groups.Select(_ => Forms.Text("No other versions installed.", "alternates-empty"))];
    private readonly StackPanel[] stacks = [.. Groups.Select(_ => Forms.Stack(10))];

    /// <summary>Builds the column from the refresh's swap delegate.</summary>
    /// <param name="swap">Swaps the chosen version; invoked when a point-and-swap chip is clicked.</param>
    public AlternatesColumn(Func<SwapRequest, Task> swap)
    {
        // There is one keyed view per group, keyed by module id. The update lambda casts
        // Children[0] and Children[1], so it depends on the name-then-versions order the factory
        // builds.
        this.stackViews = [.. Groups.Select(_ => new KeyedViews<string, DashboardModule, StackPanel>(
            module => module.Id,
            module => Forms.Stack(4, Forms.Text(module.Name, "alternates-for"), new AlternateVersions(module, swap)),
            static (stack, module) =>
            {
                ((TextBlock)stack.Children[0]).Text = module.Name;
                ((AlternateVersions)stack.Children[1]).Show(module);
            }))];
        this.tabs.Classes.Add("alternates-tabs");
        for (var index = 0; index < Groups.Length; index++)
        {
            var tab = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            tab.Children.Add(new TextBlock { Text = Groups[index].Title });
            tab.Children.Add(this.counts[index]);
            // The empty text and the stack share one page. Update toggles only the empty text's
            // visibility, and the stack is simply left with no children.
            var page = Forms.Stack(10, Forms.Text(
                "Point at a stack to fan it out, then drag a version onto its module.", "alternates-hint"),
                this.empties[index],
                this.stacks[index]);
            this.tabs.Items.Add(new TabItem { Header = tab, Content = page });
        }
        var column = Forms.Stack(8, Forms.Text("Alternates", "dashboard-box-title"), this.tabs);
        column.Classes.Add("alternates");
        AutomationProperties.SetName(column, "Alternates");
        this.Content = column;
    }

    /// <summary>Repaints the column from one refresh's projection.</summary>
    /// <param name="modules">Every pipeline module, bundled and installed.</param>
    /// <exception cref="ArgumentNullException"><paramref name="modules"/> is <see langword="null"/>.</exception>
    public void Update(IReadOnlyList<DashboardModule> modules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        for (var index = 0; index < Groups.Length; index++)
        {
            var group = Groups[index].Group;
            // The badge sums alternates over every module in the group. Modules with none add
            // zero, so a group holding modules with 2 and 0 alternates reads "2".
            this.counts[index].Text = modules.Where(module => module.Group == group)
                .Sum(module => module.Alternates.Count).ToString(CultureInfo.InvariantCulture);
            // Only modules that have at least one alternate get a stack. An empty result shows the
            // empty text instead.
            var shown = modules.Where(module => module.Group == group && module.Alternates.Count > 0).ToArray();
            this.empties[index].IsVisible = shown.Length == 0;
            this.stackViews[index].Apply(this.stacks[index].Children, shown);
        }
    }
}
