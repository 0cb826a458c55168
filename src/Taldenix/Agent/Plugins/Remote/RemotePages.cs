/*
 * Answers a controller's settings requests by reading a typed body from each message, calling the
 * host's administration or diagnostics, and sending the result back through the link under the
 * request's id as a reply record. It also keeps one authorisation service watch per controller in
 * a dictionary guarded by a lock. A watch is replaced when the same controller watches again. It
 * is removed on unwatch, when the controller leaves the link's client list, or when the service is
 * disposed. Start must be called for departures to be noticed, and DisposeAsync unhooks that
 * handler and ends every watch still held.
 */
using System.Text.Json;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

/// <summary>Serves the settings pages and the authorisation service shares with a controller.</summary>
internal sealed class RemotePages : IAsyncDisposable
{
    /// <summary>The request types this service serves.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Types = new(System.StringComparer.Ordinal) {
        "theme.read", "theme.use", "theme.import", "theme.delete", "theme.typography",
        "embedding.read", "embedding.set", "rules.read", "rules.change",
        "toolsources.read", "toolsources.switch", "toolsources.action", "toolsources.log",
        "usage.read", "topics.read", "about.read",
        "authserver.read", "authserver.watch", "authserver.unwatch", "authserver.act",
    };

    #region Construction
    /// <summary>Creates the service.</summary>
    /// <param name="administration">The host's administration.</param>
    /// <param name="diagnostics">The host's diagnostics.</param>
    /// <param name="files">The file service, which brings an upload in.</param>
    /// <param name="link">The application link, for the replies.</param>
    public RemotePages(IHostAdministration administration, IHostDiagnostics diagnostics, RemoteFiles files, RemoteLink link)
    {
        // The constructor only stores its collaborators and builds the watch table; no event is
        // hooked here, so departed controllers are only noticed after Start.
        this.administration = administration;
        this.diagnostics = diagnostics;
        this.files = files;
        this.link = link;
        gate = new object();
        // Controller ids are compared ordinally, which is the same comparer OnClientsChanged uses
        // for the connected set, so "A" and "a" count as two different controllers.
        authWatches = new System.Collections.Generic.Dictionary<string, System.IAsyncDisposable>(System.StringComparer.Ordinal);
    }

    /// <summary>Whether one request type belongs to this service.</summary>
    public static bool Handles(string type) => Types.Contains(type);
    #endregion

    #region Lifecycle
    /// <summary>Begins watching the controllers connected to the host.</summary>
    public void Start() => link.ClientsChanged += OnClientsChanged;

    /// <summary>Serves one settings request.</summary>
    /// <param name="from">The controller that sent it.</param>
    /// <param name="message">The request.</param>
    /// <param name="cancellationToken">A token for the work.</param>
    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        // Each case reads the body it expects, awaits one host call and then replies; a case that
        // throws, including a failed Read, sends no reply from here and the exception reaches the
        // caller. A string listed in Types but with no case below falls to default and throws.
        switch (message.Type)
        {
            case "theme.read":
                ThemeChoices themes = await administration.ReadThemesAsync(cancellationToken).ConfigureAwait(false);
                // The current key travels beside the mapped list so the controller can mark which
                // of the listed themes is in use.
                await ReplyAsync(from, message, "themes", new RemoteThemes(themes.CurrentKey, themes.Themes.Select(Theme).ToList()), cancellationToken).ConfigureAwait(false);
                break;

            case "theme.use":
                await administration.UseThemeAsync(message.Read<RemoteThemeKey>().Key, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "theme.import":
            {
                // The upload is resolved for this controller by the file service, and the import
                // runs from the path it supplies, with the request's token captured by the lambda.
                ThemeChange change = await files.UseUploadAsync(from, message.Read<RemoteImport>().UploadId, path => administration.ImportThemeAsync(path, cancellationToken), cancellationToken).ConfigureAwait(false);
                // Import and delete both reply with type "theme", whose body holds the resulting
                // theme, or null when there is none, together with the change's error.
                await ReplyAsync(from, message, "theme", Change(change), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "theme.delete":
            {
                ThemeChange change = await administration.DeleteThemeAsync(message.Read<RemoteThemeKey>().Key, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "theme", Change(change), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "theme.typography":
                // A missing Json value is passed on as an empty string rather than as null.
                await administration.SetTypographyAsync(message.Read<RemoteTypography>().Json ?? string.Empty, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "embedding.read":
            {
                System.Collections.Generic.IReadOnlyList<EmbeddingEngineChoice> engines = await administration.ReadEmbeddingEnginesAsync(cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "embedding", new RemoteEmbedding(engines.Select(engine => new RemoteEmbeddingEngine(engine.ConnectionId, engine.DisplayName, engine.Chosen)).ToList()), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "embedding.set":
                await administration.SetEmbeddingEngineAsync(message.Read<RemoteEmbeddingSet>().ConnectionId, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "rules.read":
            {
                System.Collections.Generic.IReadOnlyList<BlockedAction> rules = await administration.ReadBlockedActionsAsync(cancellationToken).ConfigureAwait(false);
                // Each blocked action is sent with its id and hash, and the hash comes back from a
                // change, so a controller can hold both between a read and a change.
                await ReplyAsync(from, message, "rules", new RemoteRules(rules.Select(rule => new RemoteBlockedAction(rule.Id, new RemoteBlockedRule(rule.Rule.Effect, rule.Rule.Match), rule.Hash)).ToList()), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "rules.change":
            {
                RemoteRuleChange change = message.Read<RemoteRuleChange>();
                // A change with no id and no rule is refused before the administration is called.
                // For example, {Id:null, Rule:null} throws, while {Id:"x", Rule:null} is passed on
                // with a null rule.
                if (change.Id is null && change.Rule is null)
                {
                    throw new System.ArgumentException("A new blocked action needs a rule.");
                }
                // The wire rule is copied into the host's rule type, and the expected hash is
                // handed over unchanged. The returned hash is sent back as the body of a "rule"
                // reply.
                string hash = await administration.ChangeBlockedActionAsync(change.Id, change.Rule is { } rule ? new BlockedActionRule(rule.Effect, rule.Match) : null, change.ExpectedHash, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "rule", new RemoteRuleSaved(hash), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "toolsources.read":
            {
                System.Collections.Generic.IReadOnlyList<ToolSourceView> sources = await administration.ReadToolSourcesAsync(message.Read<RemoteProjectScope>().ProjectId, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "toolsources", new RemoteToolSources(sources.Select(Source).ToList()), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "toolsources.switch":
            {
                RemoteToolSourceSwitch toggle = message.Read<RemoteToolSourceSwitch>();
                // The five target fields are copied one for one into the host's switch reference,
                // with the flag passed separately.
                await administration.SetToolSourceEnabledAsync(new ToolSourceSwitchRef(toggle.Target.PluginId, toggle.Target.SourceId, toggle.Target.SourceKey, toggle.Target.ControlKey, toggle.Target.ProjectId), toggle.Enabled, cancellationToken).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;
            }

            case "toolsources.action":
            {
                RemoteToolSourceRun run = message.Read<RemoteToolSourceRun>();
                // The project id travels beside the action reference rather than inside it, unlike
                // the switch reference, which carries it.
                CommandResult result = await administration.RunToolSourceActionAsync(new ToolSourceActionRef(run.Action.PluginId, run.Action.SourceId, run.Action.SourceKey, run.Action.ControlKey, run.Action.CommandId), run.ProjectId, cancellationToken).ConfigureAwait(false);
                if (!result.Succeeded)
                {
                    // A result that did not succeed becomes an exception carrying its message, or
                    // a fixed text when the message is null, so no "ok" is sent for it.
                    throw new System.InvalidOperationException(result.Message ?? "The action did not succeed.");
                }
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;
            }

            case "toolsources.log":
            {
                RemoteToolSourceLogRead read = message.Read<RemoteToolSourceLogRead>();
                // Lines are requested after AfterSequence. The reply carries each line's sequence
                // with NextSequence and EvictedBefore, and the log level is sent as its ToString
                // text.
                ToolSourceLogView log = await administration.ReadToolSourceLogAsync(read.PluginId, read.SourceId, read.SourceKey, read.AfterSequence, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "toolsources.log", new RemoteToolSourceLog(log.Lines.Select(line => new RemoteToolSourceLogLine(line.Sequence, line.Entry.Channel, line.Entry.Level.ToString(), line.Entry.Timestamp, line.Entry.Text, line.Entry.DroppedBefore, line.Entry.Truncated)).ToList(), log.NextSequence, log.EvictedBefore), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "usage.read":
            {
                System.Collections.Generic.IReadOnlyList<InferenceUsageRow> rows = await diagnostics.ReadInferenceUsageAsync(cancellationToken).ConfigureAwait(false);
                // Usage rows are copied field for field, including the count of unknown calls
                // beside the token totals.
                await ReplyAsync(from, message, "usage", new RemoteUsage(rows.Select(row => new RemoteUsageRow(row.Feature, row.Connection, row.Model, row.Calls, row.UnknownCalls, row.Input, row.Output, row.Total)).ToList()), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "topics.read":
            {
                System.Collections.Generic.IReadOnlyList<MessageTopicView> topics = await diagnostics.ReadMessageTopicsAsync(cancellationToken).ConfigureAwait(false);
                // Every topic is mapped together with the full list of its publishers, each with
                // its schema, lifetime and conflict value.
                await ReplyAsync(from, message, "topics", new RemoteTopics(topics.Select(topic => new RemoteTopic(topic.Name, topic.Description, topic.Publishers.Select(publisher => new RemoteTopicPublisher(publisher.PluginId, publisher.Schema, publisher.Lifetime, publisher.Conflict)).ToList())).ToList()), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "about.read":
            {
                AboutView about = await diagnostics.ReadAboutAsync(cancellationToken).ConfigureAwait(false);
                // The module list and the ModulesUnavailable value are sent together, so a
                // controller receives both even when the list is empty.
                await ReplyAsync(from, message, "about", new RemoteAbout(about.AppVersion, about.Build, about.SourceCommit, about.SdkVersion, about.Runtime, about.OperatingSystem, about.Modules.Select(module => new RemoteAboutModule(module.Id, module.Name, module.Kind, module.Version)).ToList(), about.ModulesUnavailable), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "authserver.read":
            {
                AuthServerSnapshot snapshot = await administration.ReadAuthServerAsync(cancellationToken).ConfigureAwait(false);
                // A one-time read uses the same AuthServer mapping and reply type "authserver" as
                // the events a watch sends.
                await ReplyAsync(from, message, "authserver", AuthServer(snapshot), cancellationToken).ConfigureAwait(false);
                break;
            }

            case "authserver.watch":
                // There is no OkAsync here because WatchAuthServerAsync sends its own "ok" after
                // the watch is stored.
                await WatchAuthServerAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "authserver.unwatch":
                // "ok" is sent whether or not this controller held a watch.
                await EndAuthServerWatchAsync(from).ConfigureAwait(false);
                await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
                break;

            case "authserver.act":
            {
                RemoteAuthServerAct act = message.Read<RemoteAuthServerAct>();
                // The account id, action and revision are passed to the host as they arrive, and
                // the account string it returns is sent back as "authserver.acted".
                string account = await administration.ActOnAuthServerAccountAsync(act.AccountId, act.Action, act.Revision, cancellationToken).ConfigureAwait(false);
                await ReplyAsync(from, message, "authserver.acted", new RemoteAuthServerActed(account), cancellationToken).ConfigureAwait(false);
                break;
            }

            default:
                // Any type not matched above ends here, including one that Handles accepted but
                // has no case.
                throw new System.ArgumentException($"The request type {message.Type} is not a settings page request.");
        }
    }

    /// <summary>Ends every watch and stops watching the clients.</summary>
    public async ValueTask DisposeAsync()
    {
        // Unhooking comes first so that no later client change starts removals while the table is
        // being drained.
        link.ClientsChanged -= OnClientsChanged;
        System.IAsyncDisposable[] watches;
        lock (gate)
        {
            // The watches are copied and cleared under the lock, then disposed outside it, because
            // a C# lock block cannot contain an await.
            watches = System.Linq.Enumerable.ToArray(authWatches.Values);
            authWatches.Clear();
        }
        // Watches are disposed one after another. If one throws, the rest are not disposed, and
        // they are already gone from the table.
        foreach (System.IAsyncDisposable watch in watches)
        {
            await watch.DisposeAsync().ConfigureAwait(false);
        }
    }
    #endregion

    #region Authorisation service
    /// <summary>Begins the snapshots of a controller's authorisation service.</summary>
    private async Task WatchAuthServerAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        // Events are addressed to this controller with a null reply id, so they are not tied to
        // any request. Each watch gets its own RemoteEventGate instance.
        RemoteEventGate events = new((body, token) => link.SendAsync(from, "authserver", body, null, token));
        // The host watch is created before the table is touched, and each snapshot it delivers is
        // mapped with AuthServer and passed to this watch's gate.
        System.IAsyncDisposable watch = await administration.WatchAuthServerAsync((snapshot, token) => events.SendAsync(AuthServer(snapshot), token), cancellationToken).ConfigureAwait(false);
        System.IAsyncDisposable? previous;
        lock (gate)
        {
            // Removing and then setting under one lock swaps the entries in one step. For example,
            // if controller c1 watches twice, its first watch is taken out here and disposed
            // below, and one entry remains.
            authWatches.Remove(from, out previous);
            authWatches[from] = watch;
        }
        if (previous is not null)
        {
            // The replaced watch is disposed outside the lock, after the new one is already
            // stored.
            await previous.DisposeAsync().ConfigureAwait(false);
        }
        // The "ok" is sent before OpenAsync is called on the gate, so the acknowledgement goes out
        // ahead of that call.
        await OkAsync(from, message, cancellationToken).ConfigureAwait(false);
        await events.OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Ends a controller's subscription, if it has one.</summary>
    private async Task EndAuthServerWatchAsync(string from)
    {
        System.IAsyncDisposable? watch;
        lock (gate)
        {
            // Removal happens under the lock and disposal happens outside it. A controller with no
            // entry leaves watch null, and nothing else happens.
            authWatches.Remove(from, out watch);
        }
        if (watch is not null)
        {
            await watch.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Ends the watch of each controller that is no longer connected.</summary>
    private void OnClientsChanged()
    {
        // The connected ids are gathered from the link before the lock is taken, so the lock
        // covers only the table scan.
        System.Collections.Generic.HashSet<string> connected = link.Clients.Select(client => client.ClientId).ToHashSet(System.StringComparer.Ordinal);
        string[] departed;
        lock (gate)
        {
            // The departed keys are copied to an array under the lock, so the dictionary is never
            // enumerated while a watch or unwatch changes it.
            departed = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(authWatches.Keys, controller => !connected.Contains(controller)));
        }
        foreach (string controller in departed)
        {
            // The returned task is discarded, so the handler returns before the disposals finish
            // and does not observe any exception they raise.
            _ = EndAuthServerWatchAsync(controller);
        }
    }
    #endregion

    #region Mapping
    /// <summary>Shows one theme as it is sent.</summary>
    private static RemoteTheme Theme(ThemeChoice theme) => new(theme.Key, theme.DisplayName, theme.UserFile);

    /// <summary>Shows the outcome of changing the themes.</summary>
    private static RemoteThemeChange Change(ThemeChange change) => new(change.Theme is { } chosen ? Theme(chosen) : null, change.Error);

    /// <summary>Shows one authorisation service as it is sent.</summary>
    private static RemoteAuthServer AuthServer(AuthServerSnapshot snapshot) => new(snapshot.Broker, snapshot.Accounts.Select(account => new RemoteAuthServerAccount(account.AccountId, account.Provider, account.Label, account.Status, account.Administrator, account.Revision, account.CreatedAt)).ToList(), snapshot.Loading, snapshot.Error, snapshot.Busy);

    /// <summary>Shows one tool source as it is sent.</summary>
    private static RemoteToolSource Source(ToolSourceView source) => new(source.PluginId, source.SourceId, source.PluginName, source.SourceName, source.ManagedInPage?.DisplayName, source.Groups.Select(group => new RemoteToolSourceGroup(group.ControlKey, group.Name, group.Status, group.Owners, group.Enabled, new System.Collections.Generic.List<RemoteToolSourceAction>(group.Actions.Select(Action)), new System.Collections.Generic.List<RemoteToolSourceInstance>(group.Instances.Select(Instance)), group.Tone.ToString(), new System.Collections.Generic.List<RemoteToolSourceFact>(group.Summary.Select(Fact)), new System.Collections.Generic.List<RemoteToolSourceSection>(group.Details.Select(section => new RemoteToolSourceSection(section.Title, new System.Collections.Generic.List<RemoteToolSourceFact>(section.Facts.Select(Fact))))))).ToList(), new System.Collections.Generic.List<RemoteToolSourceInstance>(source.Instances.Select(Instance)), source.RemovedLogKeys);

    /// <summary>Shows one instance as it is sent.</summary>
    private static RemoteToolSourceInstance Instance(ToolSourceInstanceView instance) => new(instance.SourceKey, instance.Name, instance.Scope, instance.Status, instance.Direct, instance.Enabled, new System.Collections.Generic.List<RemoteToolSourceTool>(instance.Tools.Select(tool => new RemoteToolSourceTool(tool.Id, tool.Description))), new System.Collections.Generic.List<RemoteToolSourceAction>(instance.Actions.Select(Action)), instance.Diagnostic, instance.State.ToString(), instance.Tone?.ToString(), instance.ControlKey);

    /// <summary>Shows one action as it is sent.</summary>
    private static RemoteToolSourceAction Action(ToolSourceActionView action) => new(action.Label, action.CommandId);

    /// <summary>Shows one fact as it is sent.</summary>
    private static RemoteToolSourceFact Fact(ToolSourceFact fact) => new(fact.Label, fact.Value, fact.Tone.ToString());
    #endregion

    #region Replies
    /// <summary>Replies to one settings request.</summary>
    private Task OkAsync(string to, RemoteMessage request, CancellationToken cancellationToken) => ReplyAsync(to, request, "ok", RemoteEmpty.Value, cancellationToken);

    /// <summary>Replies to one settings request.</summary>
    private Task ReplyAsync(string to, RemoteMessage request, string type, object body, CancellationToken cancellationToken) => link.SendAsync(to, type, body, request.Id, cancellationToken);
    #endregion

    #region State
    /// <summary>The host's administration.</summary>
    private IHostAdministration administration;
    /// <summary>The host's diagnostics.</summary>
    private IHostDiagnostics diagnostics;
    /// <summary>The file service.</summary>
    private RemoteFiles files;
    /// <summary>The application link.</summary>
    private RemoteLink link;
    /// <summary>Guards the watches, which arrive from the link's reader.</summary>
    private readonly object gate;
    /// <summary>The watch each controller holds, keyed by the controller.</summary>
    private readonly System.Collections.Generic.Dictionary<string, System.IAsyncDisposable> authWatches;
    #endregion
}
