using System;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

using Taldenix.Agent.Common.UI.Controls;

namespace Taldenix.Todo;

/// <summary>
/// One <see cref="WorkerTasks"/> line in the Tasks region: an <c>Expander</c> whose header reads
/// "worker &middot; progress" and which expands to the worker's tasks. Its template is built in code.
/// </summary>
internal sealed class WorkerTasksView : Expander
{
	private readonly TextBlock name = new();
	private readonly TextBlock progress = new();
	private readonly StackPanel rows = new();
	private readonly KeyedViews<Guid, TodoItem, WorkerTaskRow> kept = new(
		task => task.Id, task => new WorkerTaskRow(task), (row, task) => row.Show(task));

	internal WorkerTasksView(WorkerTasks worker)
	{
		Classes.Add("tasks-worker");
		Template = new FuncControlTemplate<Expander>(Build);

		name.Classes.Add("tasks-worker-name");
		name.TextTrimming = TextTrimming.CharacterEllipsis;
		progress.Classes.Add("tasks-progress");
		Header = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Children = { name, progress }
		};
		Content = rows;
		IsExpanded = false;

		Show(worker);
	}

	/// <summary>
	/// The Expander style key lets this subclass pick up the theme's Expander styles, which would
	/// otherwise not match the derived type.
	/// </summary>
	protected override Type StyleKeyOverride => typeof(Expander);

	internal void Show(WorkerTasks worker)
	{
		name.Text = worker.Name;
		progress.Text = "\u00b7 " + worker.Progress;
		AutomationProperties.SetName(this, worker.Name);

		// Rows are matched to tasks by Id, so an existing row is updated in place and not rebuilt.
		kept.Apply(rows.Children, worker.Tasks);
	}

	/// <summary>
	/// Builds the expander's template: a running indicator beside the "ExpanderHeader" toggle, which
	/// stays in step with <c>IsExpanded</c>, above the content presenter that shows only while expanded.
	/// </summary>
	private static DockPanel Build(Expander owner, INameScope scope)
	{
		var indicator = new Ellipse
		{
			Margin = new Thickness(10, 0, 6, 0)
		};
		indicator.Classes.Add("tasks-running");

		var header = new ToggleButton
		{
			Name = "ExpanderHeader",
			IsChecked = owner.IsExpanded
		};
		header.Bind(ThemeProperty,
			header.GetResourceObservable("ExpanderHeaderTheme"));
		header.Bind(ContentProperty,
			owner.GetObservable(HeaderedContentControl.HeaderProperty));
		// SetCurrentValue keeps any binding or style on IsExpanded in place, where a plain
		// assignment would replace it with a local value.
		header.IsCheckedChanged += (_, _) => owner.SetCurrentValue(Expander.IsExpandedProperty, header.IsChecked == true);
		// Changes to IsExpanded from code go back to the toggle, so both stay in step whichever
		// side changes first; setting the same value again leads to no further change.
		owner.PropertyChanged += (_, change) =>
		{
			if (change.Property == Expander.IsExpandedProperty)
				header.IsChecked = owner.IsExpanded;
		};

		var content = new ContentPresenter { Name = "PART_ContentPresenter" };
		content.Bind(ContentPresenter.ContentProperty, owner.GetObservable(ContentControl.ContentProperty));
		// Content stays attached while collapsed and is only hidden, so rows kept by the view
		// survive collapsing and expanding.
		content.Bind(Visual.IsVisibleProperty, owner.GetObservable(Expander.IsExpandedProperty));

		var toggle = new DockPanel();
		// The indicator is docked left, and the last child, the header, fills the rest of the
		// line.
		DockPanel.SetDock(indicator, Dock.Left);
		toggle.Children.Add(indicator);
		// The toggle is registered under "ExpanderHeader" so that template lookups by that name
		// find it.
		toggle.Children.Add(header.RegisterInNameScope(scope));

		var panel = new DockPanel();
		// The toggle line is docked at the top, and the content presenter, added last, takes the
		// remaining space.
		DockPanel.SetDock(toggle, Dock.Top);
		panel.Children.Add(toggle);
		panel.Children.Add(content.RegisterInNameScope(scope));
		return panel;
	}

	/// <summary>
	/// One task of a worker, shown read-only: its check box takes neither clicks nor focus.
	/// </summary>
	private sealed class WorkerTaskRow : Border
	{
		private readonly CheckBox check = TaskLine.Check();
		private readonly TextBlock text = TaskLine.Text();
		private readonly TextBlock reason = TaskLine.Reason();

		public WorkerTaskRow(TodoItem task)
		{
			Classes.Add("tasks-worker-row");
			// Hit testing and focus are both turned off so the check shows state only and cannot
			// be changed by pointer or keyboard.
			check.IsHitTestVisible = false;
			check.Focusable = false;

			var body = new StackPanel { Spacing = 1, Children = { text, reason } };
			Grid.SetColumn(body, 1);
			Child = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*"),
				ColumnSpacing = 8,
				Children = { check, body }
			};
			Show(task);
		}

		/// <summary>
		/// Same reason as above: the row is styled as a plain Border.
		/// </summary>
		protected override Type StyleKeyOverride => typeof(Border);

		public void Show(TodoItem task)
		{
			TaskLine.Show(check, text, reason, task);
		}
	}
}
