/*
 * Shows and edits the details of one MCP server, either globally or for one project, and rebuilds
 * itself whenever the host reports a change. LoadAsync fetches a McpServerDetails snapshot from
 * the host. Parts turns the snapshot and the view's own UI flags into an ordered list of Part
 * records. Render hands that list to a KeyedViews, which reuses a ContentControl per part id and
 * fills it through Fill and Build. Every button goes through RunAsync or a sibling: it awaits a
 * host command, stores the result as a notice and reloads, so each action ends in a fresh Render.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>The details of one MCP server.</summary>
internal sealed class McpServerDetailsView : UserControl, IDisposable
{
    /// <summary>
    /// Source of the details and of every command; its Changed event triggers a reload.
    /// </summary>
    private readonly IMcpServersHost host;
    /// <summary>
    /// Identifies this server in every host call the view makes.
    /// </summary>
    private readonly string controlKey;
    /// <summary>
    /// Null means the global view; a value scopes status, account choice, use, approval and
    /// sessions to that project.
    /// </summary>
    private readonly Guid? projectId;
    private readonly string projectName;
    private readonly CancellationToken lifetime;
    private readonly Action<McpServerForm> edit;
    private readonly Action<McpServerDetails> chooseTools;
    private readonly Action<(string ControlKey, string Title)> openLog;
    private readonly Action<string> removed;
    /// <summary>
    /// These two text boxes are kept across rebuilds, so text typed into them survives a Render;
    /// Accounts moves them into each new section.
    /// </summary>
    private readonly TextBox newAccountName = new();
    private readonly TextBox renameTo = new();
    private readonly StackPanel layout = new() { Spacing = 8 };

    /// <summary>
    /// Maps each part's id to one reusable slot, so a section keeps its control while only its
    /// content changes.
    /// </summary>
    private readonly KeyedViews<string, Part, ContentControl> sections;

    // The sessions sit under an expander that is kept between renders, so whether it is open survives a
    // reload.
    private readonly ContentControl sessionsBody = new();
    private readonly Expander sessionsList = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Border sessionsSection;

    // Kept between renders; Fill sets their text.
    private readonly TextBlock resources = McpUi.Text(string.Empty);
    private readonly TextBlock templates = McpUi.Text(string.Empty);
    private readonly TextBlock prompts = McpUi.Text(string.Empty);
    private readonly TextBlock capabilities = McpUi.Text(string.Empty);
    private readonly Border catalogSection;

    /// <summary>
    /// The last snapshot that loaded; after a failed load it keeps the previous value.
    /// </summary>
    private McpServerDetails? details;
    /// <summary>
    /// Becomes true after the first load finishes, even a failed one, so a null snapshot then reads
    /// as a removed server instead of "Loading…".
    /// </summary>
    private bool loaded;
    private bool loading;
    /// <summary>
    /// Set when a load is requested while one is running; the running loop then fetches once more.
    /// </summary>
    private bool again;
    /// <summary>
    /// The notice at the top; only Show assigns it, so it stays until the next result replaces it.
    /// </summary>
    private string? message;
    private bool failed;
    private bool confirmRemove;
    private bool creating;
    private bool renaming;
    /// <summary>
    /// Set while Accounts selects the combo box item in code, so the selection handlers ignore that
    /// change.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Null when no account removal is being confirmed; otherwise the names of the projects that
    /// use the account, possibly empty.
    /// </summary>
    private IReadOnlyList<string>? removingAccount;
    private readonly UiRefresh changed;
    private bool disposed;

    public McpServerDetailsView(McpServersBinding binding, string controlKey, Guid? projectId, string projectName,
        Action<McpServerForm> edit, Action<McpServerDetails> chooseTools, Action<(string ControlKey, string Title)> openLog,
        Action<string> removed, CancellationToken lifetime)
    {
        host = binding.Host;
        this.controlKey = controlKey;
        this.projectId = projectId;
        this.projectName = projectName;
        this.lifetime = lifetime;
        this.edit = edit;
        this.chooseTools = chooseTools;
        this.openLog = openLog;
        this.removed = removed;
        // The key is the part id, the factory creates and fills a new slot, and Fill updates a
        // slot that is reused.
        sections = new KeyedViews<string, Part, ContentControl>(
            part => part.Id,
            part =>
            {
                var slot = new ContentControl();
                Fill(slot, part);
                return slot;
            },
            Fill);

        sessionsSection = McpUi.Section("Sessions", McpUi.Heading("Sessions", 4), sessionsBody);

        catalogSection = McpUi.Section("Capabilities and catalog", new Expander
        {
            Header = "Capabilities and catalog",
            Content = Stacked([resources, templates, prompts, capabilities]),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });

        Content = layout;
        // Host changes are routed through UiRefresh at background priority, and the callback does
        // nothing once the view is disposed.
        changed = new UiRefresh(() =>
        {
            if (!disposed) _ = LoadAsync();
        }, DispatcherPriority.Background);
        host.Changed += changed.Request;
        // The first Render shows the "Loading…" placeholder until the load below completes.
        Render();
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Only one DetailsAsync call runs at a time; a second request just sets a flag. For
        // example, three change events during one fetch lead to a single extra fetch, not three.
        if (loading)
        {
            again = true;
            return;
        }

        loading = true;
        try
        {
            do
            {
                again = false;
                // Each pass replaces the snapshot, so the result of the latest fetch wins.
                details = await host.DetailsAsync(controlKey, projectId, lifetime);
                loaded = true;
            } while (again && !disposed);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            host.LogFailure("reading the server details", ex);
            Show(false, "The server details could not be read: " + ex.Message);
            // A failed read still counts as loaded, so the view stops showing "Loading…".
            loaded = true;
        }
        finally
        {
            loading = false;
        }

        // Render runs in every case, including after a failure or a cancellation.
        Render();
    }

    // ---------------------------------------------------------------- rendering

    private string StatusText(McpServerDetails server) => server.Status == McpServerStatus.Overridden
        && server.OverriddenBy is { } overriddenBy
            ? "Overridden: " + McpServersText.OverriddenBy(overriddenBy, projectName)
            : McpServersText.Status(server.Status);

    /// <summary>
    /// For example, label "work" on a project account that is signed in gives "This view uses the
    /// work account (this project's own), which is signed in." With no label the note is empty, and
    /// SignIn trims the space this leaves.
    /// </summary>
    private static string SignInNote(McpServerRowState state) => state.AccountLabel is { } label
        ? $"This view uses the {label} account ({(state.ProjectAccount ? "this project's own" : "global")}), which is {(state.SignedIn ? "signed in" : "not signed in")}."
        : string.Empty;

    /// <summary>
    /// Joins the capabilities the server announced with "; ". For example, tools with list changes
    /// plus resources with subscribe gives "tools (list changes); resources, subscribe", and none
    /// at all gives "none".
    /// </summary>
    private static string Capabilities(McpServerCapabilities capabilities)
    {
        var gained = new List<string>();
        if (capabilities.Tools) gained.Add(capabilities.ToolsListChanged ? "tools (list changes)" : "tools");
        if (capabilities.Resources) gained.Add("resources"
            + (capabilities.ResourcesSubscribe ? ", subscribe" : "")
            + (capabilities.ResourcesListChanged ? ", list changes" : ""));
        if (capabilities.Prompts) gained.Add(capabilities.PromptsListChanged ? "prompts (list changes)" : "prompts");
        if (capabilities.Completions) gained.Add("completions");
        if (capabilities.Logging) gained.Add("logging");
        return gained.Count == 0 ? "none" : string.Join("; ", gained);
    }

    /// <summary>
    /// Only records the notice; the caller renders or reloads afterwards.
    /// </summary>
    private void Show(bool succeeded, string text)
    {
        failed = !succeeded;
        message = text;
    }

    /// <summary>
    /// Runs a host command, shows its result as the notice, then reloads so the rendered state
    /// follows the host. A cancellation by the lifetime returns without a reload, and any other
    /// exception is logged under the operation phrase and shown as a failure.
    /// </summary>
    private async Task RunAsync(string operation, Func<Task<CommandResult>> action)
    {
        try
        {
            var result = await action();
            Show(result.Succeeded, result.Message);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            host.LogFailure(operation, ex);
            Show(false, $"Failed while {operation}: {ex.Message}");
        }

        // The reload also renders, so the notice appears together with fresh details.
        if (!disposed) await LoadAsync();
    }

    // The host reveals its prompts before the action asks for a secret.
    private Task PromptAsync(string operation, Func<Task<CommandResult>> action) => RunAsync(operation, async () =>
    {
        // Runs inside RunAsync, so a failure while revealing prompts is reported the same way as a
        // failure of the action.
        await host.RevealPromptsAsync(lifetime);
        return await action();
    });

    private void Render()
    {
        // After Dispose nothing is rebuilt, even if an async operation finishes late.
        if (disposed) return;
        sections.Apply(layout.Children, Parts());
    }

    /// <summary>
    /// The order of the list is the order of the sections on screen. A notice always comes first,
    /// and a missing snapshot gives only the notice and a placeholder.
    /// </summary>
    private List<Part> Parts()
    {
        var parts = new List<Part>();
        if (message is not null) parts.Add(new NoticePart(message, failed));

        if (details is null)
        {
            parts.Add(new PlaceholderPart(loaded ? "This server is no longer configured." : "Loading…"));
            return parts;
        }

        var server = details;
        parts.Add(new TitlePart(server.Name, server.Level, server.OriginLabel));
        if (server.FilePath is { } definitionFile)
            parts.Add(new FilePart(definitionFile, server.Store));
        if (server.Store == McpStore.Shipped) parts.Add(new ShippedPart());
        if (server.Removable) parts.Add(new RemovalPart(server.Name, server.Store, confirmRemove));
        // The last argument enables Retry only for a server with no configuration error that is
        // not overridden.
        parts.Add(new StatusPart(server.Status, StatusText(server), server.LastFailure, server.LastFailureAt,
            server.State.Reason, server.ReconciliationFailure,
            server.ConfigurationError is null && server.OverriddenBy is null));
        // The project switch is offered under the same condition, and only in a project view.
        if (projectId is { } detailsProject && server.ConfigurationError is null && server.OverriddenBy is null)
            parts.Add(new UsePart(detailsProject, server.Enabled));

        // Approval appears only in a project view and only when the host reports a consent state.
        if (projectId is { } consentProject && server.State.Consent is { } consent)
            parts.Add(new ApprovalPart(consentProject, consent));

        if (server.HasAccounts)
        {
            // The UI flags for creating, renaming and confirming removal are copied into the part,
            // so a change to any of them produces a different part that Render applies.
            parts.Add(new AccountsPart(server.AccountsUnreadable, new ShownList<McpAccountDetails>(server.Accounts),
                server.AssignedAccountId, creating, renaming,
                removingAccount is null ? null : new ShownList<string>(removingAccount)));
        }

        if (server.State.SignsIn)
        {
            parts.Add(new SignInPart(server.State.SigningIn, server.State.SignedIn,
                server.State.ProjectAccount, SignInNote(server.State)));
        }

        if (server.Secrets.Count > 0)
            parts.Add(new CredentialsPart(new ShownList<McpSecretDetails>(server.Secrets)));

        if (server.ConfigurationError is null)
            parts.Add(new ToolsPart(server.Catalog, server.FiltersUnreadable));

        // Sessions exist only per project, so the global view has no sessions section.
        if (projectId is not null)
            parts.Add(new SessionsPart(new ShownList<string>(server.Sessions), server.Workers));

        if (server.Catalog is { } catalog)
            parts.Add(new CatalogPart(catalog));
        // The log section is always present once details exist.
        parts.Add(new LogPart(server.Log.Lines.Count));
        return parts;
    }

    /// <summary>
    /// Sessions and catalog reuse controls kept in fields, so the expander's open state persists;
    /// every other part gets a new control from Build.
    /// </summary>
    private void Fill(ContentControl slot, Part part)
    {
        switch (part)
        {
            case SessionsPart sessions:
                sessionsList.Header = McpServersText.Sessions(sessions.Titles.Count, sessions.Workers);
                // With no sessions the expander is not shown at all, and a plain text with the
                // worker count replaces it.
                sessionsList.Content = sessions.Titles.Count == 0
                    ? null
                    : Stacked(sessions.Titles.Select(title => (Control)McpUi.Text(title)));
                sessionsBody.Content = sessions.Titles.Count == 0
                    ? McpUi.Text(McpServersText.Sessions(0, sessions.Workers))
                    : sessionsList;
                Place(slot, sessionsSection);
                break;
            case CatalogPart catalog:
                resources.Text = $"Resources: {catalog.Catalog.Resources}";
                templates.Text = $"Resource templates: {catalog.Catalog.ResourceTemplates}";
                prompts.Text = $"Prompts: {catalog.Catalog.Prompts}";
                capabilities.Text = "Capabilities: " + Capabilities(catalog.Catalog.Capabilities);
                Place(slot, catalogSection);
                break;
            default:
                slot.Content = Build(part);
                break;
        }
    }

    // A section whose fields survive between renders is set in its own slot; otherwise a later slot would
    // try to own a section whose old slot still holds it.
    private static void Place(ContentControl slot, Control section)
    {
        // If the slot already holds the section nothing is detached; otherwise the section is
        // first removed from the slot that held it before, because an Avalonia control can have
        // only one parent.
        if (!ReferenceEquals(slot.Content, section))
            (section.Parent as ContentControl)?.Content = null;
        slot.Content = section;
    }

    /// <summary>
    /// Builds a new control for each part that is not kept between renders. An unknown part type
    /// throws.
    /// </summary>
    private Control Build(Part part) => part switch
    {
        NoticePart notice => McpUi.Notice(notice.Text, notice.Failed),
        PlaceholderPart placeholder => McpUi.Text(placeholder.Text, "muted"),
        TitlePart title => McpUi.Row(
            McpUi.Heading(title.Name, 3),
            McpUi.Chip(McpServersText.Level(title.Level, projectName)),
            McpUi.Chip(title.Origin)),
        FilePart file => new StackPanel
        {
            Spacing = 8,
            Children =
            {
                McpUi.Row(McpUi.Text("Defined in", "muted"), McpUi.Text(file.Path, "code")),
                McpUi.Text(file.Store == McpStore.UserFile
                    ? "Edit ~/.mcp.json to change this server."
                    : "Edit this repository's .mcp.json to change this server.", "muted"),
            },
        },
        ShippedPart => McpUi.Text("Taldenix ships this server. It cannot be edited or removed; "
            + "turn it off in a project to stop using it there.", "muted"),
        RemovalPart removal => Removal(removal),
        StatusPart status => Status(status),
        UsePart use => Use(use),
        ApprovalPart approval => Approval(approval),
        AccountsPart accounts => Accounts(accounts),
        SignInPart signIn => SignIn(signIn),
        CredentialsPart credentials => Credentials(credentials),
        ToolsPart tools => Tools(tools),
        LogPart log => McpUi.Section("Log", McpUi.Heading("Log", 4), McpUi.Row(
            McpUi.Button("Open log", "secondary", () =>
            {
                // Reads the current snapshot when clicked, not the one present at build time, so
                // the log of the latest details opens.
                if (details is { } server) openLog((server.ControlKey, server.Name + " log"));
            }),
            McpUi.Text(McpServersText.Count(log.Lines, "line"), "muted"))),
        _ => throw new ArgumentOutOfRangeException(nameof(part), part, "A details section has no builder."),
    };

    private StackPanel Removal(RemovalPart removal)
    {
        var actions = McpUi.Row();
        // Only servers stored by Taldenix itself can be edited here. Servers from .mcp.json files
        // are edited in their file.
        if (removal.Store == McpStore.Taldenix)
        {
            actions.Children.Add(McpUi.Button("Edit", "secondary", () =>
            {
                // The Entry! assumes that a server in the Taldenix store always carries its entry.
                if (details is { } server) edit(McpServerForm.From(server.Name, server.Entry!));
            }));
        }

        // Remove only turns on confirmation mode; the confirmation box below appears on the next
        // Render through RemovalPart.Confirming.
        actions.Children.Add(McpUi.Button("Remove", "destructive", () =>
        {
            confirmRemove = true;
            Render();
        }));

        var column = new StackPanel { Spacing = 8 };
        column.Children.Add(actions);

        if (removal.Confirming)
        {
            // The wording follows the store: the Taldenix store loses "its definition", the user
            // file loses its entry in ~/.mcp.json, and any other store loses its entry in the
            // repository's .mcp.json.
            string definition = removal.Store == McpStore.Taldenix
                ? "its definition"
                : removal.Store == McpStore.UserFile ? "its entry from ~/.mcp.json"
                : "its entry from this repository's .mcp.json";
            var confirm = new StackPanel { Spacing = 6 };
            confirm.Children.Add(McpUi.Text($"Remove {removal.Name}? This deletes {definition}, the sign-ins and saved "
                + "credentials of every account, its tool filters and its accounts."));
            confirm.Children.Add(McpUi.Row(
                McpUi.Button("Remove server", "destructive", () =>
                {
                    // RemoveAsync clears the confirmation flag itself before calling the host.
                    _ = RemoveAsync();
                }),
                McpUi.Button("Cancel", "ghost", () =>
                {
                    confirmRemove = false;
                    Render();
                })));

            var border = new Border { Child = confirm };
            border.Classes.Add("mcp-confirm");
            AutomationProperties.SetName(border, "Confirm removal");
            column.Children.Add(border);
        }

        return column;
    }

    private Border Status(StatusPart status)
    {
        var children = new List<Control>
        {
            McpUi.Heading(projectId is null ? "Status with the global account" : "Status for " + projectName, 4),
            McpUi.Row(McpUi.Dot(McpServersText.Tone(status.Status)),
                new TextBlock { Text = status.Text, FontWeight = Avalonia.Media.FontWeight.SemiBold }),
        };

        // The failure text and its time are shown only while the server is in the Failed state.
        if (status.Status == McpServerStatus.Failed && status.LastFailure is { } failure)
        {
            children.Add(McpUi.Code(failure, "mcp-error"));
            if (status.LastFailureAt is { } at) children.Add(McpUi.Text("At " + McpServersText.Time(at), "muted"));
        }

        // The reason is skipped when it repeats the failure text, and its style follows the
        // status: error for Failed, warning for sign-in or approval required, plain detail
        // otherwise.
        if (status.Reason is { } reason && reason != status.LastFailure)
            children.Add(McpUi.Code(reason, status.Status == McpServerStatus.Failed ? "mcp-error"
                : status.Status is McpServerStatus.SignInRequired or McpServerStatus.ApprovalRequired ? "mcp-warning" : "mcp-detail"));

        // A reconciliation failure that repeats the reason is not shown twice.
        if (status.Reconciliation is { } reconciliation && reconciliation != status.Reason)
            children.Add(McpUi.Code(reconciliation, "mcp-error"));

        if (status.Retry)
        {
            children.Add(McpUi.Row(McpUi.Button("Retry", "secondary", () =>
                RunAsync("retrying the server", () => host.RetryAsync(controlKey, projectId, lifetime)))));
        }

        return McpUi.Section("Status", children.ToArray());
    }

    private Border Use(UsePart use)
    {
        // IsChecked is set before the handler is attached, so building the switch fires no
        // command.
        var toggle = new ToggleSwitch
        {
            IsChecked = use.Enabled,
            OnContent = "Use in this project",
            OffContent = "Use in this project",
        };
        toggle.IsCheckedChanged += (_, _) =>
        {
            if (syncing) return;
            _ = RunAsync("changing the switch", () =>
                host.SetEnabledAsync(controlKey, use.Project, toggle.IsChecked ?? false, lifetime));
        };
        return McpUi.Section("Use in this project", toggle);
    }

    private Border Approval(ApprovalPart approval)
    {
        var buttons = McpUi.Row();
        // Each button is hidden when its decision is already in effect, so a pending decision
        // shows both.
        if (approval.Decision != McpConsentDecision.Approved)
        {
            buttons.Children.Add(McpUi.Button("Allow", "primary", () =>
                RunAsync("allowing the server", () => host.AllowAsync(controlKey, approval.Project, true, lifetime))));
        }

        if (approval.Decision != McpConsentDecision.Declined)
        {
            buttons.Children.Add(McpUi.Button("Don't allow", "secondary", () =>
                RunAsync("not allowing the server", () => host.AllowAsync(controlKey, approval.Project, false, lifetime))));
        }

        return McpUi.Section("Approval", McpUi.Heading("Approval", 4),
            new TextBlock { Text = McpServersText.Consent(approval.Decision), FontWeight = Avalonia.Media.FontWeight.SemiBold },
            McpUi.Text("This server comes from the repository's .mcp.json. It starts only when allowed. "
                + "A change to its definition or to a file it covers needs Allow again.", "muted"),
            buttons);
    }

    private Border Accounts(AccountsPart accounts)
    {
        var children = new List<Control>
        {
            McpUi.Heading("Account", 4),
        };

        // A control the rebuild places in its own control has to be taken out of it first, or the section
        // fails to take it.
        foreach (var field in (TextBox[])[newAccountName, renameTo])
            ((field.Parent as Panel))?.Children.Remove(field);
        // Unreadable accounts show only the notice, with no choice or actions.
        if (accounts.Unreadable)
        {
            children.Add(McpUi.Notice("The saved accounts of this server could not be read.", true));
            return McpUi.Section("Account", children.ToArray());
        }

        var choice = new ComboBox { MinWidth = 240 };
        // "Global account" is offered only in a project view. Its empty tag is what selects the
        // global account.
        if (projectId is not null)
            choice.Items.Add(new ComboBoxItem { Content = "Global account", Tag = string.Empty });
        foreach (var account in accounts.Accounts)
        {
            string state = McpServersText.AccountState(account);
            choice.Items.Add(new ComboBoxItem { Content = state.Length == 0 ? account.Label : $"{account.Label} ({state})", Tag = account.Id });
        }

        // The null tag marks the item that starts creation instead of choosing an account.
        var create = new ComboBoxItem { Content = "New account…", Tag = null };
        choice.Items.Add(create);
        syncing = true;
        // A null assignment is matched as the empty tag. In a project view that selects "Global
        // account"; in the global view no item has that tag, so nothing is selected.
        choice.SelectedItem = accounts.Creating ? create
            : choice.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, accounts.Assigned ?? string.Empty));
        syncing = false;
        choice.SelectionChanged += (_, _) =>
        {
            // Any real choice closes an open rename or removal confirmation first.
            if (syncing || choice.SelectedItem is not ComboBoxItem chosen) return;
            renaming = false;
            removingAccount = null;
            if (ReferenceEquals(chosen, create))
            {
                // Creating only switches the section into its form on the next Render; nothing is
                // sent to the host yet.
                creating = true;
                newAccountName.Text = string.Empty;
                Render();
            }
            else
            {
                creating = false;
                string? value = chosen.Tag as string;
                _ = RunAsync("choosing an account", () =>
                    host.ChooseAccountAsync(controlKey, projectId, string.IsNullOrEmpty(value) ? null : value, lifetime));
            }
        };

        children.Add(McpUi.Field(projectId is null
            ? "Global account, which every project uses unless it has its own"
            : "Account this project uses", choice));

        if (accounts.Creating)
        {
            children.Add(McpUi.Row(McpUi.Field("New account name", newAccountName),
                McpUi.Button("Create", "primary", () =>
                {
                    // The name is trimmed, and an empty result is passed on as it is. The flag is
                    // cleared before the call so the reload renders without the form.
                    string label = (newAccountName.Text ?? string.Empty).Trim();
                    creating = false;
                    _ = RunAsync("creating an account", () => host.CreateAccountAsync(controlKey, label, projectId, lifetime));
                }),
                McpUi.Button("Cancel", "ghost", () =>
                {
                    creating = false;
                    Render();
                })));
        }

        // Rename and Remove act on the assigned account only, so they are missing while the global
        // account is in use or the assigned id is not in the list.
        var current = accounts.Accounts.FirstOrDefault(account => account.Id == accounts.Assigned);
        if (current is not null)
        {
            var chosen = current;
            var actions = McpUi.Row(McpUi.Button("Rename", "ghost", () =>
            {
                renaming = true;
                renameTo.Text = chosen.Label;
                Render();
            }));
            // The account with id "default" is never offered for removal.
            if (chosen.Id != "default")
            {
                actions.Children.Add(McpUi.Button("Remove", "ghost", () =>
                {
                    // Removal first fetches the projects that use the account; the confirmation
                    // box appears once they are known.
                    _ = ConfirmRemoveAccountAsync(chosen);
                }));
            }

            children.Add(actions);

            if (accounts.Renaming)
            {
                children.Add(McpUi.Row(McpUi.Field("New name for " + chosen.Label, renameTo),
                    McpUi.Button("Rename", "primary", () =>
                    {
                        renaming = false;
                        string label = (renameTo.Text ?? string.Empty).Trim();
                        _ = RunAsync("renaming an account", () => host.RenameAccountAsync(controlKey, chosen.Id, label, lifetime));
                    }),
                    McpUi.Button("Cancel", "ghost", () =>
                    {
                        renaming = false;
                        Render();
                    })));
            }

            // An empty list still shows the confirmation, with the text that no project uses the
            // account.
            if (accounts.Removing is { } using_)
            {
                var confirm = new StackPanel { Spacing = 6 };
                confirm.Children.Add(McpUi.Text($"Remove the {chosen.Label} account? It is signed out and its saved "
                    + "credentials are deleted. " + (using_.Count == 0 ? "No project uses this account."
                    : "These projects use the global account afterwards: " + string.Join(", ", using_) + ".")));
                confirm.Children.Add(McpUi.Row(
                    McpUi.Button("Remove account", "destructive", () =>
                    {
                        removingAccount = null;
                        _ = RunAsync("removing an account", () => host.RemoveAccountAsync(controlKey, chosen.Id, lifetime));
                    }),
                    McpUi.Button("Cancel", "ghost", () =>
                    {
                        removingAccount = null;
                        Render();
                    })));

                var border = new Border { Child = confirm };
                border.Classes.Add("mcp-confirm");
                AutomationProperties.SetName(border, "Confirm account removal");
                children.Add(border);
            }
        }

        return McpUi.Section("Account", children.ToArray());
    }

    private Border SignIn(SignInPart signIn)
    {
        var buttons = McpUi.Row();
        // While a sign-in is in progress, Cancel calls the host directly, with no notice and no
        // reload.
        if (signIn.SigningIn)
        {
            buttons.Children.Add(McpUi.Text("Waiting for the browser…", "muted"));
            buttons.Children.Add(McpUi.Button("Cancel", "ghost", () => host.CancelSignIn(controlKey, projectId)));
        }
        else
        {
            buttons.Children.Add(McpUi.Button("Sign in", "primary", () =>
                RunAsync("signing in", () => host.SignInAsync(controlKey, projectId))));
            // Sign out is offered when signed in and either this is the global view or the project
            // has its own account; a project that uses the global account cannot sign it out here.
            if (signIn.SignedIn && (projectId is null || signIn.ProjectAccount))
            {
                buttons.Children.Add(McpUi.Button("Sign out", "secondary", () =>
                    RunAsync("signing out", () => host.SignOutAsync(controlKey, projectId, lifetime))));
            }
        }

        return McpUi.Section("Sign in", McpUi.Heading("Sign in", 4),
            McpUi.Text((signIn.Note + " Sign in opens the provider's page in your browser.").TrimStart(), "muted"), buttons);
    }

    private Border Credentials(CredentialsPart credentials)
    {
        var secrets = new StackPanel();
        foreach (var secret in credentials.Secrets)
        {
            // The name is copied into a local so each row's Set button enters the credential of
            // its own row.
            string secretName = secret.Name;
            secrets.Children.Add(Padded(McpUi.Row(McpUi.Text(secretName, "code"), McpUi.Chip(secret.Saved ? "saved" : "missing"),
                McpUi.Button("Set", "ghost", () =>
                    PromptAsync("setting a credential", () => host.EnterSecretAsync(controlKey, projectId, secretName)), "xs", true))));
        }

        var list = new Border { Child = secrets };
        list.Classes.Add("mcp-list");
        AutomationProperties.SetName(list, "Credentials");

        return McpUi.Section("Credentials", McpUi.Heading("Credentials", 4),
            McpUi.Text("Values go into secure storage through a prompt and are never shown.", "muted"), list);
    }

    private Border Tools(ToolsPart tools)
    {
        var children = new List<Control>
        {
            McpUi.Heading("Tools", 4),
        };
        if (tools.Catalog is { } catalog)
        {
            // For example, 9 offered of 12 total reads "9 offered of 12 (3 hidden by filters)";
            // the suffix appears only when some tools are hidden.
            children.Add(McpUi.Text(
                $"{catalog.ToolsOffered} offered of {catalog.ToolsTotal}"
                + (catalog.ToolsTotal > catalog.ToolsOffered ? $" ({catalog.ToolsTotal - catalog.ToolsOffered} hidden by filters)" : string.Empty)));
        }

        if (tools.FiltersUnreadable)
        {
            children.Add(McpUi.Notice("The saved tool filters could not be read, so they cannot be edited.", true));
        }
        else
        {
            children.Add(McpUi.Row(McpUi.Button("Choose tools…", "secondary", () =>
            {
                // Passes the current snapshot, not the one captured when the button was built.
                if (details is { } server) chooseTools(server);
            })));
        }

        return McpUi.Section("Tools", children.ToArray());
    }

    private async Task ConfirmRemoveAccountAsync(McpAccountDetails account)
    {
        renaming = false;
        try
        {
            // A non-null list puts the account section into confirmation mode on the next Render.
            removingAccount = await host.ProjectsUsingAccountAsync(controlKey, account.Id, lifetime);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            host.LogFailure("reading the projects that use an account", ex);
            // On failure removingAccount keeps its previous value, so no confirmation appears
            // unless one was already open.
            Show(false, "The projects that use this account could not be read: " + ex.Message);
        }

        // Renders in every case, including after a cancellation.
        Render();
    }

    private async Task RemoveAsync()
    {
        confirmRemove = false;
        CommandResult result;
        try
        {
            result = await host.RemoveAsync(controlKey, lifetime);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            host.LogFailure("removing the server", ex);
            Show(false, "Failed while removing the server: " + ex.Message);
            // An exception does not reload, so only the notice changes while the last details stay
            // visible.
            Render();
            return;
        }

        // On success the owner is told through removed and the view does not reload, since the
        // server is gone; a missing message falls back to a default text.
        if (result.Succeeded) removed(result.Message ?? "The server was removed.");
        else
        {
            Show(false, result.Message);
            // A refused removal keeps the view and reloads it, which also shows the notice.
            await LoadAsync();
        }
    }

    private static Border Padded(Control child) => new() { Child = child, Padding = new Thickness(10, 6) };

    private static StackPanel Stacked(IEnumerable<Control> children)
    {
        var stack = new StackPanel { Spacing = 2 };
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    /// <summary>
    /// The lifetime token belongs to the owner and is not cancelled here; disposed stops later
    /// loads and renders, and the handler is removed from the host.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        host.Changed -= changed.Request;
    }

    // The parts, one per kind of content. A part's id keys the control that shows it, so that control
    // survives while the part's state changes.
    private abstract record Part(string Id);
    /// <summary>
    /// Each record's fixed id is its key in KeyedViews, so two parts of one kind never appear
    /// together in a render.
    /// </summary>
    private sealed record NoticePart(string Text, bool Failed) : Part("notice");
    private sealed record PlaceholderPart(string Text) : Part("placeholder");
    private sealed record TitlePart(string Name, McpLevel Level, string Origin) : Part("title");
    private sealed record FilePart(string Path, McpStore Store) : Part("file");
    private sealed record ShippedPart() : Part("shipped");
    private sealed record RemovalPart(string Name, McpStore Store, bool Confirming) : Part("removal");
    private sealed record StatusPart(McpServerStatus Status, string Text, string? LastFailure, DateTimeOffset? LastFailureAt,
        string? Reason, string? Reconciliation, bool Retry) : Part("status");
    private sealed record UsePart(Guid Project, bool Enabled) : Part("use");
    private sealed record ApprovalPart(Guid Project, McpConsentDecision Decision) : Part("approval");
    /// <summary>
    /// Removing is null when no removal is being confirmed; otherwise it holds the names of the
    /// projects that use the account.
    /// </summary>
    private sealed record AccountsPart(bool Unreadable, ShownList<McpAccountDetails> Accounts, string? Assigned,
        bool Creating, bool Renaming, ShownList<string>? Removing) : Part("accounts");
    private sealed record SignInPart(bool SigningIn, bool SignedIn, bool ProjectAccount, string Note) : Part("sign-in");
    private sealed record CredentialsPart(ShownList<McpSecretDetails> Secrets) : Part("credentials");
    private sealed record ToolsPart(McpCatalogDetails? Catalog, bool FiltersUnreadable) : Part("tools");
    private sealed record SessionsPart(ShownList<string> Titles, int Workers) : Part("sessions");
    private sealed record CatalogPart(McpCatalogDetails Catalog) : Part("catalog");
    private sealed record LogPart(int Lines) : Part("log");
}
