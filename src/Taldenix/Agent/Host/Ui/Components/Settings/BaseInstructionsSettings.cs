/*
 * Lists the user's own instructions file and every BaseDocument, each marked with whether the
 * user's copy or the bundled text applies. ReadAsync reads the state of each document. Render
 * rebuilds every row below the heading. Each edit or reset finishes with Refresh, so the rows are
 * read again.
 */
using Avalonia.Controls;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Shell;

namespace Taldenix.Agent.Host.Ui.Components.Settings;

/// <summary>
/// Where agents' instructions come from: the user's own instructions file, and each base document
/// with whether the user's copy or the bundled text applies (view the bundled text, edit a copy,
/// reset to the bundled text).
/// </summary>
public sealed class BaseInstructionsSettings : Watching<BaseInstructionsSettings.Shown>
{
	private readonly ShellContext shell;
	private readonly SettingsLocations locations;
	/// <summary>
	/// The heading added in the constructor is the first child, and Render keeps it.
	/// </summary>
	private readonly StackPanel body = Forms.Stack(4);

	public BaseInstructionsSettings(ShellContext shell)
	{
		this.shell = shell;
		locations = shell.Get<SettingsLocations>();
		var title = Forms.Heading("Instructions", 3);
		title.Classes.Add("settings-group-title");
		body.Children.Add(title);
		body.Classes.Add("settings-group");
		Content = body;
	}

	public sealed record Shown(string InstructionsPath, ShownList<Document> Documents);

	public sealed record Document(BaseDocument Kind, bool IsUserCopy);

	protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
	{
		var instructions = await BaseInstructionDocuments.ReadUserInstructionsAsync(locations, cancellationToken);
		var documents = new List<Document>();
		// One row per enum value, in the enum's declared order.
		foreach (var kind in Enum.GetValues<BaseDocument>())
			documents.Add(new Document(kind, (await BaseInstructionDocuments.ReadAsync(locations, kind, cancellationToken)).IsUserCopy));
		// EditPath is stored and later shown through DisplayPath.
		return new Shown(instructions.EditPath, new ShownList<Document>(documents));
	}

	protected override void Render(Shown? previous, Shown current)
	{
		while (body.Children.Count > 1) body.Children.RemoveAt(1);
		// The modal layer is looked up on every render and captured by the button handlers.
		var layer = shell.Get<ModalLayer>();
		body.Children.Add(Forms.ListRow(
			Forms.Stack(2, Forms.Text("Your instructions", "label"), Forms.Text(BaseInstructionDocuments.DisplayPath(locations, current.InstructionsPath), "path")),
			Forms.Button("Edit", "secondary", async () =>
			{
				// Re-reads the file at click time, so the editor opens the current text rather
				// than the snapshot; that state is then handed to the save.
				var state = await BaseInstructionDocuments.ReadUserInstructionsAsync(locations, CancellationToken.None);
				await BaseDocumentEditor.EditAsync(layer, "Your instructions", "Every agent is told these up front.", state.Text,
					text => BaseInstructionDocuments.SaveUserInstructionsAsync(locations, state, text, CancellationToken.None));
				// Refresh runs after the editor closes, whether or not anything was saved.
				Refresh();
			}, ButtonSize.Small)));
		foreach (var document in current.Documents)
		{
			var name = BaseInstructionDocuments.FileName(document.Kind);
			var actions = new List<Control>
			{
				Forms.Button("View bundled", "ghost", () => BaseDocumentEditor.ViewAsync(layer, name, BaseInstructionDocuments.BundledText(document.Kind)), ButtonSize.Small),
				Forms.Button("Edit", "secondary", async () =>
				{
					// Re-reads the document at click time, so the editor starts from whichever
					// text applies now.
					var state = await BaseInstructionDocuments.ReadAsync(locations, document.Kind, CancellationToken.None);
					await BaseDocumentEditor.EditAsync(layer, name, "Your copy replaces the bundled text whole.", state.Text,
						text => BaseInstructionDocuments.SaveAsync(locations, document.Kind, text, CancellationToken.None));
					Refresh();
				}, ButtonSize.Small),
			};
			// Reset is offered only while a user copy exists.
			if (document.IsUserCopy)
				actions.Add(Forms.Button("Reset", "ghost", () => { BaseInstructionDocuments.Reset(locations, document.Kind); Refresh(); }, ButtonSize.Small));
			body.Children.Add(Forms.ListRow(
				Forms.Stack(2, Forms.Text(name, "label"), Forms.Text(document.IsUserCopy ? "Your copy applies" : "The bundled text applies", "note")),
				Forms.Row([.. actions])));
		}
	}
}
