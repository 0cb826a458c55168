namespace Taldenix.Agent.Common.UI.Transcript;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Icons;

/// <summary>An agent's work, kept together: the reasoning narration and the tool calls,
/// directly one after the other. A turn starts when the agent begins issuing tool calls,
/// so the thinking that belongs with those calls is part of the item rather than a message
/// of its own. It defaults closed to one line showing the action in progress; expanded,
/// each part keeps the form it has on its own: narration as markdown, a call as a call card.</summary>
public sealed class ToolActivity : UserControl
{
	private readonly TranscriptContext context;

	private readonly Border warning;

	/// <summary>The blocks added to the line count as the agent works, so each one is built
	/// once and updated in place; rebuilding them would recreate every markdown view.</summary>
	private readonly KeyedViews<string, Block, Control> views;

	public ToolActivity(TranscriptContext context)
	{
		this.context = context;
		this.line = new FileLinkText(context.Links, context.OpenLink) { TextTrimming = TextTrimming.CharacterEllipsis };
		this.line.Classes.Add("activity-line");
		this.warning = new Border { Child = new Icon { Source = AppIcons.Warning, Width = 12, Height = 12 } };
		warning.Classes.Add("tool-activity-warning");
		AutomationProperties.SetName(warning, "A failure was recorded");
		this.views = new KeyedViews<string, Block, Control>(block => block.Key, Create, Update);
		StackPanel header = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
		header.Children.Add(warning);
		header.Children.Add(line);
		this.expander = new Expander { Header = header, Content = blocks, HorizontalAlignment = HorizontalAlignment.Stretch };
		expander.Classes.Add("tool-activity");
		blocks.Classes.Add("tool-activity-blocks");
		TranscriptMarks.ToolRow(line, header, expander);
		expander.Expanding += (_, args) =>
		{
			// Expanding events from nested expanders, such as those inside call cards, bubble up
			// here and must not trigger a rebuild.
			if (ReferenceEquals(args.Source, expander))
			{
				// Blocks are built only when opened; while closed, Update refreshes the summary
				// line alone.
				RenderBlocks();
			}
		};
		Content = expander;
	}

	private readonly Expander expander;

	private readonly FileLinkText line;

	private readonly StackPanel blocks = new() { Spacing = 8 };

	private IReadOnlyList<TranscriptMessage> messages = [];

	/// <summary>Refreshes the summary line and, when open, the work it lists.</summary>
	/// <param name="progress">What the agent is doing right now. The live client shows it as
	/// the running call's own line until one is recorded, so a turn that starts with a
	/// lookup says "Reading" rather than reusing what the last turn did.</param>
	public void Update(IReadOnlyList<TranscriptMessage> current, bool live, string progress)
	{
		messages = current;
		// Any notice in the item shows the warning icon on the closed line, whichever message
		// supplies the title.
		this.warning.IsVisible = current.Any(message => message.Role == "notice");
		line.Value = Line(current, live, progress);
		line.Classes.Set("live", live);
		if (expander.IsExpanded)
		{
			RenderBlocks();
		}
	}

	/// <summary>The title for an older item: the last thing the agent did or said.
	/// A persistent client computes the same choices once and stores them; this derives
	/// them from older transcripts instead of treating every tool call as still live.</summary>
	/// <param name="progress">The live client's in-flight detail, which names the call
	/// that is actually running; without it the last call in the list is the best guess.</param>
	internal static string Line(
		IReadOnlyList<TranscriptMessage> messages,
		bool live,
		string progress)
	{
		if (live && progress.Length > 0)
		{
			return progress;
		}
		// A live tool batch may contain completed calls, including the question that brought
		// control back to the person. The item can still belong to the running turn.
		for (int index = messages.Count - 1; index >= 0; index--)
		{
			TranscriptMessage message = messages[index];
			if (message.Role == "reasoning")
			{
				// Takes the last non-blank line of the narration, then strips markdown emphasis
				// and heading marks, so "## Checking the build" shows as "Checking the build".
				// Narration made only of blank lines falls through to older messages.
				string? text = message.Text.Split('\n')
					.Select(text => text.Trim()).LastOrDefault(text => text.Length > 0);
				if (text is not null)
				{
					return text.Trim('*', '#', ' ');
				}
			}
			TranscriptCall? call = message.Call;
			if (call is not null)
			{
				var result = ResultFor(messages, call);
				TranscriptProgress? running = RunningProgress(call, result);
				// A call still running with no recorded result shows its progress after the label,
				// for example "Build · Compiling (3 of 10)".
				return running is null ? call.Label : $"{call.Label} · {ProgressText(running)}";
			}
			// A tool message whose results all belong to calls in this list is skipped here,
			// because the call itself names the step.
			if (message.Role == "tool" && !HasCall(messages, message))
			{
				return "Tool";
			}
			if (message.Role == "compaction")
			{
				return CompactionTitle;
			}
			if (message.Role == "worker")
			{
				return WorkerTitle;
			}
			if (message.Role == "notice")
			{
				// A notice is titled by its first non-blank line, not its last, and falls back to
				// the generic failure title when it has no text.
				return message.Text.Split('\n').Select(text => text.Trim()).FirstOrDefault(text => text.Length > 0) ?? NoticeTitle;
			}
		}
		// Reached only when no message matched above; an application message is then looked up
		// from the start of the list.
		TranscriptMessage? app = messages.FirstOrDefault(message => message.Role == "application");
		if (app is not null)
		{
			return app.ActivityTitle ?? ApplicationTitle;
		}
		return live ? "Working" : "Activity";
	}

	internal const string CompactionTitle = "Context compacted";

	internal const string NoticeTitle = "Failure";

	internal const string WorkerTitle = "Background worker response";

	internal const string ApplicationTitle = "Application message";

	/// <summary>How far the work has gone, as the actions that would be asked to stop:
	/// "of" when the total is known, otherwise the count so far.</summary>
	internal static string ProgressText(TranscriptProgress progress)
	{
		// The "0.##" format drops trailing zeros, so a value of 3 with a total of 10 reads "3 of
		// 10", while 2.5 reads "2.5".
		string count = progress.Total is { } total
			? $"{progress.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} of {total.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)}"
			: progress.Value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
		string detail = progress.Message;
		// Line breaks in the message become spaces so the text stays on the single summary line.
		return detail is { Length: > 0 } ? $"{detail.ReplaceLineEndings(" ")} ({count})" : count;
	}

	/// <summary>A call's outcome: running until it has a result, then failed or completed.</summary>
	/// <param name="result">The message carrying the call's output, absent while it runs.</param>
	internal static ToolCallStatus StatusFor(TranscriptCall call, TranscriptMessage? result) =>
		call.Running && result is null ? ToolCallStatus.Running :
		OutputForCall(call, result)?.WaitingForAnswer == true ? ToolCallStatus.Running :
		Failed(call, result) ? ToolCallStatus.Error : ToolCallStatus.Success;

	private static TranscriptOutput? OutputForCall(TranscriptCall call, TranscriptMessage? result)
	{
		return result?.Outputs.FirstOrDefault(output => output.CallId == call.CallId);
	}

	/// <summary>The call's result text, once its message is recorded; old sources recorded
	/// success only and have none.</summary>
	internal static string? OutputFor(TranscriptCall call, TranscriptMessage? result)
	{
		TranscriptOutput? output = OutputForCall(call, result);
		// A question's own output takes precedence; otherwise the text comes from the output's
		// parts, with the message text used only when there are no outputs.
		return output is null ? null : output.QuestionOutput ?? InspectionText([output], result!.Text);
	}

	/// <summary>The message carrying a call's result, which is how feedback identifies it.</summary>
	internal static TranscriptMessage? ResultFor(
		IReadOnlyList<TranscriptMessage> messages,
		TranscriptCall call) =>
		messages.FirstOrDefault(message =>
			message.Outputs.Any(output => output.CallId == call.CallId));

	/// <summary>True when the call's result records a failure, or, while it has no result,
	/// when the call itself records one.</summary>
	/// <param name="result">The message carrying the call's output, absent while it runs.</param>
	internal static bool Failed(TranscriptCall call, TranscriptMessage? result) =>
		OutputForCall(call, result) is { } output ? output.Failed : call.Success == false;

	private static TranscriptProgress? RunningProgress(
		TranscriptCall call,
		TranscriptMessage? result) =>
		call.Running && result is null ? call.Progress : null;

	/// <summary>Whether every result in the message belongs to a call in this conversation,
	/// so their content still needs no display of its own.</summary>
	private static bool HasCall(
		IReadOnlyList<TranscriptMessage> messages,
		TranscriptMessage message) =>
		message.Outputs.Count > 0 &&
		message.Outputs.All(output =>
			messages.Any(other => other.Call?.CallId == output.CallId));

	private static string InspectionText(TranscriptOutput[] outputs, string fallback)
	{
		if (outputs.Length == 0)
		{
			return fallback;
		}
		// Only text parts not marked for the person are joined; images and other parts count
		// toward the empty check below but contribute no text.
		string value = string.Join("\n", outputs.SelectMany(output => output.Parts).OfType<TranscriptTextPart>().Where(part => !part.ForPerson).Select(part => part.Text));
		return value.Length > 0
			? value
			: outputs.All(output => output.Parts.Count == 0) ? "No content returned." : string.Empty;
	}

	private static bool HasRichInspection(TranscriptOutput tool) =>
		tool.Structured is not null || tool.Details is not null
		|| tool.Parts.Any(part => part is TranscriptBinaryPart binary && binary.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));

	/// <summary>The blocks shown when the activity is open: reasoning as narration and each
	/// call as a card, in the order the agent produced them. History recorded before the
	/// narration travelled on the call arrives as a standalone message and is shown too.</summary>
	private void RenderBlocks()
	{
		views.Apply(blocks.Children, Blocks());
	}

	private List<Block> Blocks()
	{
		Block Card(string key, ToolCallItem card) => new(key, null, card, null, null);
		List<Block> result = [];
		HashSet<string> keys = [];
		for (int index = 0; index < messages.Count; index++)
		{
			TranscriptMessage message = messages[index];
			string key = KeyOf(message, index);
			// Duplicate keys would make two blocks share one view, so a repeat gets its index
			// appended, for example "call:x@7".
			if (!keys.Add(key))
			{
				keys.Add(key = $"{key}@{index}");
			}
			if (message.Role == "reasoning")
			{
				result.Add(new Block(key, message.Text, null, null, null));
				continue;
			}
			if (message.Role == "compaction")
			{
				result.Add(Card(key, new ToolCallItem(CompactionTitle, ToolCallStatus.Success, null, message.Text, null)));
				continue;
			}
			if (message.Role == "notice")
			{
				result.Add(Card(key, new ToolCallItem(NoticeTitle, ToolCallStatus.Error, null, null, message.Text)));
				continue;
			}
			if (message.Role == "worker")
			{
				result.Add(Card(key, new ToolCallItem(WorkerTitle, ToolCallStatus.Success, null, message.Text, null)));
				continue;
			}
			if (message.Role == "application")
			{
				result.Add(Card(
					key,
					new ToolCallItem(
						message.ActivityTitle ?? ApplicationTitle,
						ToolCallStatus.Success,
						null,
						message.ActivityText ?? message.Text,
						null)));
				continue;
			}
			TranscriptCall? call = message.Call;
			if (call is not null)
			{
				// The result may appear anywhere in the list, not only right after the call, so it
				// is searched across all messages.
				TranscriptMessage? results = ResultFor(messages, call);
				bool failed = Failed(call, results);
				ToolCallItem card = new(
					call.Label,
					StatusFor(call, results),
					call.Arguments,
					failed ? null : OutputFor(call, results),
					failed ? OutputFor(call, results) ?? "The tool reported a failure." : null);
				TranscriptOutput? resultOutput = OutputForCall(call, results);
				TranscriptMessage? inspect = resultOutput is not null && HasRichInspection(resultOutput)
					? results! with { Outputs = [resultOutput] }
					: null;
				result.Add(new Block(key, null, card, RunningProgress(call, results), inspect));
				continue;
			}
			if (message.Role == "tool")
			{
				if (!HasCall(messages, message))
				{
					// Only the outputs without a matching call get this generic card; the others
					// already appear on their call's card.
					TranscriptOutput[] outputs = [.. message.Outputs.Where(output => !messages.Any(other => other.Call?.CallId == output.CallId))];
					bool failed = outputs.Any(output => output.Failed);
					string text = InspectionText(outputs, message.Text);
					ToolCallItem card = new(
						"Tool",
						failed ? ToolCallStatus.Error : ToolCallStatus.Success,
						null,
						failed ? null : text,
						failed ? text : null);
					// Tool messages whose results all have calls add no block at all, so they are
					// not shown twice.
					result.Add(new Block(key, null, card, null, outputs.Any(HasRichInspection) ? message with { Outputs = outputs } : null));
				}
				continue;
			}
			// Any other role is shown as an application message card, so no message in the list is
			// dropped.
			result.Add(Card(key, new ToolCallItem(ApplicationTitle, ToolCallStatus.Success, null, message.Text, null)));
		}
		return result;
	}

	/// <summary>
	/// Keys prefer the message id, then the call id, then the sequence, so a block keeps its view
	/// while messages are added around it. Position is the last resort and moves when earlier
	/// messages are inserted.
	/// </summary>
	private static string KeyOf(TranscriptMessage message, int index) =>
		message.Id?.ToString("N") ??
		(message.Call is { } call ? $"call:{call.CallId}" : null) ??
		(message.Sequence is { } sequence ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"sequence:{sequence}") : null) ??
		(message.Role == "reasoning" ? "reasoning" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"position:{index}"));

	// Built once per block and updated in place: rebuilding would recreate the blocks for
	// work still being added to the same title.
	private Control Create(Block block)
	{
		Control control;
		if (block.Reasoning is string reasoning)
		{
			ConversationMarkdown markdown = ConversationText.In(new ConversationMarkdown(context, reasoning));
			markdown.Classes.Add("activity-reasoning");
			control = markdown;
		}
		else
		{
			control = new WorkBlock(block, context);
		}
		control.Classes.Add("tool-activity-block");
		TextSelection.SetIsBlock(control, true);
		return control;
	}

	private static void Update(Control control, Block block)
	{
		if (control is ConversationMarkdown markdown)
		{
			markdown.Text = block.Reasoning ?? string.Empty;
		}
		else if (control is WorkBlock work)
		{
			work.Show(block);
		}
	}

	/// <summary>One thing the agent worked on: a tool call as a card, with the call's own
	/// long-running progress, which changes while the card does not, and any rich output
	/// to inspect.</summary>
	private sealed class WorkBlock : StackPanel
	{
		private readonly TranscriptContext context;

		private readonly ToolCallCard card;

		private (StackPanel Panel, ProgressBar Bar, TextBlock Text)? progress;

		private Control? inspection;

		private TranscriptMessage? inspected;

		internal WorkBlock(Block block, TranscriptContext context)
		{
			this.context = context;
			Spacing = 6;
			card = new ToolCallCard(block.Card!, context);
			Children.Add(card);
			Show(block);
		}

		/// <summary>Shows the block's own progress beneath its card: only a call can report
		/// any, and it reports none once its result is recorded.</summary>
		internal void Show(Block block)
		{
			card.Show(block.Card!);
			TranscriptProgress? running = block.Progress;
			if (running is not null)
			{
				var shown = progress ??= Progress();
				// A total of zero or below, or none, leaves the bar indeterminate, which also
				// avoids a maximum of zero.
				bool determinate = running.Total is { } total && total > 0;
				shown.Bar.IsIndeterminate = !determinate;
				if (determinate)
				{
					shown.Bar.Maximum = running.Total!.Value;
					// Value is clamped so a report beyond the total cannot overflow the bar.
					shown.Bar.Value = Math.Min(running.Value, running.Total.Value);
				}
				shown.Text.Text = ProgressText(running);
				if (!Children.Contains(shown.Panel))
				{
					// Index 1 keeps the progress panel directly below the card and above any
					// inspection.
					Children.Insert(1, shown.Panel);
				}
			}
			else if (progress is { } finished) // The call finished, so its progress is gone with it.
			{
				Children.Remove(finished.Panel);
			}
			// Inspection views are rebuilt only when a different message instance arrives; Blocks
			// creates a new copy whenever a call has rich output, so those views are rebuilt on
			// each update.
			if (ReferenceEquals(block.Inspected, inspected))
			{
				return;
			}
			if (inspection is not null)
			{
				Children.Remove(inspection);
			}
			inspected = block.Inspected;
			if (inspected is not null)
			{
				StackPanel content = new() { Spacing = 6 };
				foreach (TranscriptOutput output in inspected.Outputs.Where(HasRichInspection))
				{
					content.Children.Add(ToolOutput.Inspection(output, inspected.Previews, context));
				}
				// When no output produces an inspection view, nothing is added, rather than an
				// empty panel.
				inspection = content.Children.Count > 0 ? content : null;
			}
			else
			{
				inspection = null;
			}
			if (inspection is not null)
			{
				Children.Add(inspection);
			}
		}

		private static (StackPanel Panel, ProgressBar Bar, TextBlock Text) Progress()
		{
			ProgressBar bar = new();
			TextBlock text = Forms.Text(string.Empty, "tool-progress-text");
			StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
			panel.Classes.Add("tool-progress");
			panel.Children.Add(bar);
			panel.Children.Add(text);
			return (panel, bar, text);
		}
	}

	private sealed record Block(string Key, string? Reasoning, ToolCallItem? Card, TranscriptProgress? Progress, TranscriptMessage? Inspected);
}
