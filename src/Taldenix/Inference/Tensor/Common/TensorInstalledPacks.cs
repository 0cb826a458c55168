using System.Text.Json;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Scans the pack directory and derives each model's setup state.</summary>
public static class TensorInstalledPacks
{
    /// <summary>A pack whose recorded architecture is live in no server.</summary>
    public const string RetiredArchitectureCode = "architecture-retired";

    /// <summary>Reads every installed pack and its full compatibility state.</summary>
    /// <param name="packs">The owning manager.</param>
    /// <param name="builtIns">Every definition built into the caller.</param>
    /// <param name="accepts">Whether a model name can refer to the setup.</param>
    /// <param name="formatCheck">Inspects installed files: layout, tokenizer, architecture.</param>
    public static async Task<TensorInstalledReport> ReportAsync(TensorModelPackManager packs, IReadOnlyList<TensorModelPackDefinition> builtIns,
        Func<TensorModelPackDefinition, bool> accepts, ITensorModelResolver? formatCheck, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(builtIns);
        ArgumentNullException.ThrowIfNull(accepts);

        var directory = packs.Directory;
        HashSet<TensorModelKey> reportedBuiltIns = [];
        var others = new List<TensorModelPackDefinition>();
        var unsupported = new List<TensorUnsupportedPack>();
        foreach (var name in directory.EnumerateManifestNames())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var installed = await ReadPackAsync(directory, name, cancellationToken).ConfigureAwait(false);
                if (installed is null)
                    continue;
                var (manifest, description) = installed;

                var key = new TensorModelKey(manifest.ModelId, manifest.Revision);
                // Built-ins are matched by key alone, so an installed pack that shares a
                // built-in's key never enters the other list, even when its manifest disagrees.
                var builtIn = builtIns.FirstOrDefault(candidate => candidate.Key == key);
                if (builtIn is not null)
                {
                    // A built-in is reported only when the manifest on disk matches its
                    // definition; a mismatched pack under its key is skipped without being
                    // reported anywhere.
                    if (TensorModelPackManager.ManifestMatches(builtIn, manifest))
                        reportedBuiltIns.Add(key);
                    continue;
                }
                // A non-built-in pack with no readable description cannot be evaluated or offered,
                // so it is dropped from both lists.
                if (description is null)
                    continue;

                // A pack whose architecture is live in no server is reported as unsupported.
                var evaluation = formatCheck is null ? null : await EvaluateAsync(directory, description, formatCheck, cancellationToken).ConfigureAwait(false);
                // Only the retired-architecture issue moves a pack into the unsupported list. An
                // unsupported result for any other reason, including a pack with no artifact in
                // the primary role, leaves the pack out of both lists.
                if (evaluation?.State == TensorCompatibilityState.Unsupported
                    && evaluation.Issues.FirstOrDefault(issue => issue.Code == RetiredArchitectureCode) is { } issue)
                {
                    unsupported.Add(new TensorUnsupportedPack(description, issue.Message));
                    continue;
                }
                // When no format check is given, every accepted description counts as compatible;
                // otherwise only a Compatible evaluation is kept.
                if (Accepts(accepts, description) && (evaluation is null || evaluation.State == TensorCompatibilityState.Compatible))
                    others.Add(description);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // One unreadable or malformed pack is skipped so that it cannot abort the whole
                // scan. Cancellation is not caught here and still propagates.
                continue;
            }
        }

        List<TensorModelPackDefinition> ordered = [];
        // Built-ins keep the caller's order rather than scan order, and each appears once because
        // the key set collapses duplicate manifests.
        ordered.AddRange(builtIns.Where(builtIn => reportedBuiltIns.Contains(builtIn.Key)));
        // Ordering is by exact bytes and never by the process's cultural comparison.
        ordered.AddRange(others.OrderBy(definition => definition.Key.ModelId, StringComparer.Ordinal).ThenBy(definition => definition.Key.Revision, StringComparer.Ordinal));
        return new([.. ordered], unsupported);
    }

    /// <summary>
    /// Every runnable model: the caller's built-ins first, in their own order, then every
    /// valid and compatible installed pack. Each is measured, and a manifest whose state
    /// has not been decided is decided here, on disk, before it is returned.
    /// </summary>
    /// <remarks>
    /// Listing never builds a plan: no tensors are read and no backend is created. A manifest
    /// read and an artifact length check per model is the whole cost.
    /// </remarks>
    /// <param name="packs">The owning manager.</param>
    /// <param name="store">Shown verbatim.</param>
    /// <param name="builtIns">Every definition built into the caller, in its own order.</param>
    /// <param name="installed">Folded in from a report the caller already has.</param>
    /// <param name="saved">The last selection, however recorded, shown even when it is absent from both sources.</param>
    public static async Task<TensorModelListing> ListAsync(TensorModelPackManager packs, string store, IReadOnlyList<TensorModelPackDefinition> builtIns,
        TensorInstalledReport installed, TensorModelPackDefinition? saved, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(builtIns);
        ArgumentNullException.ThrowIfNull(installed);

        var directory = packs.Directory;
        // Keys already vetted by the report are taken as installed without another disk check.
        var installedKeys = installed.Installed.Select(definition => definition.Key).ToHashSet();
        var builtInKeys = builtIns.Select(definition => definition.Key).ToHashSet();
        var sources = new List<TensorModelPackDefinition>(builtIns);
        // A built-in also present in the report is listed once, at its built-in position.
        sources.AddRange(installed.Installed.Where(definition => !builtInKeys.Contains(definition.Key)));

        var models = new List<TensorListedModel>(sources.Count + installed.Unsupported.Count);
        foreach (var definition in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Already checked this session: on disk means installed, not yet partially.
            models.Add(installedKeys.Contains(definition.Key)
                ? new(definition, SetupInstallState.Installed, null, null)
                : await CheckAsync(directory, definition, cancellationToken).ConfigureAwait(false));
        }
        // Unsupported packs come last and are never checked on disk, so their state is always
        // Unsupported.
        models.AddRange(installed.Unsupported.Select(pack => new TensorListedModel(pack.Definition, SetupInstallState.NotSupported, null, pack.Reason)));

        // The last selection is shown even when it is in neither source above: a pack removed
        // from the directory, or a model the build no longer carries.
        var listedKeys = models.Select(model => model.Definition.Key).ToHashSet();
        // The saved selection is checked only when it is not already listed, so a model never
        // appears twice.
        var selection = saved is not null && !listedKeys.Contains(saved.Key) ? await CheckAsync(directory, saved, cancellationToken).ConfigureAwait(false) : null;
        return new(store, models, selection);
    }

    /// <summary>The stored definition parsed back out of the description stored beside a manifest.</summary>
    /// <returns><see langword="null"/> when the description is missing or unreadable, or when it and the manifest disagree.</returns>
    /// <remarks>
    /// A description that is malformed, fails validation, or disagrees with the manifest is
    /// rejected the same as no description at all.
    /// </remarks>
    private static async Task<TensorModelPackDefinition?> ReadDescriptionAsync(TensorPackDirectory directory, TensorModelKey key, PersistedModelManifest manifest, CancellationToken cancellationToken)
    {
        // The description is opened before the try, so an IO failure here propagates to the
        // caller's handler instead of reading as an absent description.
        await using var content = await directory.OpenReadAsync(TensorModelPackManager.DescriptionName(key), cancellationToken).ConfigureAwait(false);
        if (content is null)
            return null;
        try
        {
            var definition = await JsonSerializer.DeserializeAsync(content, TensorJson.ModelPack, cancellationToken).ConfigureAwait(false);
            if (definition is null)
                return null;
            // Validate throws ArgumentException on an invalid definition, and the catch below
            // turns that into a rejection.
            TensorModelDefinitionValidator.Validate(definition);
            return TensorModelPackManager.ManifestMatches(definition, manifest) ? definition : null;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The first artifact's relative path that is not installed at full length, or <see langword="null"/> when every one is.</summary>
    /// <remarks>
    /// A size check, not a content one: verifying every artifact's hash would read the whole
    /// model twice over on this path, which runs for every built-in on every start. A torn or
    /// hand-edited file is <see cref="SetupInstallState.FilesMissing"/> or full, never an
    /// integrity claim.
    /// </remarks>
    private static async Task<string?> FirstMissingAsync(TensorPackDirectory directory, TensorModelKey key, PersistedModelManifest manifest, CancellationToken cancellationToken)
    {
        foreach (var artifact in manifest.Artifacts)
        {
            await using var content = await directory.OpenReadAsync(TensorModelPackManager.ArtifactName(key, artifact.RelativePath), cancellationToken).ConfigureAwait(false);
            // A length mismatch in either direction counts as missing. A file of 10 bytes recorded
            // as 12, or recorded as 8, both stop the check at that path.
            if (content is null || content.Length != artifact.Length)
                return artifact.RelativePath;
        }
        return null;
    }

    /// <summary><see cref="TensorListedModel.Missing"/> is the relative path nothing was found at, or <see langword="null"/> when every artifact was.</summary>
    private static async Task<TensorListedModel> CheckAsync(TensorPackDirectory directory, TensorModelPackDefinition definition, CancellationToken cancellationToken)
    {
        // With the early returns below this is the default: no manifest, an unreadable one, or a
        // key mismatch all read as not downloaded.
        TensorListedModel notDownloaded = new(definition, SetupInstallState.NotDownloaded, null, null);
        string? missing;
        try
        {
            PersistedModelManifest? manifest;
            await using (var content = await directory.OpenReadAsync(TensorModelPackManager.ManifestName(definition.Key), cancellationToken).ConfigureAwait(false))
            {
                if (content is null)
                    return notDownloaded;
                try
                {
                    manifest = await JsonSerializer.DeserializeAsync(content, TensorJsonContext.Default.PersistedModelManifest, cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return notDownloaded;
                }
            }
            // A manifest on disk under this definition's file name but recording a different key
            // is treated as absent, not as partial.
            if (manifest?.ModelId is null || manifest.Revision is null || manifest.Artifacts is null || manifest.Artifacts.Any(artifact => artifact?.RelativePath is null)
                || new TensorModelKey(manifest.ModelId, manifest.Revision) != definition.Key)
                return notDownloaded;
            missing = await FirstMissingAsync(directory, definition.Key, manifest, cancellationToken).ConfigureAwait(false);
            // Every artifact present at full length is decided here, on disk, as Installed.
            return missing is null ? new(definition, SetupInstallState.Installed, null, null) : new(definition, SetupInstallState.FilesMissing, missing, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Unreadable reads as not downloaded.
            return notDownloaded;
        }
    }

    private static async Task<TensorInstalledPack?> ReadPackAsync(TensorPackDirectory directory, string name, CancellationToken cancellationToken)
    {
        PersistedModelManifest? manifest;
        await using (var content = await directory.OpenReadAsync(name, cancellationToken).ConfigureAwait(false))
        {
            if (content is null)
                return null;
            try
            {
                manifest = await JsonSerializer.DeserializeAsync(content, TensorJsonContext.Default.PersistedModelManifest, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return null;
            }
        }
        // JSON deserialization can leave required members null, so each one is checked before the
        // key is built.
        if (manifest is null || manifest.ModelId is null || manifest.Revision is null || manifest.Artifacts is null || manifest.Artifacts.Any(artifact => artifact?.RelativePath is null))
            return null;
        var key = new TensorModelKey(manifest.ModelId, manifest.Revision);
        // Building names from manifest fields can throw ArgumentException on bad paths; that
        // rejects this pack only.
        try
        {
            // A manifest installed under any other name is invisible: the loader reads it
            // by its key alone, so the scan must not be able to list one it cannot load.
            if (TensorModelPackManager.ManifestName(key) != name)
                return null;
            // Every artifact must be present at its full length.
            if (await FirstMissingAsync(directory, key, manifest, cancellationToken).ConfigureAwait(false) is not null)
                return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        var definition = await ReadDescriptionAsync(directory, key, manifest, cancellationToken).ConfigureAwait(false);
        return new(manifest, definition);
    }

    /// <remarks>
    /// A callback that throws <see cref="ArgumentException"/> is treated as refusing, so the
    /// scan omits the pack rather than aborting.
    /// </remarks>
    private static bool Accepts(Func<TensorModelPackDefinition, bool> accepts, TensorModelPackDefinition description)
    {
        try { return accepts(description); }
        catch (ArgumentException) { return false; }
    }

    private static readonly Uri FileOrigin = new("file:///");

    /// <summary>Finds the role the model is checked at: the first one <paramref name="formatCheck"/> requires.</summary>
    /// <returns>An unsupported evaluation when the pack has no artifact under that role.</returns>
    private static async Task<TensorModelEvaluation?> EvaluateAsync(TensorPackDirectory directory, TensorModelPackDefinition description, ITensorModelResolver formatCheck, CancellationToken cancellationToken)
    {
        // Requirements must hold at least one entry; index 0 throws when it is empty.
        var primaryRole = formatCheck.Requirements[0].Role;
        var artifact = description.Artifacts.FirstOrDefault(artifact => artifact.Role == primaryRole);
        if (artifact is null)
            return new(TensorCompatibilityState.Unsupported, [], [], TensorSourceState.Available);
        TensorModelCandidate candidate = new("installed", new(null, null, artifact.RelativePath), new(null, null, null),
            description.License, null, null, [.. description.Artifacts.Select(artifact => new TensorSourceArtifact(artifact.RelativePath, artifact.Length, artifact.Sha256,
                new(FileOrigin, null, null, artifact.RelativePath, artifact.Provenance?.License ?? description.License), new(directory.GetPath(TensorModelPackManager.ArtifactName(description.Key, artifact.RelativePath)))))])
        {
            // ToDictionary throws ArgumentException on a duplicate role, which the scan's catch
            // turns into skipping the pack.
            ArtifactRoles = description.Artifacts.ToDictionary(artifact => artifact.Role, artifact => artifact.RelativePath, StringComparer.Ordinal),
        };
        return (await formatCheck.ResolveCandidateAsync(candidate, TensorBackendKind.Auto, new TensorArtifactReader(null, null, null), cancellationToken).ConfigureAwait(false)).Evaluation;
    }
}

/// <summary>An installed manifest and the description stored beside it, when one could be read.</summary>
internal sealed record TensorInstalledPack(PersistedModelManifest Manifest, TensorModelPackDefinition? Description);
