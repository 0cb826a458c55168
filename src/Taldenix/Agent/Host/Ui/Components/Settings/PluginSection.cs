/*
 * Builds one plugin's settings panel as a vertical stack and keeps its group-dependent parts in
 * step with the selected settings scope. The constructor lays out every control once. It records
 * grouped headings, secrets groups and grouped account groups in groupParts, and every account
 * group in accounts. A change to overlay state or to the plugin's setting values leads to a fresh
 * ReadAsync. That call resolves values for the selected project or for the user, and works out
 * which groups still have a shown setting. Render then only toggles the recorded parts' visibility
 * and passes the projected project id to each account group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Composition;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Components.Settings.Plugins;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>Declarative surface for one plugin's settings and account actions.</summary>
public sealed class PluginSection : Watching<PluginSection.Shown>
{
	private readonly ShellContext shell;
	private readonly PreparedSettings section;
	/// <summary>
	/// True when any declared account is user- or project-scoped. It decides whether the scope
	/// picker appears and whether ReadAsync passes the project id on to the account groups.
	/// </summary>
	private readonly bool projectAccounts;
	/// <summary>
	/// Group-owned controls whose visibility Render sets; setting rows are never added here.
	/// </summary>
	private readonly List<(string Group, Control Part)> groupParts = new();
	private readonly List<AccountsGroup> accounts = new();

	/// <summary>Builds the section's rows, secrets, accounts and optional page surface.</summary>
	/// <param name="shell">Shell context.</param>
	/// <param name="section">Prepared settings.</param>
	/// <param name="generation">Published plugin generation.</param>
	/// <param name="page">Optional declared page surface.</param>
	public PluginSection(ShellContext shell, PreparedSettings section, PublishedPluginGeneration? generation, PluginSettingsPageSurface? page)
	{
		this.shell = shell;
		this.section = section;
		string pluginId = section.Definition.PluginId;
		// Secret-typed settings are left out of the rows, the group list and the later visibility
		// checks.
		var scoped = section.Definition.Settings.Where(setting => setting.Type != SettingValueType.Secret).ToArray();
		var declaredAccounts = generation?.Accounts.AsSpan().ToArray() ?? Array.Empty<AccountDeclaration>();
		projectAccounts = declaredAccounts.Any(account => account.Scope is SettingScope.User or SettingScope.Project);
		var stack = Forms.Stack(12);
		stack.Classes.Add("plugin-section");
		// The scope picker is added only when a setting or an account can differ per user or per
		// project.
		if (projectAccounts || scoped.Any(setting => setting.Scope is SettingScope.User or SettingScope.Project))
		{
			stack.Children.Add(new SettingsScopePicker(shell));
		}

		foreach (var setting in scoped.Where(setting => setting.Group is null))
		{
			stack.Children.Add(new SettingRow(setting, section.Values, shell));
		}

		// Groups follow the order in which they first occur among non-secret settings and are
		// compared ordinally, so "A" and "a" become separate headings.
		foreach (var group in scoped.Select(setting => setting.Group).OfType<string>().Distinct(StringComparer.Ordinal))
		{
			var heading = Forms.Heading(group, 3);
			heading.Classes.Add("settings-group-title");
			this.groupParts.Add((group, heading));
			stack.Children.Add(heading);
			foreach (var setting in scoped.Where(setting => setting.Group == group))
			{
				stack.Children.Add(new SettingRow(setting, section.Values, shell));
			}
			var secrets = new DeclaredSecretsGroup(shell, pluginId, group);
			this.groupParts.Add((group, secrets));
			stack.Children.Add(secrets);
			// Groups come only from non-secret settings, so a group's accounts get a control here
			// only when that group also has such a setting.
			if (declaredAccounts.Any(account => account.Group == group))
			{
				stack.Children.Add(this.Accounts(pluginId, group));
			}
		}

		// Ungrouped secrets and accounts go last, after every group, and are not in groupParts, so
		// Render never hides them.
		stack.Children.Add(new DeclaredSecretsGroup(shell, pluginId, null));
		stack.Children.Add(this.Accounts(pluginId, null));
		if (page is not null)
		{
			var surface = new CompositionTarget
			{
				TargetName = "settings-page",
				Tags = new[] { page.Tag },
			};
			surface.Classes.Add("plugin-page-surface");
			stack.Children.Add(surface);
		}
		// A declared page's display name takes precedence over the plugin's display name as the
		// accessible name.
		AutomationProperties.SetName(this, page?.DisplayName ?? section.Definition.PluginDisplayName);
		this.Content = stack;
	}

	/// <summary>Overlay state whose changes ask to read the section afresh.</summary>
	protected override IEnumerable<UiChangeSubscription> Owners
		=> new[] { new UiChangeSubscription(this.shell.Overlays.SubscribeChangesAsync) };

	/// <summary>Keeps scoped fields synchronized with non-view setting writes.</summary>
	/// <param name="cancellationToken">Cancels subscription setup.</param>
	protected override async Task InitializeAsync(System.Threading.CancellationToken cancellationToken)
	{
		// Any value change calls Refresh so that group visibility is recomputed, and the
		// subscription is handed to Own rather than dropped.
		var subscription = await this.section.Values.SubscribeAsync((_, _) => { this.Refresh(); return ValueTask.CompletedTask; }, cancellationToken);
		this.Own(subscription);
	}

	/// <summary>Resolves the active scope: projected selection and group visibility.</summary>
	/// <param name="cancellationToken">Cancels settings I/O.</param>
	protected override async Task<Shown> ReadAsync(System.Threading.CancellationToken cancellationToken)
	{
		System.Guid? project = this.shell.Overlays.SettingsProject;
		// With no project selected the user context is read; otherwise that project's resolved
		// values are used.
		var resolved = await this.section.Values.GetAsync(project.HasValue ? SettingsContext.ForProject(project.Value) : SettingsContext.User, cancellationToken);
		// A group is listed when at least one of its non-secret settings passes
		// SettingRules.IsShown, so a group with one hidden and one shown setting stays visible.
		return new Shown(
			new ShownList<string>(this.section.Definition.Settings
				.Where(setting => setting.Type != SettingValueType.Secret && setting.Group is not null
					&& SettingRules.IsShown(setting, resolved))
				.Select(setting => setting.Group!).Distinct(StringComparer.Ordinal)),
			this.projectAccounts ? project : null);
	}

	/// <summary>Writes only the derived visibility and project-scoped account views.</summary>
	/// <param name="previous">Previous shown state.</param>
	/// <param name="current">New shown state.</param>
	protected override void Render(Shown? previous, Shown current)
	{
		foreach (var part in this.groupParts)
		{
			// Hides the heading, secrets group and accounts of any group missing from the shown
			// list, using an ordinal match as in the constructor.
			part.Part.IsVisible = current.Groups.Contains(part.Group, StringComparer.Ordinal);
		}
		foreach (var group in this.accounts)
		{
			// This is null when no account is user- or project-scoped or when the user context is
			// selected.
			group.ProjectId = current.AccountsProject;
		}
	}

	/// <summary>Scope and group-sensitive part of the section.</summary>
	public sealed record Shown(ShownList<string> Groups, Guid? AccountsProject);

	/// <summary>
	/// Creates an account group, tracks it for Render, and registers it for visibility only when it
	/// belongs to a named group.
	/// </summary>
	private AccountsGroup Accounts(string pluginId, string? group)
	{
		var control = new AccountsGroup(this.shell, pluginId, group);
		this.accounts.Add(control);
		if (group is not null)
		{
			this.groupParts.Add((group, control));
		}
		return control;
	}
}
