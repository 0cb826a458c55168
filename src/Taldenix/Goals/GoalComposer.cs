/*
 * Turns the composer's goal commands into calls on the goal coordinator and reports each outcome
 * either as a reply message or as a toast notification. InvokeAsync derives the project and a
 * session-scoped owner from the invocation scope, then routes by entry id to one handler per
 * command. For `/goal`, SetOrShowAsync reads the current goal first. It then splits an optional
 * leading tick token from the objective, and asks for confirmation before it replaces an
 * unfinished goal. Successful changes end in ToastAsync, which returns an empty result so the
 * notification carries the message.
 */
using Taldenix.Agent.Common.UI.Dialogs;
using Taldenix.Agent.Sdk;

namespace Taldenix.Goals;

/// <summary>
/// The composer commands for this session's goal: <c>/goal</c> sets or shows it, and
/// <c>/pause</c>, <c>/resume</c> and <c>/clear</c> control it through the coordinator.
/// </summary>
internal sealed class GoalComposer : IComposerCommandSource
{
    /// <summary>
    /// Key under which InvokeAsync looks up the free text in the invocation's argument dictionary.
    /// </summary>
    private const string ObjectiveArgument = "objective";

    /// <summary>
    /// One static catalog is returned for every scope; only the `goal` entry has no aliases and
    /// takes free text.
    /// </summary>
    private static readonly ComposerCatalog Catalog = new(
        "1",
        new ComposerEntry[]
        {
            new("goal", Array.Empty<string>(),
                "Set this session's goal, or show it",
                Array.Empty<ComposerArgument>())
            {
                // Not required, so the argument may be absent and InvokeAsync then passes an empty
                // string, which shows the current goal.
                TextArgument = new ComposerArgument(
                    ObjectiveArgument,
                    "Optional tick (2m, 1h or now), then the objective. Empty shows the current goal.",
                    Required: false),
            },
            new("pause",  new[] { "pause" },  "Pause this session's goal",  Array.Empty<ComposerArgument>()),
            new("resume", new[] { "resume" }, "Resume this session's goal", Array.Empty<ComposerArgument>()),
            new("clear",  new[] { "clear" },  "Clear this session's goal",  Array.Empty<ComposerArgument>()),
        });

    /// <summary>
    /// Result with neither value, returned after a toast so no second message is shown.
    /// </summary>
    private static readonly ComposerInvocationResult Nothing = new(null, null);

    private readonly GoalCoordinator _coordinator;
    private readonly INotifier _notifications;
    /// <summary>
    /// May throw NotSupportedException, which SetOrShowAsync turns into a reply instead of failing
    /// the command.
    /// </summary>
    private readonly Func<ConfirmationRequest, CancellationToken, Task<bool>> _confirm;

    public GoalComposer(
        GoalCoordinator coordinator,
        INotifier notifications,
        Func<ConfirmationRequest, CancellationToken, Task<bool>> confirm)
    {
        _coordinator = coordinator;
        _notifications = notifications;
        _confirm = confirm;
    }

    public ValueTask<ComposerCatalog> GetCatalogAsync(ComposerScope scope, CancellationToken cancellationToken)
        => ValueTask.FromResult(Catalog);

    public ValueTask<ComposerCompletion> CompleteAsync(
        ComposerCompletionRequest request, CancellationToken cancellationToken)
        => ValueTask.FromResult(new ComposerCompletion(Array.Empty<string>(), HasMore: false));

    public async ValueTask<ComposerInvocationResult> InvokeAsync(
        ComposerInvocation request, CancellationToken cancellationToken)
    {
        var projectId = request.Scope.ProjectId;
        var owner = new ConversationOwner(request.Scope.SessionId);
        try
        {
            // Any entry id other than goal, pause or resume falls through to ClearAsync. Only
            // GoalException and InvalidDataException become reply text; other exceptions
            // propagate.
            return request.EntryId switch
            {
                "goal" => await SetOrShowAsync(
                    projectId, owner, request.Arguments.GetValueOrDefault(ObjectiveArgument) ?? "", cancellationToken).ConfigureAwait(false),
                "pause" => await PauseAsync(projectId, owner, cancellationToken).ConfigureAwait(false),
                "resume" => await ResumeAsync(projectId, owner, cancellationToken).ConfigureAwait(false),
                _ => await ClearAsync(projectId, owner, cancellationToken).ConfigureAwait(false),
            };
        }
        catch (GoalException ex) { return new ComposerInvocationResult(null, ex.Message); }
        catch (InvalidDataException ex) { return new ComposerInvocationResult(null, ex.Message); }
    }

    private async Task<ComposerInvocationResult> SetOrShowAsync(
        Guid projectId, ConversationOwner owner, string objective, CancellationToken token)
    {
        // Read before parsing, because both the empty-input view and the replacement check need
        // it.
        var current = await _coordinator.GetAsync(projectId, owner.Id, token).ConfigureAwait(false);
        var text = objective.Trim();
        if (text.Length == 0)
            return new ComposerInvocationResult(null, current is null ? "No goal is set." : GoalText.View(current));

        // Finds the end of the first whitespace-delimited token: for "5m write tests" boundary is
        // 2 and the token is "5m"; for "write tests" the token is "write".
        var boundary = 0;
        while (boundary < text.Length && !char.IsWhiteSpace(text[boundary])) boundary++;
        var tick = GoalTick.Read(text[..boundary]);
        // A refused token rejects the whole command; nothing is set.
        if (tick.Kind == GoalTickTokenKind.Refused)
            return new ComposerInvocationResult(null,
                "A tick is a whole number of minutes or hours, at least 1m, such as 2m or 1h.");

        // Used when the first token is neither a tick nor now, in which case the whole text stays
        // the objective.
        int? minutes = 2;
        if (tick.Kind is GoalTickTokenKind.Now or GoalTickTokenKind.Tick)
        {
            minutes = tick.Minutes;
            text = text[boundary..].Trim();
            // A tick with nothing after it, such as "1h", changes only the tick and leaves the
            // goal's objective alone.
            if (text.Length == 0)
            {
                await _coordinator.SetTickAsync(projectId, owner, minutes, token).ConfigureAwait(false);
                return await ToastAsync("Goal tick: " + GoalTick.Describe(minutes), token).ConfigureAwait(false);
            }
        }

        // Runs before any confirmation prompt.
        GoalJson.CheckLimits(text, null);
        // Only an unfinished goal needs confirmation; an absent or finished goal is replaced
        // without asking.
        var replacing = current is { Unfinished: true };
        if (replacing)
        {
            bool kept;
            try { kept = await _confirm(GoalText.Replacement, token).ConfigureAwait(false); }
            catch (NotSupportedException)
            { return new ComposerInvocationResult(null, "The replacement could not be confirmed."); }
            // A declined prompt keeps the current goal and still reports through a toast.
            if (!kept)
                return await ToastAsync("The current goal is kept.", token).ConfigureAwait(false);
        }

        // Objective set as a session goal by a person, with the tick minutes parsed above or the
        // default of 2.
        await _coordinator.SetAsync(projectId, owner, GoalOwnerKind.Session, null, text,
            Array.Empty<string>(), GoalSetter.Person, minutes, personRelease: true, token).ConfigureAwait(false);
        return await ToastAsync(replacing ? "Goal set. The previous goal is cleared." : "Goal set.", token)
            .ConfigureAwait(false);
    }

    private async Task<ComposerInvocationResult> PauseAsync(Guid projectId, ConversationOwner owner, CancellationToken token)
    {
        var control = await _coordinator.PauseAsync(projectId, owner, token).ConfigureAwait(false);
        // Before being null means there was no goal; Changed false means it existed but was not
        // being pursued.
        if (control.Before is null) return new ComposerInvocationResult(null, "No goal is set.");
        return control.Changed ? await ToastAsync("Goal paused.", token).ConfigureAwait(false)
            : new ComposerInvocationResult(null, "The goal is not being pursued.");
    }

    private async Task<ComposerInvocationResult> ResumeAsync(Guid projectId, ConversationOwner owner, CancellationToken token)
    {
        var control = await _coordinator.ResumeAsync(projectId, owner, token).ConfigureAwait(false);
        // Changed is tested before the Met pattern, so a resume that changed a goal always toasts,
        // whatever its prior state.
        return control.Before switch
        {
            null => new ComposerInvocationResult(null, "No goal is set."),
            _ when control.Changed => await ToastAsync("Goal resumed.", token).ConfigureAwait(false),
            { State: GoalState.Met } => new ComposerInvocationResult(null,
                "The goal is met. Type /goal followed by a new objective to set another."),
            _ => new ComposerInvocationResult(null, "The goal is already being pursued."),
        };
    }

    private async Task<ComposerInvocationResult> ClearAsync(Guid projectId, ConversationOwner owner, CancellationToken token)
    {
        var control = await _coordinator.ClearAsync(projectId, owner, token).ConfigureAwait(false);
        // An unchanged clear is reported as no goal set.
        return control.Changed ? await ToastAsync("Goal cleared.", token).ConfigureAwait(false)
            : new ComposerInvocationResult(null, "No goal is set.");
    }

    /// <summary>
    /// Every toast is info level with the title "Goal".
    /// </summary>
    private async Task<ComposerInvocationResult> ToastAsync(string text, CancellationToken token)
    {
        await _notifications.NotifyAsync(new ToastNotification("Goal", text, ToastLevel.Info), token)
            .ConfigureAwait(false);
        return Nothing;
    }
}
