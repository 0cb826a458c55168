/*
 * Plugin setting that picks which registered file opener handles file links. ReadAsync pairs the
 * registry's current openers with the saved choice. Render hides the whole control unless at least
 * two openers exist. A selection goes through ChooseAsync, which saves "plugins.file-opener" and
 * calls Refresh. Registry changes reach the control through the ExtensionsChanged event rather
 * than a settings subscription.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings.Plugins;

/// <summary>
/// Which installed plugin opens file links ("plugins.file-opener"): a choice among the registered
/// file openers, shown only when more than one is registered (with one, that one opens them).
/// </summary>
public sealed class FileOpenerChoice : Watching<FileOpenerChoice.Shown>
{
	private readonly FileOpenerRegistry openers;
	private readonly CoreSettings settings;
	private string? problem;

	public FileOpenerChoice(ShellContext shell)
	{
		openers = shell.Get<FileOpenerRegistry>();
		settings = shell.Get<CoreSettings>();
	}

	public sealed record Shown(ShownList<Option> Options, string? Chosen, string? Problem);

	public sealed record Option(string PluginId, string DisplayName);

	protected override IEnumerable<UiChangeSubscription> Owners => [(changed, _) =>
	{
		// The same handler instance must be kept for the removal below; the task the callback
		// returns is not awaited.
		EventHandler handler = (sender, args) => changed(CancellationToken.None);
		openers.ExtensionsChanged += handler;
		return ValueTask.FromResult<IAsyncDisposable>(new Unsubscribe(() => openers.ExtensionsChanged -= handler));
	}];

	protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken) => new(
		new ShownList<Option>(openers.List().Select(opener => new Option(opener.PluginId, opener.DisplayName))),
		await settings.ReadFileOpenerAsync(cancellationToken), problem);

	protected override void Render(Shown? previous, Shown current)
	{
		// With zero or one opener the control is hidden, but its content is still built.
		IsVisible = current.Options.Count > 1;
		var select = Forms.Select([.. current.Options.Select(option => (option.PluginId, option.DisplayName))], current.Chosen,
			chosen => _ = ChooseAsync(chosen), "The first registered opener");
		Content = current.Problem is { } text ? Forms.Stack(4, Forms.Field("Open file links with", select), Forms.Text(text, "error"))
			: Forms.Field("Open file links with", select);
	}

	private async Task ChooseAsync(string pluginId)
	{
		problem = null;
		try
		{
			var values = await settings.GetAsync();
			values.Set("plugins.file-opener", pluginId);
			await settings.SaveAsync(values);
		}
		catch (Exception error) when (error is not OperationCanceledException) { problem = error.Message; }
		Refresh();
	}

	/// <summary>
	/// Turns an event unhook into the IAsyncDisposable that Owners must return.
	/// </summary>
	private sealed class Unsubscribe(Action action) : IAsyncDisposable
	{
		public ValueTask DisposeAsync() { action(); return ValueTask.CompletedTask; }
	}
}
