/*
 * Keeps the connection wizard's open drafts in a lock-guarded dictionary keyed by Guid, each
 * wrapping provider settings obtained from ConnectionService for a new or an existing connection.
 * Each operation on an open draft goes through UseAsync, which counts the caller as a user, runs
 * the work under the draft's one-slot semaphore, then builds a ConnectionDraftView from the
 * visible fields, enabled actions and pending interaction. A timer started in the constructor
 * sweeps each minute, disposing drafts that have no users and have been idle for IdleLimit. Close,
 * sweep and dispose each take drafts out under the gate before disposing them, so a draft is
 * disposed only by the path that removed it.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Connections;

// Owns the connection wizard's open drafts, keyed by a draft id. A draft holds the provider's
// setup settings, so a field edit is mapped back onto that exact settings page: the user may only
// change what the wizard shows.
internal sealed class ConnectionDrafts : IAsyncDisposable
{
    // Ten minutes straddles the worst real pauses — reading a device code, signing in through a
    // provider's own pages — while still collecting a draft a user walked away from.
    internal static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(10);
    // The body of the error the client tells the user when their draft is gone, so the human
    // sentence is the same every time anyone sees it.
    internal const string GoneMessage = "The connection draft is gone. Open it again.";

    private readonly ConnectionService service;
    private readonly TimeProvider time;
    /// <summary>
    /// Disposed first in DisposeAsync so the timer schedules no further sweeps while the remaining
    /// drafts are collected.
    /// </summary>
    private readonly ITimer sweep;
    /// <summary>
    /// Guards the dictionary and each draft's Users and Touched; it is never held across an await,
    /// which is why every disposal happens after the lock is left.
    /// </summary>
    private readonly Lock gate = new();
    private readonly Dictionary<Guid, Draft> drafts = new();

    public ConnectionDrafts(ConnectionService service, TimeProvider time)
    {
        this.service = service;
        this.time = time;
        var pause = TimeSpan.FromMinutes(1);
        // First sweep one minute after construction, then every minute; with a ten-minute limit an
        // idle draft is closed between ten and eleven minutes after its last use. The callback
        // discards the task, so the timer never waits for disposals.
        sweep = time.CreateTimer(_ => _ = CloseIdleAsync(), null, pause, pause);
    }

    // Lists every provider together with the connections stored under it.
    public async Task<IReadOnlyList<ConnectionProviderView>> ListProvidersAsync(
        CancellationToken cancellationToken)
    {
        // Connections are fetched once and filtered per provider; a provider with none gets an
        // empty list, and a connection whose ProviderId matches no provider appears nowhere.
        var stored = (await service.ListConnectionsAsync(cancellationToken)
            .ConfigureAwait(false));
        return [.. service.Providers.Select(provider =>
        {
            var id = provider.Id;
            var displayName = provider.DisplayName;
            IReadOnlyList<Taldenix.Agent.Plugin.ConnectionSummary> connections = [.. stored
                .Where(connection => connection.ProviderId == provider.Id)
                .Select(connection => new Taldenix.Agent.Plugin.ConnectionSummary(connection.Id, connection.DisplayName))];
            return new ConnectionProviderView(id, displayName, connections);
        })];
    }

    public async Task<ConnectionDraftView> OpenAsync(
        string? providerId, string? connectionId, CancellationToken cancellationToken)
    {
        // Exactly one of the two must be given: both blank or both filled compare equal and throw.
        // For ("p", null) the sides are false and true, so it proceeds.
        if (string.IsNullOrWhiteSpace(providerId) == string.IsNullOrWhiteSpace(connectionId))
        {
            throw new ArgumentException("Name either a provider or a connection.");
        }
        // A connection id loads that connection for editing; otherwise the provider id must match
        // one provider, and SingleOrDefault also throws if two providers share it.
        var settings = connectionId is { Length: > 0 }
            ? await service.EditSettingsAsync(connectionId, cancellationToken).ConfigureAwait(false)
            : await service.CreateSettingsAsync(
                service.Providers.SingleOrDefault(provider => provider.Id == providerId)
                    ?? throw new ArgumentException($"Provider '{providerId}' is not available."),
                cancellationToken).ConfigureAwait(false);
        // Touched is stamped before the draft becomes visible; left at its default, a sweep
        // between Add and UseAsync would find it far past IdleLimit with no users and close it.
        var draft = new Draft(Guid.NewGuid(), settings) { Touched = time.GetUtcNow() };
        using (gate.EnterScope())
        {
            drafts.Add(draft.Id, draft);
        }
        // A no-op operation returns the first view through the same path as every read.
        return await UseAsync(draft.Id, _ => Task.CompletedTask, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads also reset Touched, so a client that only polls keeps the draft alive.
    /// </summary>
    public Task<ConnectionDraftView> ReadAsync(Guid draftId, CancellationToken cancellationToken)
        => UseAsync(draftId, _ => Task.CompletedTask, cancellationToken);

    public Task<ConnectionDraftView> SetFieldAsync(
        Guid draftId, ConnectionFieldValue value, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Fields only yields the top-level fields of sections, so a cell inside a repeatable group
        // is changed by sending the whole group.
        return UseAsync(draftId, draft =>
        {
            var settings = draft.Settings.Settings;
            // A browser sign-in's callback field sits on no step: it arrives with the interaction,
            // which is where the code is typed.
            var field = settings.Interaction is SetupBrowserAuthorization authorization
                && authorization.Callback.Description.Id == value.Name
                    ? authorization.Callback
                    : Fields(settings).FirstOrDefault(field => field.Description.Id == value.Name)
                        ?? throw new ArgumentException($"The draft has no field '{value.Name}'.");
            // A refused or unparsable value throws ArgumentException out of UseAsync, and no view
            // is returned for that call.
            Set(settings, field, value);
            return Task.CompletedTask;
        }, cancellationToken);
    }

    public Task<ConnectionDraftView> RunActionAsync(
        Guid draftId, string actionId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionId);
        return UseAsync(draftId, async draft =>
        {
            var result = await draft.Settings.Manager.RunAsync(
                draft.Settings.Settings, actionId, null, cancellationToken).ConfigureAwait(false);
            // Only Failed is an error; any other state falls through and the returned view shows
            // what the action changed.
            if (result.State is SetupActionState.Failed)
            {
                throw new InvalidOperationException(Issues(result.Issues) ?? "The action could not run.");
            }
        }, cancellationToken);
    }

    public async Task<string> SaveAsync(Guid draftId, CancellationToken cancellationToken)
    {
        // Captured by the closure because UseAsync hands back the view, not the saved id.
        string? id = null;
        await UseAsync(draftId, async draft =>
        {
            var settings = draft.Settings;
            // Both checks run before the manager is asked, so a draft without a name or worker
            // limit never reaches SaveAsync.
            if (string.IsNullOrWhiteSpace(settings.Name.Value))
            {
                throw new ArgumentException("The connection needs a name.");
            }
            if (settings.WorkerLimit.Limit is null)
            {
                throw new ArgumentException("The worker limit must be a whole number of at least 1.");
            }
            var result = await settings.Manager.SaveAsync(settings.Settings, cancellationToken)
                .ConfigureAwait(false);
            switch (result.State)
            {
                // The id is read from the settings only after a commit; the draft itself stays
                // open until closed or swept.
                case SetupCommitState.Committed:
                    id = settings.ConnectionId;
                    break;
                // InvalidOperationException rather than ArgumentException, so the client can tell
                // a save that may have happened from input that was rejected.
                case SetupCommitState.Uncertain:
                    throw new InvalidOperationException(
                        "The connection may have been saved. Read the connections before trying again.");
                default:
                    throw new ArgumentException(Issues(result.Issues) ?? "The connection could not be saved.");
            }
        }, cancellationToken).ConfigureAwait(false);
        // Every path that returns normally went through the Committed case, which is what the
        // null-forgiving operator relies on.
        return id!;
    }

    public async Task CloseAsync(Guid draftId)
    {
        // Taking the draft out before disposing it is what makes close and sweep agree: whichever
        // removes it first owns it, and the one that finds it gone does nothing.
        Draft? draft;
        using (gate.EnterScope())
        {
            if (!drafts.Remove(draftId, out draft))
            {
                // Closing an unknown or already-swept draft is silently accepted.
                return;
            }
        }
        await draft.Settings.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await sweep.DisposeAsync().ConfigureAwait(false);
        Draft[] open;
        using (gate.EnterScope())
        {
            // Snapshot and clear under the lock, then dispose outside it, since disposal awaits.
            open = drafts.Values.ToArray();
            drafts.Clear();
        }
        foreach (var draft in open)
        {
            await draft.Settings.DisposeAsync().ConfigureAwait(false);
        }
    }

    // Runs one operation against one draft, exclusively, and hands back what it looks like
    // afterwards. Registering as a user first is what keeps the sweep from closing the draft out
    // from under a slow operation like a sign-in.
    private async Task<ConnectionDraftView> UseAsync(
        Guid draftId, Func<Draft, Task> use, CancellationToken cancellationToken)
    {
        Draft draft;
        using (gate.EnterScope())
        {
            // Lookup and the Users increment share one lock scope, so a sweep cannot close the
            // draft between finding and claiming it.
            if (!drafts.TryGetValue(draftId, out draft!))
            {
                throw new KeyNotFoundException(GoneMessage);
            }
            draft.Users++;
        }
        try
        {
            // Callers queued here already count as users, so waiting does not expose the draft to
            // the sweep. A cancelled wait throws before the inner try, so Release is never called
            // without a matching acquire, while the outer finally still drops the user count.
            await draft.Use.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await use(draft).ConfigureAwait(false);
                // Built while the semaphore is held, so the view reflects this operation and not
                // one queued behind it.
                return await ViewAsync(draft, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Released for a failing operation too, so a rejected edit leaves the draft usable.
                draft.Use.Release();
            }
        }
        finally
        {
            using (gate.EnterScope())
            {
                draft.Users--;
                // Stamped on exit, success or failure, so the idle clock starts at the end of the
                // last operation: a sign-in action running fifteen minutes is never swept mid-run
                // and then gets a fresh ten minutes.
                draft.Touched = time.GetUtcNow();
            }
        }
    }

    private async Task CloseIdleAsync()
    {
        var now = time.GetUtcNow();
        Draft[] idle;
        using (gate.EnterScope())
        {
            // Both conditions must hold. A draft last touched at 12:00 is removed by the 12:10
            // sweep, since ten minutes is not less than IdleLimit.
            idle = drafts.Values
                .Where(draft => draft.Users == 0 && now - draft.Touched >= IdleLimit)
                .ToArray();
            foreach (var draft in idle)
            {
                drafts.Remove(draft.Id);
            }
        }
        foreach (var draft in idle)
        {
            await draft.Settings.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<ConnectionDraftView> ViewAsync(
        Draft draft, CancellationToken cancellationToken)
    {
        var settings = draft.Settings.Settings;
        var fields = new List<ConnectionFieldView>();
        // Fields appear in step, then section order; the browser sign-in callback is not among
        // them and is instead named by the interaction view's CallbackField.
        foreach (var field in settings.Steps.SelectMany(step => step.Sections).SelectMany(section => section.Fields))
        {
            var view = await FieldAsync(draft, field, cancellationToken).ConfigureAwait(false);
            if (view is not null)
            {
                fields.Add(view);
            }
        }
        var id = draft.Id;
        // Disabled actions are left out of the view entirely rather than marked.
        IReadOnlyList<ConnectionActionView> actions = [.. settings.Actions
            .Where(action => action.IsEnabled)
            .Select(action => new ConnectionActionView(action.Id, action.DisplayName))];
        return new ConnectionDraftView(id, fields, actions, Interaction(settings.Interaction));
    }

    // A field the definitions hide is dropped before it reaches the browser.
    private static async Task<ConnectionFieldView?> FieldAsync(
        Draft draft, SetupField field, CancellationToken cancellationToken)
    {
        var description = field.Description;
        if (!description.IsVisible)
        {
            return null;
        }
        switch (field)
        {
            case SetupTextField text:
                return View(ConnectionFieldKind.Text, text.Value);
            case SetupUriField uri:
                return View(ConnectionFieldKind.Text, uri.Value?.ToString());
            case SetupExecutableField executable:
                return View(ConnectionFieldKind.Text, executable.Value.Value);
            case SetupIntegerField integer:
                // Formatted with the invariant culture so the text parses back through Set's
                // invariant parsing, whatever the host's locale.
                return View(ConnectionFieldKind.Number,
                    integer.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            case SetupDecimalField number:
                return View(ConnectionFieldKind.Number,
                    number.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture));
            case SetupBooleanField boolean:
                // Lowercase text that bool.TryParse in Set accepts unchanged.
                return View(ConnectionFieldKind.Boolean, boolean.Value ? "true" : "false");
            case SetupSecretField secret:
                // The secret itself never leaves the settings; the view only says whether one is
                // set.
                return View(ConnectionFieldKind.Secret, secret.HasValue ? "set" : null);
            case SetupChoiceField choice:
            {
                // Options are queried from the manager every time a view is built, and only their
                // values are passed on.
                var page = await draft.Settings.Manager.QueryChoicesAsync(
                    draft.Settings.Settings, description.Id,
                    new SetupChoiceQuery(string.Empty, null, 200), cancellationToken).ConfigureAwait(false);
                return View(ConnectionFieldKind.Choice, choice.Value,
                    [.. page.Choices.Select(option => option.Value)]);
            }
            case SetupRepeatableGroupField group:
            {
                var rows = new List<IReadOnlyList<ConnectionFieldView>>();
                // Each cell goes through FieldAsync recursively, so hidden cells are dropped row
                // by row just like top-level fields.
                foreach (var row in group.Rows)
                {
                    var cells = new List<ConnectionFieldView>();
                    foreach (var cell in row.Fields)
                    {
                        var view = await FieldAsync(draft, cell, cancellationToken).ConfigureAwait(false);
                        if (view is not null)
                        {
                            cells.Add(view);
                        }
                    }
                    rows.Add(cells);
                }
                return View(ConnectionFieldKind.Group, null, rows: rows);
            }
            default:
                // Field kinds without a mapping are dropped, just like hidden ones.
                return null;
        }

        ConnectionFieldView View(
            ConnectionFieldKind kind, string? value, IReadOnlyList<string>? choices = null,
            IReadOnlyList<IReadOnlyList<ConnectionFieldView>>? rows = null)
            => new(description.Id, description.DisplayName, kind, description.IsRequired, choices, value, rows);
    }

    // Sets one value on the draft's own settings object, so the definition that produced it keeps
    // every fact the set carries. The result's own issues become the user's words when it refuses.
    private static void Set(InferenceSettings settings, SetupField field, ConnectionFieldValue value)
    {
        switch (field)
        {
            case SetupRepeatableGroupField:
            {
                var id = field.Description.Id;
                // The group is looked up afresh by id before every edit rather than kept in a
                // variable, so each edit sees the group as the settings currently expose it.
                SetupRepeatableGroupField Group() => Fields(settings)
                    .OfType<SetupRepeatableGroupField>()
                    .Single(group => group.Description.Id == id);

                // Stale rows go first, the new rows come back empty and fill in below.
                foreach (var row in Group().Rows)
                {
                    // Any refusal throws midway, and rows already removed stay removed.
                    Require(Group().Remove(row.Id));
                }
                // A group value without rows empties the group.
                var rows = value.Rows ?? Array.Empty<IReadOnlyList<ConnectionFieldValue>>();
                for (var at = 0; at < rows.Count; at++)
                {
                    Require(Group().Add());
                    for (var cell = 0; cell < rows[at].Count; cell++)
                    {
                        // Cells map by position onto the row just added; extra values are ignored,
                        // so a row of three fields given four values drops the fourth.
                        var added = Group().Rows[^1];
                        if (cell < added.Fields.Count)
                        {
                            Set(settings, added.Fields[cell], rows[at][cell]);
                        }
                    }
                }
                break;
            }
            default:
                // A null value becomes empty text for text, choice and executable fields, while a
                // blank value clears address and number fields to null. Integers take an optional
                // sign and surrounding spaces: "42" gives 42, "4.2" throws.
                var raw = value.Value;
                var label = field.Description.DisplayName;
                // A boolean needs true or false in any casing, so null throws; a secret edit word
                // is matched case-insensitively, a missing one keeps the secret, and replace needs
                // a value.
                Require(field switch
                {
                    SetupTextField text => text.SetValue(raw ?? string.Empty),
                    SetupChoiceField choice => choice.SetValue(raw ?? string.Empty),
                    SetupExecutableField executable => executable.SetValue(
                        new SetupExecutableReference(raw ?? string.Empty)),
                    SetupUriField uri => uri.SetValue(string.IsNullOrWhiteSpace(raw)
                        ? null
                        : System.Uri.TryCreate(raw, UriKind.Absolute, out var address)
                            ? address
                            : throw new ArgumentException($"{label} needs an absolute address.")),
                    SetupIntegerField integer => integer.SetValue(string.IsNullOrWhiteSpace(raw)
                        ? null
                        : long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out var whole)
                            ? whole
                            : throw new ArgumentException($"{label} needs a whole number.")),
                    SetupDecimalField number => number.SetValue(string.IsNullOrWhiteSpace(raw)
                        ? null
                        : decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out var fraction)
                            ? fraction
                            : throw new ArgumentException($"{label} needs a number.")),
                    SetupBooleanField boolean => boolean.SetValue(
                        bool.TryParse(raw, out var flag) ? flag : throw new ArgumentException($"{label} needs true or false.")),
                    SetupSecretField secret => secret.SetValue(value.SecretEdit?.ToLowerInvariant() switch
                    {
                        null or "keep" => SetupSecretEdit.Keep,
                        "clear" => SetupSecretEdit.Clear,
                        "replace" => SetupSecretEdit.Replace(raw
                            ?? throw new ArgumentException($"{label} needs a value to replace it.")),
                        _ => throw new ArgumentException("A secret edit is keep, replace or clear.")
                    }),
                    _ => throw new ArgumentException($"{label} cannot be edited.")
                });
                break;
        }
    }

    private static void Require(SetupEditResult result)
    {
        // Anything other than Applied is a refusal, worded by the manager's issues when it gave
        // any.
        if (result.State != SetupEditState.Applied)
        {
            throw new ArgumentException(Issues(result.Issues) ?? "The value was refused.");
        }
    }

    /// <summary>
    /// Only top-level fields; cells inside repeatable group rows are reached through their group.
    /// </summary>
    private static IEnumerable<SetupField> Fields(InferenceSettings settings)
        => settings.Steps.SelectMany(step => step.Sections).SelectMany(section => section.Fields);

    private static string? Issues(IReadOnlyList<SetupIssue> issues)
        => issues is { Count: > 0 } ? string.Join(" ", issues.Select(issue => issue.Message)) : null;

    /// <summary>
    /// Device and browser interactions carry continue and cancel actions, a prerequisite only a
    /// recheck; no interaction, or an unmapped kind, gives no interaction view.
    /// </summary>
    private static ConnectionInteractionView? Interaction(SetupInteraction interaction) => interaction switch
    {
        SetupDeviceAuthorization device => new ConnectionInteractionView(
            ConnectionInteractionKind.Device,
            $"Open {device.VerificationUri} and enter the code {device.UserCode}.",
            Uri: device.VerificationUri, Code: device.UserCode, ExpiresAt: device.ExpiresAt, CallbackField: null,
            ContinueActionId: device.Continue.Id, CancelActionId: device.Cancel.Id, RecheckActionId: null),
        SetupBrowserAuthorization browser => new ConnectionInteractionView(
            ConnectionInteractionKind.Browser,
            "Open the address, sign in, then enter the code the page shows.",
            Uri: browser.AuthorizationUri, Code: null, ExpiresAt: browser.ExpiresAt, CallbackField: browser.Callback.Description.Id,
            ContinueActionId: browser.Continue.Id, CancelActionId: browser.Cancel.Id, RecheckActionId: null),
        SetupExternalPrerequisite external => new ConnectionInteractionView(
            ConnectionInteractionKind.Prerequisite, external.Instructions, Uri: null, Code: null, ExpiresAt: null,
            CallbackField: null, ContinueActionId: null, CancelActionId: null, RecheckActionId: external.Recheck.Id),
        _ => null
    };

    /// <summary>
    /// Users and Touched are read and written only under the owner's gate; Settings is disposed by
    /// whichever path removes the draft.
    /// </summary>
    private sealed class Draft
    {
        public Draft(Guid id, ProviderSettings settings)
        {
            Id = id;
            Settings = settings;
            // One slot, so at most one operation runs against a draft at a time and later ones
            // queue.
            Use = new SemaphoreSlim(1, 1);
        }

        public Guid Id { get; }

        public ProviderSettings Settings { get; }

        public SemaphoreSlim Use { get; }

        /// <summary>
        /// The end of the last operation, or the opening time; the sweep measures idleness from it.
        /// </summary>
        public DateTimeOffset Touched { get; set; }

        /// <summary>
        /// Callers inside or waiting on UseAsync; while non-zero the sweep skips the draft however
        /// old Touched is.
        /// </summary>
        public int Users { get; set; }
    }
}
