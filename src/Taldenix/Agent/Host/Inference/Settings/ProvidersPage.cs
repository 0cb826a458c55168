/*
 * Shows saved connections and the models on this computer as rows, plus a defaults section, and
 * rebuilds the whole page whenever data changes. Attaching starts a catalog change subscription
 * and a first refresh. RefreshAsync loads connection summaries, engine summaries and stored
 * connection names, then calls Render, which discards every control and builds a new tree.
 * Download status is kept per connection id in dictionaries, so it survives these rebuilds. Add,
 * edit and download actions stay disabled or do nothing until a load has succeeded with no storage
 * error, and each one refreshes the page when it finishes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Common.UI.Errors;
using Taldenix.Agent.Common.UI.Icons;
using Taldenix.Agent.Host.Core.Connections;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Ui.Components.Inference;
using Taldenix.Agent.Host.Ui.Components.Settings;
using Taldenix.Agent.Host.Ui.Components.Settings.Drivers;
using Taldenix.Agent.Host.Ui.Shell;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.Setup;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Inference.Settings
{
    /// <summary>Account preferences: saved connections, models on this computer, and the
    /// defaults everything else inherits from.</summary>
    public sealed class ProvidersPage : UserControl
    {
        private readonly ConnectionService service;
        private readonly ConnectionSummaries summaries;
        private readonly ITensorEngines engines;
        private readonly CoreSettings settings;
        private readonly ShellContext shell;
        private readonly ModelCatalog catalog;
        private readonly IConnectionDetailsProvider details;
        private readonly IInferenceView inference;
        private readonly ICoreInference accounts;
        /// <summary>
        /// Status text per connection id for a download in progress or one that failed. While an id
        /// has an entry, its row shows the text and has no Download button.
        /// </summary>
        private readonly Dictionary<string, string> downloads = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Status text blocks from the most recent Render, keyed by connection id. Progress
        /// callbacks write to these directly, so a running download updates its line without a full
        /// re-render.
        /// </summary>
        private readonly Dictionary<string, TextBlock> progressLines = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        /// <summary>
        /// Catalog change subscription, held only while the page is attached. Detaching disposes
        /// it.
        /// </summary>
        private IAsyncDisposable? signIns;

        private IReadOnlyList<ConnectionSummary> connections = Array.Empty<ConnectionSummary>();
        private IReadOnlyList<EngineSummary> engineRows = Array.Empty<EngineSummary>();
        private IReadOnlyDictionary<string, string> names = new Dictionary<string, string>();
        /// <summary>
        /// Set on the first successful refresh and never cleared. A later storage load error makes
        /// Ready false through loadError instead.
        /// </summary>
        private bool loaded;
        private string? loadError;

        /// <summary>Builds the page over the core connection services.</summary>
        public ProvidersPage(
            ConnectionService service,
            ConnectionSummaries summaries,
            ITensorEngines engines,
            CoreSettings settings,
            ShellContext shell,
            ModelCatalog catalog,
            IConnectionDetailsProvider details,
            IInferenceView inference,
            ICoreInference accounts)
        {
            this.service = service;
            this.summaries = summaries;
            this.engines = engines;
            this.settings = settings;
            this.shell = shell;
            this.catalog = catalog;
            this.details = details;
            this.inference = inference;
            this.accounts = accounts;
        }

        /// <inheritdoc />
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Both calls are fire-and-forget, so either can finish first. A refresh that runs
            // before the subscription exists still renders normally.
            _ = WatchSignInsAsync();
            _ = RefreshAsync();
        }

        /// <inheritdoc />
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            IAsyncDisposable? current = signIns;
            // Clearing the field before disposing means a second detach finds null and cannot
            // dispose the same subscription twice. The disposal itself is not awaited.
            signIns = null;
            _ = current?.DisposeAsync().AsTask();
        }

        private async Task WatchSignInsAsync()
        {
            IAsyncDisposable subscription = await this.catalog.SubscribeChangesAsync(cancellation =>
            {
                // The callback may run off the UI thread, so the refresh is posted to the UI
                // thread. The catalog receives a completed task right away and does not wait for
                // the refresh.
                Dispatcher.UIThread.Post(() => _ = RefreshAsync());
                return ValueTask.CompletedTask;
            });
            // If the page was detached while the subscription was being set up,
            // OnDetachedFromVisualTree saw a null field. The subscription is disposed here so it
            // does not outlive the page.
            if (this.VisualRoot == null)
            {
                await subscription.DisposeAsync();
                return;
            }

            this.signIns = subscription;
        }

        private async Task RefreshAsync()
        {
            try
            {
                // The three loads run one after another. If a later one throws, the fields
                // assigned by earlier ones keep their new values.
                this.connections = await this.summaries.ListAsync(CancellationToken.None);
                this.engineRows = await this.summaries.ListEnginesAsync(CancellationToken.None);
                IReadOnlyList<StoredConnection> all = await this.service.ListConnectionsAsync();
                // A duplicate connection Id makes ToDictionary throw. That exception lands in the
                // general catch below, which reports it and skips Render.
                this.names = all.ToDictionary(connection => connection.Id, connection => connection.DisplayName, StringComparer.Ordinal);
                this.loaded = true;
                this.loadError = null;
            }
            catch (ConnectionStorageException load) when (load.IsLoad)
            {
                // A storage load error still renders the page, showing the message above whatever
                // lists were loaded before. Any other non-cancellation error is reported and
                // leaves the current content in place.
                this.loadError = load.Message;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                UiRegion.Report(this, exception);
                return;
            }

            Render();
        }

        private bool Ready => this.loaded && this.loadError == null;

        private void Render()
        {
            // The old text blocks are about to be discarded. EngineRow refills this map for each
            // row that has a download entry.
            this.progressLines.Clear();
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            header.Children.Add(Forms.Text("Credentials are kept in this computer's keychain, never in a settings file.", "note"));
            // The last argument enables the button only when Ready, which is re-evaluated on every
            // Render.
            Button add = Forms.Button("Add connection", "primary", AddAsync, ButtonSize.Small, this.Ready);
            add.Name = CoreLayout.Anchor("Add connection");
            add.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(add, 1);
            header.Children.Add(add);

            var root = Forms.Stack(20, header);
            if (this.loadError != null)
            {
                root.Children.Add(Forms.Text(this.loadError, "error"));
            }

            StackPanel connectionsGroup = Section("Connections");
            // The empty message appears only after a clean load. During a storage error, an empty
            // group shows just its heading.
            if (this.Ready && this.connections.Count == 0)
            {
                connectionsGroup.Children.Add(Forms.Text("No connections configured.", "paths-none"));
            }

            foreach (ConnectionSummary connection in this.connections)
            {
                connectionsGroup.Children.Add(ConnectionRow(connection));
            }

            root.Children.Add(connectionsGroup);

            StackPanel modelsGroup = Section("Models on this computer");
            if (this.Ready && this.engineRows.Count == 0)
            {
                modelsGroup.Children.Add(Forms.Text("No models on this computer yet. Add one with Add connection.", "paths-none"));
            }

            foreach (EngineSummary engine in this.engineRows)
            {
                modelsGroup.Children.Add(EngineRow(engine));
            }

            root.Children.Add(modelsGroup);
            // Defaults depend on loaded connection names and settings, so they are left out until
            // a clean load.
            if (this.Ready)
            {
                root.Children.Add(Defaults());
            }
            this.Content = root;
        }

        private static StackPanel Section(string title)
        {
            TextBlock heading = Forms.Heading(title, 3);
            heading.Classes.Add("settings-group-title");
            var group = Forms.Stack(4, heading);
            group.Classes.Add("settings-group");
            group.Name = CoreLayout.Anchor(title);
            return group;
        }

        internal Border ConnectionRow(ConnectionSummary connection)
        {
            // For example, provider "Local" with default model "Mini" gives "Local · Mini".
            // Without a default model, only the provider name is shown.
            string summary = connection.DefaultModelName == null
                ? connection.ProviderName
                : connection.ProviderName + " · " + connection.DefaultModelName;
            // A positive model count wins: 1 gives "1 model", 3 gives "3 models". Otherwise the
            // last-checked time is shown in local short date-time format. With neither value there
            // is no third line.
            string? detail = connection.ModelCount is > 0 and var models
                ? (models == 1 ? "1 model" : models.ToString(CultureInfo.CurrentCulture) + " models")
                : connection.LastChecked == null ? null : "Last checked " + connection.LastChecked.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            var text = Forms.Stack(2, Forms.Text(connection.Name, "path", "provider"), Forms.Text(summary, "muted"));
            if (detail != null)
            {
                text.Children.Add(Forms.Text(detail, "muted"));
            }

            // EditButton runs the sheet and then refreshes, so edits show up in the rebuilt list.
            Button edit = EditButton(connection.Name, () => EditConnectionSheet.EditAsync(this.shell, this.service, this.engines, this.details, connection.ConnectionId, connection.Name, connection.Icon));
            var remaining = new AccountQuota(this.inference, this.accounts) { ConnectionId = connection.ConnectionId };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            actions.Children.Add(remaining);
            actions.Children.Add(edit);
            // A connection without a chip passes null, and Row then leaves the status column
            // empty.
            return Row(ConnectionFields.Icon(connection.Icon, 24), text, connection.Chip is { } chip ? Chip(chip) : null, actions);
        }

        internal Border EngineRow(EngineSummary engine)
        {
            // OfType drops the nulls, so the join only separates parts that are present. For
            // example, pack "Core", empty tasks and no size give "Core".
            string detail = string.Join(
                " · ",
                new[] { engine.PackName, engine.Tasks.Length == 0 ? null : engine.Tasks, engine.Size is { } size ? Sizes.Format(size) : null }.OfType<string>());
            var text = Forms.Stack(2, Forms.Text(engine.Name, "path", "provider"));
            if (detail.Length > 0)
            {
                text.Children.Add(Forms.Text(detail, "muted"));
            }

            // Registering the line lets progress callbacks from DownloadAsync update this row in
            // place.
            if (this.downloads.TryGetValue(engine.ConnectionId, out string? status))
            {
                TextBlock line = Forms.Text(status, "muted");
                this.progressLines[engine.ConnectionId] = line;
                text.Children.Add(line);
            }

            // A computed chip takes priority. Otherwise the install state picks the badge, and any
            // other state shows none.
            Badge? chip = engine.Chip is { } calculated ? Chip(calculated) : engine.State switch
            {
                SetupInstallState.NotDownloaded => new Badge("Not downloaded", BadgeVariant.Success),
                SetupInstallState.FilesMissing => new Badge("Files missing", BadgeVariant.Warning),
                SetupInstallState.NotSupported => new Badge("Not supported", BadgeVariant.Warning),
                _ => null,
            };
            var actions = Forms.Row();
            // A failed download leaves its error message in downloads, so this row keeps showing
            // that message and offers no Download button while the entry remains.
            if (engine.State is SetupInstallState.NotDownloaded or SetupInstallState.FilesMissing && !this.downloads.ContainsKey(engine.ConnectionId))
            {
                actions.Children.Add(Forms.Button("Download", "secondary", () => this.DownloadAsync(engine.ConnectionId), ButtonSize.Small, true));
            }

            actions.Children.Add(EditButton(engine.Name, () => EditConnectionSheet.EditAsync(this.shell, this.service, this.engines, this.details, engine.ConnectionId, engine.Name, engine.Icon)));
            return Row(ConnectionFields.Icon(engine.Icon, 24), text, chip, actions);
        }

        private static Border Row(Control icon, Control text, Control? status, Control actions)
        {
            // Columns are icon, text (which takes the remaining width), optional status badge, and
            // actions.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 12 };
            grid.Children.Add(icon);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            if (status != null)
            {
                status.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(status, 2);
                grid.Children.Add(status);
            }

            actions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actions, 3);
            grid.Children.Add(actions);
            var card = new Border { Child = grid };
            card.Classes.Add("list-row");
            return card;
        }

        /// <summary>
        /// Any chip value not listed here shows as "Unavailable".
        /// </summary>
        private static Badge Chip(ConnectionChip chip) => chip switch
        {
            ConnectionChip.SignedIn => new Badge("Signed in", BadgeVariant.Success),
            ConnectionChip.Ready => new Badge("Ready", BadgeVariant.Success),
            ConnectionChip.SignInAgain => new Badge("Sign in again", BadgeVariant.Warning),
            _ => new Badge("Unavailable", BadgeVariant.Warning),
        };

        private Button EditButton(string name, Func<Task> open)
        {
            Button edit = Forms.Button(string.Empty, "ghost", async () =>
            {
                // The button's enabled state was fixed when it was built. This check stops the
                // sheet from opening if Ready has since become false.
                if (!this.Ready)
                {
                    return;
                }

                await open();
                await this.RefreshAsync();
            }, ButtonSize.Compact, this.Ready);
            edit.Content = new Icon { Source = AppIcons.Edit, Width = 14, Height = 14 };
            edit.Classes.Add("icon");
            ToolTip.SetTip(edit, "Edit");
            // The visible content is only an icon, so the accessible name includes the row's name
            // to tell the edit buttons apart.
            AutomationProperties.SetName(edit, "Edit " + name);
            return edit;
        }

        private StackPanel Defaults()
        {
            StackPanel group = Section("Defaults");
            group.Children.Add(new EmbeddingEngineChoice(this.shell.Get<ICoreInference>(), this.engines, this.settings) { Name = CoreLayout.Anchor("Search by meaning uses") });
            PreparedSettings prepared = this.settings.Definitions;
            // The refresh preset row appears only if this setting key exists and CoreLayout has
            // presets for it. The null-forgiving use of refresh below relies on that check.
            SettingDefinition? refresh = prepared.Definition.Settings.FirstOrDefault(setting => setting.Key == "inference.model-refresh-minutes");
            IReadOnlyList<(long, string)>? presets = refresh == null ? null : CoreLayout.PresetsFor(refresh.Key);
            if (presets != null)
            {
                group.Children.Add(new Border { Child = new PresetRow(refresh!, prepared.Values, presets), Name = CoreLayout.Anchor("Refresh model lists") });
            }

            TextBlock drivers = Forms.Heading("GPU drivers", 3);
            drivers.Name = CoreLayout.Anchor("GPU drivers");
            // Captures the current names dictionary, which maps connection ids to display names
            // for the driver panel. Ids that are not found resolve to null.
            IReadOnlyDictionary<string, string> current = this.names;
            group.Children.Add(Forms.Stack(8, drivers, new DriverSettingsPanel(this.shell, id => current.GetValueOrDefault(id))));
            return group;
        }

        private async Task AddAsync()
        {
            if (!this.Ready)
            {
                return;
            }

            await AddConnectionSheet.AddAsync(this.shell, this.service, this.engines);
            await this.RefreshAsync();
        }

        private async Task DownloadAsync(string connectionId)
        {
            // The entry is recorded before rendering, so the row immediately shows "Starting
            // download" and loses its Download button.
            this.downloads[connectionId] = "Starting download";
            this.Render();
            // Progress<T> runs its callback on the synchronization context captured here. For
            // example, stage "Fetch", message "weights", 5 of 10 gives "Fetch: weights (5 / 10)".
            // A zero or missing total gives no count.
            var progress = new Progress<SetupProgress>(value =>
            {
                string line = value.Stage + ": " + value.Message + (value.Total is > 0 ? $" ({value.Completed} / {value.Total})" : string.Empty);
                // The dictionary is always updated so a re-render shows the latest line. The text
                // block is written only if its row is currently rendered.
                this.downloads[connectionId] = line;
                if (this.progressLines.TryGetValue(connectionId, out TextBlock? target))
                {
                    target.Text = line;
                }
            });
            try
            {
                await this.summaries.DownloadAsync(connectionId, progress, CancellationToken.None);
                // Success removes the entry so the rebuilt row reflects the new install state.
                // Only the listed exception types are turned into a status message; any other
                // exception propagates from here and skips the final refresh.
                this.downloads.Remove(connectionId);
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or NotSupportedException)
            {
                this.downloads[connectionId] = exception.Message;
            }

            // Rebuilds the page with fresh engine states, showing either the cleared row or the
            // error text.
            await this.RefreshAsync();
        }
    }
}
