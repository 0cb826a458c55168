using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

/// A run's whole encounter, kept in the plugin's private data folder
/// under a run id, so nothing of it reaches the project — the data
/// store is standing consent enough for that. Each run is a folder of
/// its own: the output log streamed line by line while it runs, a
/// summary once it ends, and — for the catalogued tests — the platform's
/// own test-result folder, kept once the run ends.
///
/// The folders are plugin-owned. The conversation may list, read and
/// remove them. No live state survives a restart — a run still open is
/// finished as interrupted when the plugin opens again.
internal sealed class BuildRunStore
{
    public const string RunsFolder = "runs";
    private const string AdmittedFile = "admitted.json";
    private const string SummaryFile = "summary.json";
    private const string OutputFile = "output.log";
    private const string ReportsFolder = "reports";
    private readonly IDataStore dataStore;
    private readonly ConcurrentDictionary<Guid, ConversationOwner> owners = new();

    private BuildRunStore(IDataStore dataStore, string dataDirectory, ConversationOwner owner)
    {
        this.dataStore = dataStore;
        Root = Path.Combine(dataDirectory, RunsFolder);
        Owner = owner;
    }

    public ConversationOwner Owner { get; }

    /// The plugin's runs folder.
    public string Root { get; }

    /// Opens the store: the plugin's data directory, and whatever was
    /// left running when it last went away marked as such — that is
    /// how the plugin restarting again finishes the run for good.
    public static async Task<BuildRunStore> OpenAsync(
        IDataStore dataStore, ConversationOwner owner, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dataStore);
        var directory = await dataStore.GetDirectoryAsync(owner, cancellationToken).ConfigureAwait(false);
        var store = new BuildRunStore(dataStore, directory, owner);
        Directory.CreateDirectory(store.Root);
        await store.InterruptAsync(cancellationToken).ConfigureAwait(false);
        return store;
    }

    public string RunDirectory(Guid runId) => Path.Combine(Root, runId.ToString("D"));

    public string OutputPath(Guid runId) => Path.Combine(RunDirectory(runId), OutputFile);

    public string ReportsDirectory(Guid runId) => Path.Combine(RunDirectory(runId), ReportsFolder);

    public string SummaryPath(Guid runId) => Path.Combine(RunDirectory(runId), SummaryFile);

    /// The subfolder the test platform writes each test's results into
    /// within the shared test-result root.
    public static string TestResultsName(Guid runId) => runId.ToString("D");

    /// The consent-shared temporary directory supplied to the run. It gives
    /// a project-resolved test run the one tightly-scoped outside-project
    /// write it needs; the result is copied into the plugin-owned store.
    public async Task<string> TestResultsDirectoryAsync(Guid runId, CancellationToken cancellationToken) =>
        Path.Combine(await dataStore.GetSharedTemporaryDirectoryAsync(cancellationToken).ConfigureAwait(false),
            TestResultsName(runId));

    /// Lifts a run's report into its own run folder once the run ends.
    public async Task KeepReportAsync(Guid runId, CancellationToken cancellationToken)
    {
        var shared = await TestResultsDirectoryAsync(runId, cancellationToken).ConfigureAwait(false);
        try
        {
            var source = Path.Combine(shared, "result.trx");
            if (File.Exists(source))
                File.Copy(source, Path.Combine(ReportsDirectory(runId), "result.trx"), overwrite: true);
            if (Directory.Exists(shared))
                Directory.Delete(shared, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Keeping the report is best effort; the run's own answer does not depend on it.
        }
    }

    public async Task WriteAdmittedAsync(
        Guid runId, BuildRunAdmission admission, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(admission);
        // Creating the reports folder also creates the run folder, so the admission file written
        // next has a directory to land in.
        Directory.CreateDirectory(ReportsDirectory(runId));
        await WriteJsonAsync(Path.Combine(RunDirectory(runId), AdmittedFile), AdmittedJson(runId, admission), cancellationToken)
            .ConfigureAwait(false);
        // The owner is cached only after the admission file is written, so the cache never names a
        // run with nothing on disk.
        owners[runId] = admission.Owner;
    }

    /// The output log's one long-lived handle — opened once when the
    /// run admits, appended to for the run's whole life. An append-only
    /// file is readable as it is written, so no reopen per line is needed.
    public Stream OpenOutput(Guid runId) => new FileStream(
        OutputPath(runId), FileMode.Append, FileAccess.Write, FileShare.Read, 4096, useAsync: true);

    /// Marks the run ended, with what it produced.
    public Task WriteSummaryAsync(Guid runId, BuildRunSummary summary, CancellationToken cancellationToken) =>
        WriteJsonAsync(SummaryPath(runId), SummaryJson(runId, summary), cancellationToken);

    /// The run's scope of authority, written once on admission. `caller` is the
    /// agent invocation that owns this run.
    public static JsonObject AdmittedJson(Guid runId, BuildRunAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        return new JsonObject
        {
            ["runId"] = runId.ToString("D"),
            ["owner"] = OwnerJson(admission.Owner),
            ["caller"] = new JsonObject
            {
                ["runId"] = admission.Caller.RunId.ToString("D"),
                ["invocationId"] = admission.Caller.InvocationId,
            },
            ["admittedAt"] = Time(admission.AdmittedAt),
            ["workspace"] = admission.Workspace,
            ["recipe"] = admission.Recipe.ToJson(),
            ["timeoutMs"] = admission.TimeoutMs,
        };
    }

    /// The summary's one rendering: the run's wire state, its run data,
    /// and when it ends — null on the start answer.
    public static JsonObject SummaryJson(Guid runId, BuildRunSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        return new JsonObject
        {
            ["runId"] = runId.ToString("D"),
            ["state"] = summary.State,
            ["endedAt"] = summary.EndedAt is { } ended ? Time(ended) : null,
            ["runData"] = summary.RunData.DeepClone(),
        };
    }

    /// One finished run's summary, read back: the store's files carry
    /// everything `list` needs, so a conversation that outlived the
    /// plugin that ran it loses nothing. Missing or unreadable files
    /// are no summary.
    public async Task<BuildRunSummary?> ReadSummaryAsync(Guid runId, CancellationToken cancellationToken)
    {
        if (!await OwnsAsync(runId, cancellationToken).ConfigureAwait(false))
            return null;
        var path = SummaryPath(runId);
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file counts as no summary. Other read errors propagate to the caller.
            return null;
        }
        return ParseSummary(runId, bytes);
    }

    /// Rebuilds an owned durable run's command authority from its admitted
    /// state. Reads have no caller or file path — untrusted conversation
    /// input cannot choose the durable object that is read.
    public async Task<BuildRunAdmission?> ReadAdmissionAsync(Guid runId, CancellationToken cancellationToken)
    {
        var node = await ReadAdmittedJsonAsync(runId, cancellationToken).ConfigureAwait(false);
        // Ownership is checked again against the file itself, not the cache, before the admission
        // is rebuilt.
        return node is null || ParseOwner(node["owner"]) != Owner ? null : ParseAdmission(node);
    }

    /// The run folders' summaries, newest ends first, at most the limit.
    public async Task<IReadOnlyList<BuildRunSummary>> ListAsync(int limit, CancellationToken cancellationToken)
    {
        var summaries = new List<BuildRunSummary>();
        foreach (var runId in RunIds())
        {
            var summary = await ReadSummaryAsync(runId, cancellationToken).ConfigureAwait(false);
            if (summary is not null)
                summaries.Add(summary);
        }
        // A summary with no end time sorts as DateTimeOffset.MinValue, so it comes last. A limit
        // of zero gives an empty list.
        return [.. summaries.OrderByDescending(summary => summary.EndedAt ?? DateTimeOffset.MinValue).Take(limit)];
    }

    /// The plugin's store as artifacts — one per run folder with a
    /// summary, oldest first at most the limit — with the store's whole
    /// size and total, counted whether or not the list shows them all.
    public async Task<RunArtifacts> ListArtifactsAsync(int limit, CancellationToken cancellationToken)
    {
        var runs = new List<(Guid Id, DateTimeOffset? EndedAt, long Size)>();
        foreach (var runId in RunIds())
        {
            var summary = await ReadSummaryAsync(runId, cancellationToken).ConfigureAwait(false);
            if (summary is not null)
                runs.Add((runId, summary.EndedAt, Size(RunDirectory(runId))));
        }
        // The total and the count cover every owned run with a summary, not just the ones the
        // limit keeps.
        var total = runs.Sum(run => run.Size);
        var artifacts = new List<RunArtifact>();
        foreach (var (runId, endedAt, size) in runs
                     .OrderBy(run => run.EndedAt ?? DateTimeOffset.MinValue)
                     .ThenBy(run => run.Id)
                     .Take(limit))
            artifacts.Add(new RunArtifact(ArtifactId(runId), size, true, null, endedAt));
        return new RunArtifacts(artifacts, runs.Count, total);
    }

    /// Removes one finished run's store — output, summary and results.
    /// A run still open is not removed.
    public async Task<ArtifactRemoval> RemoveAsync(Guid runId, CancellationToken cancellationToken)
    {
        var directory = RunDirectory(runId);
        // An unowned run gets the same answer as a missing one, so it cannot be told apart from a
        // run that does not exist.
        if (!Directory.Exists(directory) || !await OwnsAsync(runId, cancellationToken).ConfigureAwait(false))
            return new ArtifactRemoval(false, ArtifactId(runId) + " was not found.");
        // The summary file is what marks a run as finished. A run with no summary is still open,
        // or was open when the plugin went away, until InterruptAsync writes one.
        if (!File.Exists(SummaryPath(runId)))
            return new ArtifactRemoval(false, "The run has not finished.");
        // The recursive delete below runs only when neither the folder nor anything under it is a
        // link.
        if (HoldsLink(directory))
            return new ArtifactRemoval(false, "The run's folder holds a link, so it is not removed.");
        Directory.Delete(directory, recursive: true);
        owners.TryRemove(runId, out _);
        return new ArtifactRemoval(true, null);
    }

    /// The plugin-wide id for one run's store within its own store.
    public static string ArtifactId(Guid runId) => "run:" + runId.ToString("D");

    public static string Time(DateTimeOffset time) =>
        time.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    public static JsonObject OwnerJson(ConversationOwner owner) =>
        new() { ["id"] = owner.Id.ToString("D") };

    public static ConversationOwner? ParseOwner(JsonNode? node) =>
        node is JsonObject json && Guid.TryParse(RunOutcome.Text(json["id"]), out var id) ? new ConversationOwner(id) : null;

    /// Writes a JSON object by its one staging-file-then-move.
    public static async Task WriteJsonAsync(string path, JsonObject json, CancellationToken cancellationToken)
    {
        // The staging name begins with a dot and carries a fresh guid, so concurrent writers never
        // share a staging file. CreateNew then fails rather than reuse a leftover.
        var staging = Path.Combine(
            Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true);
            await using (stream)
            {
                await using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                    json.WriteTo(writer);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The data is forced to disk before the move, so the move never exposes a file
                // whose bytes are not yet written.
                stream.Flush(flushToDisk: true);
            }
            // Readers see either the old file or the complete new one, never a partial write.
            File.Move(staging, path, overwrite: true);
        }
        finally
        {
            // This cleanup only does work when something failed before the move, since a
            // successful move leaves no staging file.
            if (File.Exists(staging))
                File.Delete(staging);
        }
    }

    private IEnumerable<Guid> RunIds()
    {
        if (!Directory.Exists(Root))
        {
            yield break;
        }
        foreach (var directory in Directory.EnumerateDirectories(Root))
        {
            // Only folders named by a guid in "D" form count as runs, so staging leftovers and
            // other entries are ignored.
            if (Guid.TryParseExact(Path.GetFileName(directory), "D", out var id))
            {
                yield return id;
            }
        }
    }

    private async Task<bool> OwnsAsync(Guid runId, CancellationToken cancellationToken)
    {
        // A cached owner is trusted without rereading the file. An owner read from disk is cached
        // only when it parses, so a run with no readable admission is looked up again on the next
        // call.
        if (!owners.TryGetValue(runId, out var owner))
        {
            var node = await ReadAdmittedJsonAsync(runId, cancellationToken).ConfigureAwait(false);
            owner = ParseOwner(node?["owner"]);
            if (owner is not null)
                owners[runId] = owner;
        }
        // A missing or unparsable owner compares unequal to this store's owner, so such a run
        // reads as not owned.
        return owner == Owner;
    }

    private async Task<JsonObject?> ReadAdmittedJsonAsync(Guid runId, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(Path.Combine(RunDirectory(runId), AdmittedFile), cancellationToken)
                .ConfigureAwait(false);
            return JsonNode.Parse(bytes) as JsonObject;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            return null;
        }
    }

    private static BuildRunAdmission? ParseAdmission(JsonObject json)
    {
        var owner = ParseOwner(json["owner"]);
        if (owner is null || json["caller"] is not JsonObject caller ||
            !Guid.TryParse(RunOutcome.Text(caller["runId"]), out var callerRun) ||
            RunOutcome.Text(caller["invocationId"]) is not { } invocation ||
            !DateTimeOffset.TryParse(RunOutcome.Text(json["admittedAt"]), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var admittedAt) ||
            RunOutcome.Text(json["workspace"]) is not { } workspace ||
            BuildRunRecipe.FromJson(json["recipe"]) is not { } recipe) return null;
        return new BuildRunAdmission(owner, new ConversationCommandSource(owner, callerRun, invocation),
            admittedAt, workspace, recipe, RunOutcome.Number(json["timeoutMs"]) ?? 0);
    }

    private static BuildRunSummary? ParseSummary(Guid runId, byte[] bytes)
    {
        try
        {
            if (JsonNode.Parse(bytes) is JsonObject json && RunOutcome.Text(json["state"]) is { } state &&
                json["runData"] is JsonObject runData)
            {
                // An endedAt that is absent or unparsable becomes null rather than failing the
                // whole summary. This matches the start answer, which writes null.
                var ended = DateTimeOffset.TryParse(
                        RunOutcome.Text(json["endedAt"]), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var time)
                    ? (DateTimeOffset?)time
                    : null;
                return new BuildRunSummary(runId, state, ended, (JsonObject)runData.DeepClone());
            }
        }
        catch (JsonException)
        {
            // A store file is the plugin's own, but a partial or spoiled one
            // still has to answer.
        }
        // Any summary file that exists but cannot be read as one still yields a summary in the
        // "unknown" state, so the run stays listed.
        return new BuildRunSummary(runId, "unknown", null, RunData.Unknown(runId));
    }

    /// Finishes whatever was still open when the plugin last went away.
    private async Task InterruptAsync(CancellationToken cancellationToken)
    {
        // The id list is taken in full before any summary is written, so the loop works from one
        // fixed listing of the runs folder. A run that already has a summary has ended and is
        // skipped. So is one whose admission is missing, unreadable or owned by another
        // conversation.
        foreach (var runId in RunIds().ToList())
        {
            if (File.Exists(SummaryPath(runId)))
                continue;
            var admitted = await ReadAdmissionAsync(runId, cancellationToken).ConfigureAwait(false);
            if (admitted is null)
                continue;
            var lines = OutputLog.Read(OutputPath(runId));
            // Only a catalogued test run, with purpose "test" and no action, has a report to read.
            // Any other recipe reports "not-applicable" and no test outcome.
            var report = admitted.Recipe.Purpose == "test" && admitted.Recipe.Action is null
                ? TrxReader.Read(ReportsDirectory(runId))
                : null;
            var facts = new RunFacts(
                runId, "interrupted", admitted.Workspace, RunTargets.Of(admitted.Recipe),
                null, null, SystemLines.Steps(admitted.Recipe, lines, "interrupted"),
                OutputLog.Diagnostics(lines).Selected, report is null ? TestOutcome.None :
                    TestOutcome.From(report, OutputLog.NoTestsMatched(lines)), "partial",
                report is null ? "not-applicable" : ReportState(report));
            // The interrupted run is dated by its last logged line. With an empty log the
            // admission time is used instead, so every interrupted summary carries an end time.
            var ended = lines.Count > 0 ? lines[^1].Time : admitted.AdmittedAt;
            await WriteSummaryAsync(runId, new BuildRunSummary(
                runId, "interrupted", ended, RunData.ToJson(facts)), cancellationToken).ConfigureAwait(false);
        }
    }

    /// How a result report's bytes should read for the run data: the
    /// readable portion already shapes the counts and details, so this
    /// names only what readability could not — partially or not at all.
    public static string ReportState(TrxResult report) => report.Complete
        ? "complete"
        : report.Total is not null || report.Reason != "result.trx was not written."
            ? "incomplete"
            : "missing";

    private static long Size(string directory)
    {
        long size = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            // A file that vanishes or cannot be read while sizes are being counted adds nothing,
            // rather than failing the whole listing.
            try { size += new FileInfo(file).Length; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return size;
    }

    /// Whether the folder, or anything within it, is a link.
    private static bool HoldsLink(string directory)
    {
        if (new DirectoryInfo(directory).LinkTarget is not null)
            return true;
        // AttributesToSkip is cleared because the default skips hidden and system entries. A link
        // with those attributes would otherwise go unseen.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None };
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory, "*", options))
            if (File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                return true;
        return false;
    }
}
