/*
 * Answers a diagnostic question about one workspace folder, which is either given as `workspace`
 * or taken from the conversation's working directory. It can gather two sections: the owner's
 * repository mapping, and the answer of every running plugin that exposes `diagnostic.workspace`.
 * Plugins are asked at the same time, and each one gets its own five-second deadline. Each section
 * becomes a `WorkspaceUnit` holding display text and a JSON entry, and the units are stored in a
 * `WorkspaceCursor`. `Page` then emits as many units as fit in `maxBytes`. A continuation call
 * with the same input is served from that stored cursor, without resolving the folder or asking
 * plugins again.
 */
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Plugins.AgenticDiagnostics;

/// <summary>The two things everything is relative to: the workspace, the worktrees and what they are made of, and the plugins running on this host.</summary>
internal sealed class WorkspaceTool(DiagnosticsServices services) : IAgentToolHandler
{
    /// <summary>How long to wait for all answers together.</summary>
    public static readonly TimeSpan ProviderWait = TimeSpan.FromSeconds(5);

    /// <summary>The only values <c>include</c> accepts.</summary>
    public static IReadOnlyList<string> Sections { get; } = [RepositoriesSection, ProvidersSection];

    /// <summary>What is being asked about.</summary>
    public const string CommandId = "diagnostic.workspace";

    /// <summary>
    /// These names are the accepted `include` values and also the keys of the two sections in the
    /// result data.
    /// </summary>
    private const string RepositoriesSection = "repositories";
    private const string ProvidersSection = "providers";

    /// <inheritdoc />
    public async ValueTask<AgentToolResult> ExecuteAsync(JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        string? path = ToolFields.OptionalText(input, "workspace");
        // `target` only labels refusals, so it stays the raw input or a fixed phrase and is never
        // the resolved path.
        string target = path ?? "working directory";
        if (ToolInputRules.RejectNul(input) is { } bad)
        {
            return services.Refuse(context, target, bad);
        }

        // A missing `include` gives null, which means both sections. An `include` that is present
        // but lists neither name turns both off, and that leads to "No section was asked for." in
        // `Page`.
        IReadOnlyList<string>? requested = input.TryGetProperty("include", out _) ? ToolFields.Texts(input, "include") : null;
        PageRequest page = PageRequest.Read(input);
        // The key joins the owner, this tool's name and a hash of the whole input, so a stored
        // cursor is found only by the same owner repeating the same request.
        CursorKey key = new(context.Owner, "diagnostic_workspace", CursorQuery.Hash(input));
        if (services.Resume(page, key, out WorkspaceCursor? state) is { } stale)
        {
            return services.Refuse(context, target, stale);
        }

        // A non-null state means this is a continuation, so the page comes from the units stored
        // earlier and no provider is asked again.
        if (state is not null)
        {
            return Page(context, target, page, key, state);
        }

        FileScopeSnapshot scope = await context.Files.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        string? workspace = path ?? scope.WorkingDirectory;
        if (workspace is null)
        {
            return services.Refuse(context, target, ToolErrors.InvalidInput("workspace", "is required, because this conversation has no working directory"));
        }

        (CanonicalPath location, ToolDiagnostic? refused) = await CanonicalPath.ResolveCheckedAsync(context, "workspace", workspace, ToolEffect.None, cancellationToken).ConfigureAwait(false);
        if (refused is not null)
        {
            return services.Refuse(context, target, refused);
        }

        // The path resolved, but nothing exists there.
        if (location.Entry is null)
        {
            return services.Refuse(context, target, ToolErrors.Missing(workspace));
        }

        if (location.Entry.Kind != FileEntryKind.Directory)
        {
            return services.Refuse(context, target, ToolErrors.InvalidInput("workspace", "names a file, not a folder"));
        }

        // The comparison is ordinal, so "Repositories" in a different case does not select this
        // section.
        bool repositories = requested is null || requested.Contains(RepositoriesSection, StringComparer.Ordinal);
        bool providers = requested is null || requested.Contains(ProvidersSection, StringComparer.Ordinal);
        List<WorkspaceUnit> units = [];

        if (repositories)
        {
            // Without an explicit path the folder is the working directory by definition.
            // Otherwise both paths are canonicalised and compared ordinally, so a differently
            // spelled path to the same folder still matches. A working directory that cannot be
            // resolved becomes null and never matches.
            bool workingDirectory = path is null ? true : string.Equals(scope.WorkingDirectory is { } known ? await CanonicalAsync(context, known, cancellationToken).ConfigureAwait(false) : null, location.Path, StringComparison.Ordinal);
            // The mapping is read per owner rather than per path, so for any other folder the
            // section is still present but marked unavailable.
            RepositoriesReport report = await RepositoriesAsync(context, workingDirectory, cancellationToken).ConfigureAwait(false);
            units.Add(Repositories(report));
        }

        if (providers)
        {
            PluginDiagnosticSnapshot catalog;
            try
            {
                // A catalog failure refuses the whole call, even when the repositories section was
                // already built.
                catalog = await services.Diagnostics.ReadPluginsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                return services.Refuse(context, target, ToolErrors.IoFailure("The plugin catalog", ex.Message));
            }

            // `Task.WhenAll` keeps input order, so answers stay in plugin id order.
            ProviderReport[] answers = await AskProvidersAsync(context, catalog, location.Path, cancellationToken).ConfigureAwait(false);
            units.AddRange(answers.Select(Provider));
        }

        return Page(context, target, page, key, new WorkspaceCursor(location.Path, repositories, providers, units, 0));
    }

    /// <summary>Whether a path is the working directory, and normalising it first is what lets a path that only spells the same place differently still match.</summary>
    private static async Task<string?> CanonicalAsync(AgentToolExecutionContext context, string path, CancellationToken cancellationToken)
    {
        // Only these three exception types count as "not the working directory"; any other
        // exception propagates.
        try
        {
            return (await CanonicalPath.ResolveAsync(context.Files, path, cancellationToken).ConfigureAwait(false)).Path;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or ArgumentException or IOException)
        {
            // A path that cannot be read here is not the working directory, and that is all the caller needs to know.
            return null;
        }
    }

    /// <summary>
    /// Each expected read failure becomes an unavailable report that carries the exception message,
    /// so the repositories section still renders instead of failing the call.
    /// </summary>
    private async Task<RepositoriesReport> RepositoriesAsync(AgentToolExecutionContext context, bool workingDirectory, CancellationToken cancellationToken)
    {
        if (!workingDirectory)
        {
            return new RepositoriesReport(false, "Repositories are mapped for the working directory only.", DateTimeOffset.UtcNow, null, []);
        }

        try
        {
            OwnerWorkspaceSnapshot mapping = await services.Sessions.ReadWorkspaceAsync(context.Owner, cancellationToken).ConfigureAwait(false);
            return new RepositoriesReport(true, null, DateTimeOffset.UtcNow, mapping.MappingComplete, mapping.Repositories);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new RepositoriesReport(false, $"The repositories could not be read: {ex.Message}", DateTimeOffset.UtcNow, null, []);
        }
    }

    private async Task<ProviderReport[]> AskProvidersAsync(
        AgentToolExecutionContext context,
        PluginDiagnosticSnapshot catalog,
        string workspace,
        CancellationToken cancellationToken)
    {
        // A plugin qualifies only when it is running and lists this exact command. If ids repeat,
        // the first entry wins, and ordering by id keeps the output stable across pages and calls.
        PluginDiagnostic[] providers =
            [.. catalog.Plugins
                .Where(plugin => plugin.Running is { } running
                    && running.Commands.Contains(CommandId, StringComparer.Ordinal))
                .DistinctBy(plugin => plugin.Id, StringComparer.Ordinal)
                .OrderBy(plugin => plugin.Id, StringComparer.Ordinal)];
        // Every provider gets the same arguments, including the canonical path rather than the raw
        // input.
        JsonElement arguments = new JsonObject
        {
            ["owner"] = DiagnosticsJson.Owner(context.Owner),
            ["workspace"] = workspace,
        }.ToElement();
        Guid? session = DiagnosticsServices.SessionOf(context);
        // All providers are started before any is awaited, so the total wait stays near one
        // `ProviderWait` and not the sum of them.
        Task<ProviderReport>[] asks =
            [.. providers.Select(provider => AskAsync(
                provider,
                new CommandInvocation(
                    new ContributionKey(provider.Id, CommandId),
                    context.ProjectId,
                    session,
                    arguments),
                cancellationToken))];
        return await Task.WhenAll(asks).ConfigureAwait(false);
    }

    private async Task<ProviderReport> AskAsync(
        PluginDiagnostic provider,
        CommandInvocation request,
        CancellationToken cancellationToken)
    {
        // The filter in `AskProvidersAsync` guarantees `Running` is non-null.
        Guid generation = provider.Running!.GenerationId;
        // The linked source cancels either when the caller cancels or after five seconds, and its
        // token goes to the command so the provider can stop.
        CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(ProviderWait);
        Task<CommandResult> run;
        try
        {
            // If `InvokeAsync` throws before returning a task, the continuation below is never
            // attached, so the source must be disposed here.
            run = services.Commands.InvokeAsync(request, wait.Token);
        }
        catch
        {
            wait.Dispose();
            throw;
        }

        // A provider that misses the deadline keeps its question running here until it answers,
        // and then nothing observes that answer. Observing it here, and disposing the wait when
        // it finally arrives, is what keeps every missed deadline from being a leaked task.
        _ = run.ContinueWith(
            static (ended, state) =>
            {
                _ = ended.Exception;
                ((IDisposable)state!).Dispose();
            },
            wait,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        try
        {
            // `WaitAsync` bounds the wait a second time. If the command ignores its token, this
            // await still ends after `ProviderWait` with a `TimeoutException`.
            CommandResult answer = await run.WaitAsync(ProviderWait, cancellationToken).ConfigureAwait(false);
            DateTimeOffset observed = DateTimeOffset.UtcNow;
            if (!answer.Succeeded)
            {
                return new(provider.Id, generation, false, answer.Message, observed, null);
            }

            // Only a JSON object is accepted; an array, a scalar or no data is reported as
            // "unsupported-format".
            if (answer.Data is not { ValueKind: JsonValueKind.Object } data)
            {
                return new(provider.Id, generation, false, "unsupported-format", observed, null);
            }

            return new(provider.Id, generation, true, null, observed, data);
        }
        catch (Exception ex) when (ex is TimeoutException || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A cancellation while the caller's token is not cancelled can only come from the
            // five-second timer, so it is reported as a timeout. A real caller cancellation
            // propagates.
            return new(provider.Id, generation, false, $"No answer within {ProviderWait.TotalSeconds:0} seconds.", DateTimeOffset.UtcNow, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Any other provider failure is confined to that provider's report. Caller
            // cancellation and out-of-memory still propagate.
            return new(provider.Id, generation, false, ex.Message, DateTimeOffset.UtcNow, null);
        }
    }

    /// <summary>The repositories the working directory is made of.</summary>
    private sealed record RepositoriesReport(
        bool Available,
        string? Reason,
        DateTimeOffset ObservedAt,
        bool? MappingComplete,
        IReadOnlyList<MappedRepository> Items);

    /// <summary>One provider's answer, or that it could not be given.</summary>
    private sealed record ProviderReport(string PluginId, Guid GenerationId, bool Available, string? Reason, DateTimeOffset ObservedAt, JsonElement? Data);

    /// <summary>One independently pageable section of the picture.</summary>
    private sealed record WorkspaceUnit(string Text, JsonObject Entry, bool IsProvider, WorkspaceUnit? Oversized);

    /// <summary>What is left to say.</summary>
    private sealed record WorkspaceCursor(string Workspace, bool Repositories, bool Providers, IReadOnlyList<WorkspaceUnit> Units, int Next)
        : ICursorState
    {
        /// <summary>
        /// Computed once at construction, from character counts of the workspace, each unit's text
        /// and serialised entry, and its summary when it has one.
        /// </summary>
        public long EstimatedBytes { get; } = CursorStateSize.Estimate(
            Workspace.Length + Units.Sum(unit => (long)unit.Text.Length
                + unit.Entry.ToJsonString().Length
                + (unit.Oversized is { } smaller ? smaller.Text.Length + smaller.Entry.ToJsonString().Length : 0)),
            Units.Count);
    }

    private AgentToolResult Page(
        AgentToolExecutionContext context,
        string target,
        PageRequest page,
        CursorKey key,
        WorkspaceCursor state)
    {
        ToolResultBuilder builder = new(services.Implementation, context.AvailableTools, target, page.MaxBytes);
        builder.Data["canonicalWorkspace"] = state.Workspace;
        // The repositories key stays null unless its unit fits on this page. The providers key is
        // an array, possibly empty, whenever providers were asked for.
        builder.Data[RepositoriesSection] = null;
        JsonArray providers = [];
        builder.Data[ProvidersSection] = state.Providers ? providers : null;
        builder.AddLine($"Workspace: {state.Workspace}");

        // Starts at the index stored by the previous page; the first page starts at 0.
        int next = state.Next;
        for (; next < state.Units.Count; next++)
        {
            WorkspaceUnit unit = state.Units[next];
            // A unit whose UTF-8 text alone exceeds the page is swapped for its short summary. For
            // example, with `maxBytes` 4000, a provider text of 10000 bytes is replaced by the
            // "larger than maxBytes" entry.
            if (unit.Oversized is { } summary && Encoding.UTF8.GetByteCount(unit.Text) > page.MaxBytes)
            {
                unit = summary;
            }

            // When a unit does not fit, the loop stops and `next` keeps its index for the
            // following page.
            if (!builder.TryAddUnit(unit.Text))
            {
                break;
            }

            if (unit.IsProvider)
            {
                // Cloning is needed because a `JsonNode` can have only one parent, and the stored
                // entry must stay unattached so later pages can use it again.
                providers.Add(unit.Entry.DeepClone());
            }
            else
            {
                builder.Data[RepositoriesSection] = unit.Entry.DeepClone();
            }
        }

        // Zero units happens only when `include` selected neither section.
        if (state.Units.Count == 0)
        {
            builder.AddLine("No section was asked for.");
        }
        else if (state.Providers
            && !state.Units.Any(unit => unit.IsProvider))
        {
            builder.AddLine("No running plugin reports workspace state.");
        }

        // A continuation is stored only while units remain, and it carries the index of the first
        // unit not sent.
        if (next < state.Units.Count)
        {
            services.Continue(builder, key, state with { Next = next });
        }

        return builder.Build();
    }

    private static WorkspaceUnit Repositories(RepositoriesReport report)
    {
        JsonObject entry = new()
        {
            ["available"] = report.Available,
            ["reason"] = report.Reason,
            ["observedAt"] = DiagnosticsJson.Time(report.ObservedAt),
            ["mappingComplete"] = report.MappingComplete,
            ["items"] = new JsonArray([.. report.Items.Select(repository => (JsonNode)new JsonObject
            {
                ["name"] = repository.Name,
                ["worktreePath"] = repository.WorktreePath,
                ["commonDirectory"] = repository.CommonDirectory,
                ["configuredBase"] = repository.ConfiguredBase,
            })]),
        };
        StringBuilder text = new StringBuilder("Repositories, observed ")
            .Append(DiagnosticsJson.Time(report.ObservedAt))
            .Append(": ");
        if (!report.Available)
        {
            text.Append("not available: ").Append(report.Reason);
        }
        else
        {
            // Anything but `true`, including null, is shown as incomplete.
            text.Append(report.MappingComplete == true
                ? "mapping complete."
                : "mapping incomplete: a configured repository has no worktree here.");
            if (report.Items.Count == 0)
            {
                text.Append("\n  none");
            }
            foreach (MappedRepository repository in report.Items)
            {
                text.Append("\n  ").Append(repository.Name).Append(": ")
                    .Append(repository.WorktreePath ?? "no worktree in this workspace");
                if (repository.CommonDirectory is { } common)
                {
                    text.Append(", common directory ").Append(common);
                }
                if (repository.ConfiguredBase is { } @base)
                {
                    text.Append(", base ").Append(@base);
                }
            }
        }

        // The repositories unit gets no summary fallback, so it is never swapped in `Page`.
        return new(text.ToString(), entry, false, null);
    }

    /// <summary>One provider's answer, or its absence, as one page-sized section.</summary>
    private static WorkspaceUnit Provider(ProviderReport report)
    {
        // The summary keeps the id, generation and time but drops the data and marks the unit
        // unavailable. It is attached only when data exists, since an answer without data has
        // nothing to drop.
        ProviderReport summary = report with { Available = false, Reason = "The provider's data is larger than maxBytes; call again with a larger maxBytes.", Data = null };
        WorkspaceUnit split = ProviderUnit(summary, null);
        return ProviderUnit(report, report.Data is null ? null : split);
    }

    private static WorkspaceUnit ProviderUnit(ProviderReport report, WorkspaceUnit? oversized)
    {
        JsonObject entry = new()
        {
            ["pluginId"] = report.PluginId,
            ["generationId"] = report.GenerationId.ToString("D"),
            ["available"] = report.Available,
            ["reason"] = report.Reason,
            ["observedAt"] = DiagnosticsJson.Time(report.ObservedAt),
            ["data"] = report.Data is { } data ? JsonNode.Parse(data.GetRawText()) : null,
        };
        StringBuilder text = new StringBuilder("Provider ").Append(report.PluginId)
            .Append(", generation ").Append(report.GenerationId.ToString("D"))
            .Append(", observed ").Append(DiagnosticsJson.Time(report.ObservedAt)).Append(": ");
        if (report.Data is { } answer)
        {
            // The data is written as compact JSON text, which is what `Page` measures against
            // `maxBytes`.
            text.Append(JsonNodes.Compact(answer));
        }
        else
        {
            text.Append("not available").Append(report.Reason is null ? "." : $": {report.Reason}");
        }

        return new(text.ToString(), entry, true, oversized);
    }
}
