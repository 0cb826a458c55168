using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Taldenix.Agent.Common.UI;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Plugins;
using Taldenix.Agent.Host.Core.Prompts;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Ui.Components.Shell;

/// <summary>Plugin questions waiting for the user's answer.</summary>
public sealed class PromptsPanel : Watching<PromptsPanel.Shown>
{
    private readonly ShellContext shell;
    private readonly StackPanel cards = new() { Spacing = 12 };
    private readonly TextBlock empty = new() { Text = "Nothing is waiting for an answer." };
    private readonly Dictionary<Guid, string> projects = new();
    private readonly Dictionary<Guid, Draft> drafts = new();
    private readonly Dictionary<Guid, (QueuedPrompt Prompt, Control Card)> shown = new();

    public PromptsPanel(ShellContext shell)
    {
        this.shell = shell;
        Classes.Add("prompts-panel");
        AutomationProperties.SetName(this, "Prompts");
        empty.Classes.Add("prompts-empty");
        Content = new Avalonia.Controls.ScrollViewer { Content = cards };
    }

    private PendingPrompts Prompts => shell.Get<PendingPrompts>();

    protected override IEnumerable<UiChangeSubscription> Owners => [new(Prompts.SubscribeChangesAsync)];

    protected override async Task<Shown> ReadAsync(CancellationToken cancellationToken)
    {
        var queue = await Prompts.ListAsync(cancellationToken);
        var sessions = shell.Get<ISessionsView>();
        // Resolve names here, off the UI thread, and only when they are not known yet.
        foreach (var id in queue.Select(prompt => prompt.Prompt.ProjectId).OfType<Guid>().Distinct())
        {
            if (projects.ContainsKey(id))
            {
                continue;
            }

            var roster = sessions.Navigation.Roster(id);
            if (roster is not null)
            {
                projects[id] = roster.Project.Name;
            }
        }

        // Settled and dismissed prompts give back their answer state.
        foreach (var id in drafts.Keys.Except(queue.Select(prompt => prompt.Id)).ToArray())
        {
            drafts.Remove(id);
        }

        return new Shown(new ShownList<QueuedPrompt>(queue));
    }

    protected override void Render(Shown previous, Shown current)
    {
        var answerCards = new List<Control>();
        if (current.Queue.Count == 0)
        {
            answerCards.Add(empty);
        }

        foreach (var queued in current.Queue)
        {
            // A card is reused only while its prompt record is equal to the queued one. A changed
            // prompt gets a fresh card, and that card still reads its answers from the draft kept
            // under the same id.
            if (!shown.TryGetValue(queued.Id, out var registration) || !Equals(registration.Prompt, queued))
            {
                registration = (queued, new UiRegion("Prompt card", () => Card(queued)));
                shown[queued.Id] = registration;
            }

            answerCards.Add(registration.Card);
        }

        // A prompt that settled or was dismissed: forget its surface.
        foreach (var id in shown.Keys.Except(current.Queue.Select(prompt => prompt.Id)).ToArray())
        {
            shown.Remove(id);
        }

        // Children are matched by identity, so reused cards keep their state. The empty notice
        // appears only when the queue has no prompts.
        KeyedChildren.Apply(cards.Children, answerCards);
    }

    private Border Card(QueuedPrompt queued)
    {
        var draft = DraftFor(queued);
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(12, 10) };
        var rule = new Border();
        rule.Classes.Add("prompt-card-rule");
        var ask = new Border { Child = new StackPanel { Children = { rule, panel } } };
        ask.Classes.Add("prompt-card");
        // The card's text selects as one block instead of line by line.
        TextSelection.SetIsBlock(ask, true);
        AutomationProperties.SetName(ask, queued.Prompt.Title);

        var header = new WrapPanel { Orientation = Orientation.Horizontal };
        header.Classes.Add("prompt-card-header");
        header.Children.Add(Forms.Text(queued.FeatureName, "prompt-feature"));
        if (queued.Prompt.ProjectId is { } id && projects.TryGetValue(id, out var projectName))
        {
            header.Children.Add(Forms.Text(projectName, "prompt-project"));
        }

        // The title names what the prompt is about; the session it belongs to disambiguates
        // it from a sibling agent's prompt of the same shape.
        if (queued.Prompt.SessionTitle is { } session)
        {
            var sessionLabel = Forms.Text(session, "prompt-session");
            ToolTip.SetTip(sessionLabel, session);
            header.Children.Add(sessionLabel);
        }

        panel.Children.Add(header);
        panel.Children.Add(Forms.Text(queued.Prompt.Title, "prompt-title"));
        if (queued.Prompt is AskPrompt)
        {
            // A plugin's instructions are Markdown (lists, bold, code), so they go through
            // the same renderer the chat uses instead of showing raw markup. The renderer is
            // optional: the fallback shows the same markup as selectable text.
            if (shell.Get<IMarkdownSurfacePresenter>().Create() is { } presented)
            {
                presented.Text = queued.Prompt.Message;
                presented.Control.Classes.Add("prompt-message");
                panel.Children.Add(presented.Control);
            }
            else
            {
                panel.Children.Add(Forms.Text(queued.Prompt.Message, "prompt-message"));
            }
        }
        else
        {
            panel.Children.Add(Forms.Text(queued.Prompt.Message, "prompt-message"));
        }

        // The instructions can be copied verbatim in one click.
        Button? copy = null;
        copy = Forms.Button("Copy instructions", "ghost", () => CopyFeedback.CopyAsync(copy!, queued.Prompt.Message));
        AutomationProperties.SetName(copy, "Copy prompt instructions");
        panel.Children.Add(copy);

        var error = Forms.Text(draft.Error ?? string.Empty, "prompt-error");
        error.IsVisible = draft.Error is not null;
        // Only the latest card built for this prompt receives error updates, because each build
        // replaces the callback. An older card stays on whatever message it showed last.
        draft.ErrorChanged = () =>
        {
            error.Text = draft.Error ?? string.Empty;
            error.IsVisible = draft.Error is not null;
        };

        panel.Children.Add(Answers(queued, draft));
        panel.Children.Add(error);
        return ask;
    }

    /// <summary>How each prompt gets its answer: buttons where the reply is one of a few,
    /// a masked entry for secrets and passwords, and fields for asks and forms.</summary>
    private Control Answers(QueuedPrompt queued, Draft draft)
    {
        switch (queued.Prompt)
        {
            case UrlActionPrompt url:
                // The host the actions go to, then one button per action.
                var actions = Actions();
                actions.Children.Add(new TextBlock { Text = url.DisplayedUri.GetLeftPart(UriPartial.Authority) });
                foreach (var choice in url.Actions)
                {
                    var actionLabel = choice switch
                    {
                        UrlPromptAction.SignIn => "Sign in",
                        UrlPromptAction.SignOut => "Sign out",
                        _ => choice.ToString(),
                    };
                    actions.Children.Add(Forms.Button(
                        actionLabel, "primary", () => AnswerAsync(queued.Id, new UrlActionReply(choice)), ButtonSize.Default));
                }

                return actions;
            case ConfirmPrompt confirm:
                // The prompt's own labels win over the defaults.
                var confirmation = Actions();
                confirmation.Children.Add(Forms.Button(
                    confirm.ConfirmLabel ?? "Yes", "primary", () => AnswerAsync(queued.Id, new ConfirmReply(true)), ButtonSize.Default));
                confirmation.Children.Add(Forms.Button(
                    confirm.DenyLabel ?? "No", "secondary", () => AnswerAsync(queued.Id, new ConfirmReply(false)), ButtonSize.Default));
                return confirmation;
            case AskPrompt ask:
                return AskForm(queued.Id, ask, draft);
            case FormPrompt form:
                return Form(queued.Id, form, draft);
            case SecretPrompt:
                var secretPanel = new StackPanel { Spacing = 8 };
                // The secret box fills from draft.Secret, so whatever was typed survives a
                // rebuild. The same slot backs the password entry.
                var secret = new TextBox { PasswordChar = '•', Text = draft.Secret };
                secret.Classes.Add("prompt-secret");
                AutomationProperties.SetName(secret, queued.Prompt.Title);
                secret.TextChanged += (_, _) => draft.Secret = secret.Text;
                secretPanel.Children.Add(secret);
                var bar = Actions();
                bar.Children.Add(Forms.Button("Save", "primary",
                    () => AnswerAsync(queued.Id, new SecretReply(draft.Secret ?? string.Empty))));
                bar.Children.Add(Forms.Button("Cancel", "secondary",
                    () => AnswerAsync(queued.Id, new SecretReply(null))));
                bar.Children.Add(Forms.Button("Settings", "ghost",
                    () => shell.Overlays.Show(OverlaySheet.Settings)));
                secretPanel.Children.Add(bar);
                return secretPanel;
            case PasswordPrompt password:
                var passwordPanel = new StackPanel { Spacing = 8 };
                passwordPanel.Children.Add(new TextBlock { Text = password.Asker + ": " + password.Challenge, TextWrapping = TextWrapping.Wrap });
                passwordPanel.Children.Add(new TextBlock { Text = password.Command, TextWrapping = TextWrapping.Wrap });
                var entry = new TextBox { PasswordChar = '•', Text = draft.Secret, PlaceholderText = "Password" };
                entry.Classes.Add("prompt-secret");
                AutomationProperties.SetName(entry, queued.Prompt.Title);
                passwordPanel.Children.Add(entry);
                var passwordBar = Actions();
                var submit = Forms.Button("Submit", "primary",
                    () => AnswerAsync(queued.Id, new PasswordReply(draft.Secret ?? string.Empty)));
                // The starting state follows any password a rebuilt card restored from the draft.
                submit.IsEnabled = !string.IsNullOrEmpty(draft.Secret);
                // Only a typed password enables Submit.
                entry.TextChanged += (_, _) =>
                {
                    draft.Secret = entry.Text;
                    submit.IsEnabled = !string.IsNullOrEmpty(entry.Text);
                };
                passwordBar.Children.Add(submit);
                passwordBar.Children.Add(Forms.Button("Cancel", "secondary",
                    () => AnswerAsync(queued.Id, new PasswordReply(null))));
                passwordPanel.Children.Add(passwordBar);
                return passwordPanel;
            case ConsentPrompt:
                // Consent: nothing is ever pre-checked.
                var consent = Actions();
                consent.Children.Add(Forms.Button("Allow this version", "primary",
                    () => AnswerAsync(queued.Id, new ConsentReply(ConsentChoice.AllowVersion))));
                consent.Children.Add(Forms.Button("Always allow from this repository", "secondary",
                    () => AnswerAsync(queued.Id, new ConsentReply(ConsentChoice.AlwaysAllow))));
                consent.Children.Add(Forms.Button("Decline", "destructive",
                    () => AnswerAsync(queued.Id, new ConsentReply(ConsentChoice.Decline))));
                return consent;
            default:
                return new Panel();
        }
    }

    /// <summary>An ask is a list of questions, each a checklist or free text, with one
    /// answer out per question in the order it went in.</summary>
    private StackPanel AskForm(Guid id, AskPrompt ask, Draft draft)
    {
        // A lone single-choice question commits on the click itself: one pick and Submit
        // is two interactions where one suffices.
        var answersOnClick = ask.Questions is [{ Multiple: false, Choices: { Count: > 0 } }];
        void SubmitAsk() => SubmitAskAsync(id, ask, draft, answersOnClick);

        // Enter submits; Shift+Enter falls through to the box and types a line break.
        void SubmitOnEnter(object? sender, KeyEventArgs args)
        {
            // Any other modifier with Enter, such as Ctrl or Alt, still submits. Only Shift lets
            // the key reach the box.
            if (args.Key != Key.Enter || args.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                return;
            }

            args.Handled = true;
            SubmitAsk();
        }

        var form = new StackPanel { Spacing = 10 };
        for (var index = 0; index < ask.Questions.Count; index++)
        {
            var position = index;
            // Captured per iteration: the lambdas below must not all see the last question.
            var question = ask.Questions[position];
            var choices = question.Choices ?? [];
            var block = new StackPanel { Spacing = 6 };
            block.Classes.Add("prompt-question");

            var legend = new StackPanel { Orientation = Orientation.Horizontal };
            legend.Children.Add(Forms.Text(question.Text, "prompt-legend"));
            if (question.Required)
            {
                var required = Forms.Text(" · Required", "prompt-required");
                TextSelection.SetMode(required, TextSelectionMode.Off);
                legend.Children.Add(required);
            }

            block.Children.Add(legend);

            if (choices.Count > 0)
            {
                var items = new List<ToggleButton>();
                var checks = new StackPanel { Spacing = 4 };
                checks.Classes.Add("prompt-choices");
                AutomationProperties.SetName(checks, question.Text);
                // This maps a button back to its choice by position, so items must be filled in
                // the same order as choices. Two equal choice strings would both resolve to the
                // first one.
                string ChoiceAt(ToggleButton other) => choices[items.IndexOf(other)];
                for (var box = 0; box < choices.Count; box++)
                {
                    var choice = choices[box];
                    var row = new DockPanel();
                    // The number is metadata, not part of anything a reader would want copied.
                    var number = Forms.Text((box + 1).ToString(CultureInfo.InvariantCulture), "prompt-choice-number");
                    TextSelection.SetMode(number, TextSelectionMode.Off);
                    DockPanel.SetDock(number, Dock.Left);
                    row.Children.Add(number);
                    var check = new Icon { Source = AppIcons.Check, Margin = new Thickness(8, 0, 0, 0) };
                    check.Classes.Add("prompt-choice-check");
                    DockPanel.SetDock(check, Dock.Right);
                    row.Children.Add(check);
                    // The recommendation is the producer's judgement: saying so needs only
                    // "Recommended", never a percentage or a reason.
                    if (question.Recommended is not null && question.Recommended.Contains(choice, StringComparer.Ordinal))
                    {
                        var recommended = Forms.Text("Recommended", "prompt-choice-recommended");
                        recommended.Margin = new Thickness(8, 0, 0, 0);
                        TextSelection.SetMode(recommended, TextSelectionMode.Off);
                        DockPanel.SetDock(recommended, Dock.Right);
                        row.Children.Add(recommended);
                    }

                    var label = Forms.Text(choice, "prompt-choice-label");
                    label.Margin = new Thickness(8, 0, 0, 0);
                    label.TextWrapping = TextWrapping.Wrap;
                    TextSelection.SetMode(label, TextSelectionMode.Manual);
                    row.Children.Add(label);
                    var item = new ToggleButton { Content = row, IsChecked = draft.Choices[position].Contains(choice) };
                    item.Classes.Add("prompt-choice-item");
                    // Each row offers its own copy command.
                    item.ContextMenu = RowCopy.Menu(label);
                    item.Click += (_, _) =>
                    {
                        if (answersOnClick)
                        {
                            // Unchecking a button in one-click mode sends nothing. Only a click
                            // that leaves the button checked answers the prompt.
                            if (item.IsChecked == true)
                            {
                                _ = ChooseAsync(id, choice);
                            }

                            return;
                        }

                        // A multiple question keeps every check; a single one moves it along.
                        if (question.Multiple)
                        {
                            // The whole checked set is read from the buttons on every click, so
                            // the draft always mirrors what is on screen rather than applying a
                            // single toggle.
                            draft.Choose(position, items.Where(other => other.IsChecked == true).Select(ChoiceAt));
                            return;
                        }

                        // Single-choice questions clear every other button by hand because toggle
                        // buttons do not group themselves. The draft then holds one pick, or none
                        // when the button was unchecked.
                        foreach (var other in items.Where(other => other != item))
                        {
                            other.IsChecked = false;
                        }

                        draft.Choose(position, item.IsChecked == true ? [choice] : []);
                    };
                    items.Add(item);
                    checks.Children.Add(item);
                }

                block.Children.Add(checks);
            }

            // A text box where the question allows free text or offers no choices.
            if (question.FreeText || choices.Count == 0)
            {
                if (answersOnClick)
                {
                    block.Children.Add(Forms.Text("Free text", "prompt-free-text-label"));
                }

                var text = new TextBox
                {
                    // Multi-line text must be able to carry a line break at all: the KeyDown
                    // below handles Enter itself, so Shift+Enter is the only way to type one.
                    AcceptsReturn = true,
                    Text = draft.Texts[position],
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 48,
                    MaxLength = 30000,
                };
                text.Classes.Add("prompt-text");
                if (!answersOnClick)
                {
                    AutomationProperties.SetName(text, question.Text);
                }

                // position is a per-iteration copy of the loop index, so each box writes to its own slot in
                // the draft.
                text.TextChanged += (_, _) => draft.Texts[position] = text.Text;
                // The handler is added on the tunnel route so it sees Enter before the box inserts
                // a newline. Setting Handled in SubmitOnEnter stops the newline from being typed.
                text.AddHandler(InputElement.KeyDownEvent, SubmitOnEnter, RoutingStrategies.Tunnel);
                block.Children.Add(text);
                block.Children.Add(Forms.Text("Enter to submit · Shift+Enter for a new line", "prompt-answer-hint"));
            }

            form.Children.Add(block);
        }

        // A one-click question submits from its choice or from Enter in its text box, so it
        // gets no Submit button.
        var buttons = Actions();
        if (!answersOnClick)
        {
            buttons.Children.Add(Forms.Button("Submit", "primary", SubmitAsk));
        }

        buttons.Children.Add(Forms.Button("Dismiss", "secondary", () => DismissAsync(id)));
        form.Children.Add(buttons);
        return form;
    }

    /// <summary>A structured form becomes named fields: text, numbers, booleans, one choice
    /// and many choices. The draft keeps what was typed per field, so a validation fix does
    /// not retype the other fields.</summary>
    private StackPanel Form(Guid id, FormPrompt form, Draft draft)
    {
        // Form is assumed to be set here: DraftFor creates it only for a FormPrompt, and only
        // FormPrompt reaches this method.
        var state = draft.Form;
        var panel = new StackPanel { Spacing = 10 };
        var errors = new Dictionary<string, TextBlock>();
        foreach (var field in form.Fields)
        {
            var name = field.Name;
            var container = new StackPanel { Spacing = 4 };
            container.Classes.Add("prompt-field");
            if (field is BooleanFormField)
            {
                // A checkbox carries its own label, so the bare title would read twice.
                var flag = new CheckBox { Content = field.Title, IsChecked = state.Flags[name] };
                flag.IsCheckedChanged += (_, _) => state.Flags[name] = flag.IsChecked == true;
                container.Children.Add(flag);
            }
            else
            {
                var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                label.Children.Add(Forms.Text(field.Title, "prompt-field-label"));
                // Required is visible without a careful read: the same banner an ask's
                // question uses rather than a stray asterisk.
                if (field.Required)
                {
                    label.Children.Add(Forms.Text("Required", "prompt-required"));
                }
                container.Children.Add(label);
            }
            switch (field)
            {
                case StringFormField text:
                    // A field without MaxLength gets 0, which for a TextBox means no limit.
                    var input = new TextBox { Text = state.Texts[name], MaxLength = text.MaxLength ?? 0 };
                    input.Classes.Add("prompt-input");
                    input.TextChanged += (_, _) => state.Texts[name] = input.Text ?? string.Empty;
                    container.Children.Add(input);
                    break;
                case NumberFormField:
                case IntegerFormField:
                    var number = new TextBox { Text = state.Texts[name] };
                    number.Classes.Add("prompt-input");
                    number.TextChanged += (_, _) => state.Texts[name] = number.Text ?? string.Empty;
                    container.Children.Add(number);
                    break;
                case ChoiceFormField choice:
                    var picks = new StackPanel { Spacing = 4 };
                    AutomationProperties.SetName(picks, field.Title);
                    // The group name is built from the prompt id and the field name. This keeps
                    // radio groups from linking across cards or across fields on the same card.
                    var group = id.ToString("N") + name;
                    foreach (var option in choice.Choices)
                    {
                        var radio = new RadioButton
                        {
                            Content = option.Label ?? option.Value,
                            GroupName = group,
                            IsChecked = state.Picked[name] == option.Value,
                        };
                        radio.IsCheckedChanged += (_, _) =>
                        {
                            // Only a newly checked radio is recorded. A radio being unchecked as
                            // its neighbour takes over leaves the pick alone, so a field never
                            // goes back to empty.
                            if (radio.IsChecked == true)
                            {
                                state.Picked[name] = option.Value;
                            }
                        };
                        picks.Children.Add(radio);
                    }

                    container.Children.Add(picks);
                    break;
                case MultipleChoiceFormField multiple:
                    var checks = new StackPanel { Spacing = 4 };
                    AutomationProperties.SetName(checks, field.Title);
                    foreach (var option in multiple.Choices)
                    {
                        var chosen = state.Chosen[name];
                        var check = new CheckBox { Content = option.Label ?? option.Value, IsChecked = chosen.Contains(option.Value) };
                        check.IsCheckedChanged += (_, _) => state.Choose(name, option.Value, check.IsChecked == true);
                        checks.Children.Add(check);
                    }

                    container.Children.Add(checks);
                    break;
            }

            if (field.Description is not null)
            {
                container.Children.Add(Forms.Text(field.Description, "prompt-field-description"));
            }

            var error = Forms.Text(string.Empty, "prompt-field-error");
            error.IsVisible = false;
            errors[name] = error;
            container.Children.Add(error);
            panel.Children.Add(container);
        }

        var buttons = Actions();
        buttons.Children.Add(Forms.Button("Submit", "primary", () =>
        {
            // Every field error label is refreshed before the null check. A failed submit then
            // shows each message, and a later valid submit hides the old ones.
            var reply = state.Submit();
            foreach (var (name, label) in errors)
            {
                label.IsVisible = state.Errors.TryGetValue(name, out var message);
                label.Text = message ?? string.Empty;
            }

            if (reply is null)
            {
                draft.SetError("Correct the fields marked above.");
                return;
            }

            draft.SetError(null);
            // The send is not awaited here; a refusal arrives through the draft's error banner.
            _ = AnswerAsync(id, reply);
        }));
        buttons.Children.Add(Forms.Button("Decline", "secondary", () => AnswerAsync(id, new FormReply(FormOutcome.Declined, null))));
        buttons.Children.Add(Forms.Button("Cancel", "ghost", () => AnswerAsync(id, new FormReply(FormOutcome.Cancelled, null))));
        panel.Children.Add(buttons);
        return panel;
    }

    /// <summary>
    /// A card's typed answers live here, keyed by prompt id, so a card rebuilt by Render picks up
    /// what was already chosen or typed. The arrays are sized once from the question count;
    /// ReadAsync drops the draft when the prompt leaves the queue.
    /// </summary>
    private Draft DraftFor(QueuedPrompt queued)
        => drafts.TryGetValue(queued.Id, out var draft)
            ? draft
            : drafts[queued.Id] = new Draft(queued.Prompt is AskPrompt ask ? ask.Questions.Count : 0)
            {
                Form = queued.Prompt is FormPrompt form ? new PromptFormDraft(form) : null,
            };

    private Task ChooseAsync(Guid id, string choice)
        => AnswerAsync(id, new AskReply([new PromptAnswer([choice], null)]));

    /// <summary>A multi-question ask sends every answer; a one-click question sends its free
    /// text only when there is some, so a stray Enter does not ship a blank answer.</summary>
    private Task SubmitAskAsync(Guid id, AskPrompt ask, Draft draft, bool answersOnClick)
    {
        if (!answersOnClick)
        {
            return AnswerAsync(id, draft.Answer(ask));
        }

        // Texts[0] is safe to read here: one-click mode requires exactly one question, so the
        // draft has one text slot.
        var text = draft.Texts[0];
        return string.IsNullOrWhiteSpace(text)
            ? Task.CompletedTask
            : AnswerAsync(id, new AskReply([new PromptAnswer([], text)]));
    }

    private Task AnswerAsync(Guid id, PromptReply reply) => ApplyAsync(id, () => Prompts.AnswerAsync(id, reply));

    private Task DismissAsync(Guid id) => ApplyAsync(id, () => Prompts.DismissAsync(id));

    /// <summary>
    /// Only argument, invalid-operation and missing-key failures are turned into a message on the
    /// card. Any other exception propagates to the caller. A message goes nowhere if the draft is
    /// already gone.
    /// </summary>
    private async Task ApplyAsync(Guid id, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            // A choice outside the given list, or an answer the plugin already walked away
            // from: the card shows it instead of a stack trace.
            if (drafts.TryGetValue(id, out var draft))
            {
                draft.SetError(error.Message);
            }
        }
    }

    private static StackPanel Actions()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Classes.Add("prompt-actions");
        return panel;
    }

    /// <summary>What one prompt card has answered so far. An ask is a list of questions: one
    /// checklist and one free-text per question, in the order the prompt asked them.</summary>
    private sealed class Draft(int questions)
    {
        public List<string>[] Choices { get; } = [.. Enumerable.Range(0, questions).Select(_ => new List<string>())];

        public string?[] Texts { get; } = new string?[questions];

        public string? Secret { get; set; }

        public PromptFormDraft? Form { get; init; }

        public string? Error { get; private set; }

        /// <summary>Moves the card's latest refusal onto its banner without a rebuild.</summary>
        public Action? ErrorChanged { get; set; }

        public void SetError(string? error)
        {
            Error = error;
            ErrorChanged?.Invoke();
        }

        public void Choose(int question, IEnumerable<string> chosen)
        {
            // The input is materialized before Clear, since it may be a lazy query over the same
            // buttons.
            var list = chosen.ToList();
            Choices[question].Clear();
            Choices[question].AddRange(list);
        }

        public AskReply Answer(AskPrompt ask) => new(
            ask.Questions.Select((_, index) => new PromptAnswer(
                Choices[index].ToArray(),
                string.IsNullOrWhiteSpace(Texts[index]) ? null : Texts[index])).ToList());
    }

    /// <summary>The prompts the panel renders.</summary>
    public sealed record Shown(ShownList<QueuedPrompt> Queue);
}
