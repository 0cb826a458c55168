using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;

using Taldenix.Agent.Common.UI.Controls;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Core.Agent.Tools;

using Serilog;

namespace Taldenix.Agent.Host.Core.Theming;

/// <summary>The full installed catalogue: the bundled themes and every theme file, scanned fresh at most once.</summary>
/// <param name="Entries">The bundled themes in order, then the stored themes.</param>
public sealed record ThemeCatalog(ImmutableArray<ThemeCatalogEntry> Entries);

/// <summary>The stored themes and the movements between a scan and the files behind it.</summary>
public sealed partial class ThemeStore : IChangeNotifier, IDisposable
{
    private const string FileExtension = ".json";
    private const string BackupExtension = ".bak";
    private const string InvalidThemeMessage = "The file is not a valid theme.";
    private const string ImportFailedMessage = "The theme could not be imported.";
    private const string DeleteFailedMessage = "The theme could not be deleted.";
    private readonly ThemeLocations themes;
    private readonly ILogger logger;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ChangeSignal changes = new(nameof(ThemeStore));
    /// <summary>
    /// Keys already logged by ReportOnce; a key is reported at most once for the life of the store.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> reported = new(StringComparer.Ordinal);
    private ThemeCatalog? snapshot;
    private ShownList<ScannedFile>? files;

    public ThemeStore(CoreSettings settings, SettingsLocations locations, ThemeLocations themes, ILogger? logger = null)
    {
        this.themes = themes;
        this.logger = (logger ?? Log.Logger).ForContext<ThemeStore>();
    }

    private static string Cause(Exception error) => ExceptionLogText.Cause(error);

    /// <summary>The scanned catalogue, read from the themes directory at most once while no file has moved.</summary>
    /// <returns>The catalogue.</returns>
    /// <param name="cancellationToken">The token of the call waiting for the snapshot.</param>
    public async Task<ThemeCatalog> ReadAsync(CancellationToken cancellationToken = default)
    {
        // A lock-free fast path; the snapshot is replaced only under the gate, so a non-null read
        // is a complete catalogue.
        ThemeCatalog? scanned = Volatile.Read(ref snapshot);
        if (scanned is not null)
        {
            return scanned;
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate because another caller may have scanned while this one
            // waited.
            if (snapshot is null)
            {
                Keep(Scan(cancellationToken));
            }

            return snapshot!;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Every theme the selector can hold: the bundled themes in order, then the stored themes by file name.</summary>
    /// <param name="cancellationToken">The token of the call waiting for the catalogue.</param>
    public async Task<IReadOnlyList<ThemeCatalogEntry>> AllAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync(cancellationToken).ConfigureAwait(false)).Entries;

    /// <summary>Sees whether the themes directory moved since the snapshot, rescanning and announcing only then.</summary>
    /// <param name="cancellationToken">The token of the call that asked for the rescan.</param>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        bool changed;
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            changed = Keep(Scan(cancellationToken));
        }
        finally
        {
            gate.Release();
        }

        // Announced after the gate is released, so a subscriber that reads the catalogue does not
        // wait on this call.
        if (changed)
        {
            this.changes.Send();
        }
    }

    /// <summary>Registers a callback for catalogue snapshots; a theme change surfaces on the next refresh.</summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default) =>
        this.changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Resolves the preferred key against the catalogue, falling back to the default theme when it is gone.</summary>
    /// <param name="key">The preferred key.</param>
    /// <param name="cancellationToken">The token of the call waiting for the catalogue.</param>
    public async Task<ThemeResolution> ResolveAsync(string key, CancellationToken cancellationToken = default)
    {
        ThemeCatalog catalog = await ReadAsync(cancellationToken).ConfigureAwait(false);
        string defaultKey = ThemeKeys.Default;
        // Keys match ordinally; a key missing from the catalogue falls back to the default, and
        // First throws if the default entry is absent too.
        ThemeCatalogEntry chosen = catalog.Entries.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal))
            ?? catalog.Entries.First(item => item.Key == defaultKey);
        return new ThemeResolution(chosen.Theme, chosen.Key);
    }

    /// <summary>Imports a theme file into the themes directory under a free file name.</summary>
    /// <returns>The imported theme, or the reason it cannot be imported; the source file is never touched.</returns>
    /// <param name="path">The theme file to import.</param>
    /// <param name="cancellationToken">The token of the call making the import.</param>
    public async Task<ThemeImportResult> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ThemeDefinition definition;
        try
        {
            definition = await ReadFileAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is InvalidDataException or JsonException or ArgumentException)
        {
            string cause = Cause(error);
            logger.Error("Theme file {ThemeFile} is not a valid theme {Cause}", path, cause);
            return new ThemeImportResult(null, "The file is not a valid theme. Reading it failed " + cause);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            string cause = Cause(error);
            logger.Error("Theme file {ThemeFile} could not be read {Cause}", path, cause);
            return new ThemeImportResult(null, "The theme could not be imported. Reading the file failed " + cause);
        }

        // Written canonically, so a document that was copied separated across several lines keeps loading
        // through the line oriented scan.
        byte[] content = JsonSerializer.SerializeToUtf8Bytes(new ThemeDocument(2, definition), ThemeDocumentReader.Json);
        // The source name becomes the stem; for example "Dusk.json" is stored as Dusk.json, then
        // Dusk-2.json if that name is taken.
        string stem = Path.GetFileNameWithoutExtension(path);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        ThemeCatalogEntry entry;
        bool changed;
        try
        {
            try
            {
                Directory.CreateDirectory(themes.Directory);
                string fileName = await WriteNewAsync(themes.Directory, stem, content, cancellationToken)
                    .ConfigureAwait(false);
                entry = new ThemeCatalogEntry(ThemeKeys.ForFile(fileName), ThemeResolver.Resolve(BundledThemeCatalog.Default, definition), fileName);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                string cause = Cause(error);
                logger.Error("Theme file {ThemeFile} could not be imported {Cause}", path, cause);
                return new ThemeImportResult(null, "The theme could not be imported. Writing it failed " + cause);
            }

            // Rescanned inside the gate so the new file is in the snapshot before the result
            // returns.
            changed = Keep(Scan(cancellationToken));
        }
        finally
        {
            gate.Release();
        }

        if (changed)
        {
            this.changes.Send();
        }

        logger.Information("Imported theme {ThemeId} from {ThemeFile} as {ThemeLeaf}", definition.Id, path, entry.FileName);
        return new ThemeImportResult(entry, null);
    }

    /// <summary>Moves a stored theme out of the catalogue, leaving its file behind as a backup.</summary>
    /// <returns>The outcome; the file is renamed away rather than removed, so nothing a theme held is lost.</returns>
    /// <param name="key">The key of the theme to delete, which must be a file entry.</param>
    /// <param name="cancellationToken">The token of the call making the delete.</param>
    public async Task<ThemeDeleteResult> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool changed;
        try
        {
            // Delete looks up the key in the snapshot, so a first call scans before looking.
            if (snapshot is null)
            {
                Keep(Scan(cancellationToken));
            }

            // Only entries with a file name can be deleted; a bundled theme has none and gets the
            // failure result.
            string? fileName = snapshot!.Entries.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.Ordinal))?.FileName;
            if (fileName is null)
            {
                return new ThemeDeleteResult(false, DeleteFailedMessage);
            }

            try
            {
                string path = Path.Combine(themes.Directory, fileName);
                if (!RegularFile.Is(path))
                {
                    throw new IOException("The theme path is not a readable regular file.");
                }

                // The file is renamed, not removed, so its content is still on disk after a
                // delete.
                MoveToBackup(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                string cause = Cause(error);
                logger.Error("Theme file {ThemeLeaf} could not be deleted {Cause}", fileName, cause);
                return new ThemeDeleteResult(false, "The theme could not be deleted. Moving it to its backup failed " + cause);
            }

            changed = Keep(Scan(cancellationToken));
        }
        finally
        {
            gate.Release();
        }

        if (changed)
        {
            this.changes.Send();
        }

        return new ThemeDeleteResult(true, null);
    }

    /// <summary>Stores a catalogue scanned under the gate unless an equal one already leads, so owners compare by instance.</summary>
    private bool Keep(Scanned scanned)
    {
        // Comparison by the scanned file list: an unchanged directory keeps the old catalogue
        // instance and returns false, so no change is announced.
        if (this.snapshot is not null && scanned.Files == this.files)
        {
            return false;
        }

        this.snapshot = scanned.Catalog;
        this.files = scanned.Files;
        return true;
    }

    /// <summary>Writes the content under the first free file name, taking the stem alone and then with -2, -3 and so on.</summary>
    /// <returns>The file name the content went to.</returns>
    /// <param name="directory">The themes directory.</param>
    /// <param name="stem">The chosen name without its extension.</param>
    /// <param name="content">The exact bytes to store.</param>
    /// <param name="cancellationToken">The token of the import.</param>
    private static async Task<string> WriteNewAsync(
        string directory,
        string stem,
        byte[] content,
        CancellationToken cancellationToken)
    {
        int number = 1;
        while (true)
        {
            // Number 1 uses the bare stem, so the sequence is stem.json, stem-2.json, stem-3.json.
            string fileName = (number == 1 ? stem : $"{stem}-{number}") + FileExtension;
            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
            {
                try
                {
                    // overwrite: false makes the create exclusive, so two imports racing for one
                    // name cannot both win.
                    await AtomicFile.WriteAsync(path, content, overwrite: false, cancellationToken: cancellationToken).ConfigureAwait(false);
                    return fileName;
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another import took the name just checked: the existence check stays a fast path
                    // and exclusive creation decides which writer gets the name, the next number then.
                }
            }

            number++;
        }
    }

    /// <summary>The file moved out of the catalogue: its name plus the backup extension, with a counter on collision.</summary>
    /// <param name="source">The stored theme file under the themes directory.</param>
    private static void MoveToBackup(string source)
    {
        int number = 1;
        while (true)
        {
            // For example Night.json goes to Night.json.bak, then "Night.json (2).bak" once that
            // backup exists.
            string backup = number == 1 ? source + BackupExtension : $"{source} ({number}){BackupExtension}";
            if (!File.Exists(backup))
            {
                try
                {
                    File.Move(source, backup);
                    return;
                }
                catch (IOException) when (File.Exists(backup))
                {
                    // Another delete took the name just checked; pick again, the next number then.
                }
            }

            number++;
        }
    }

    /// <summary>Reads and validates an imported theme file; the reader rejects a document this build cannot load.</summary>
    /// <param name="path">The theme file.</param>
    /// <param name="cancellationToken">The token of the import.</param>
    private static async Task<ThemeDefinition> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        // Rejected before reading so a directory or device path fails as an IOException, which
        // ImportAsync reports as a read failure.
        if (!RegularFile.Is(path))
        {
            throw new IOException("The theme path is not a readable regular file.");
        }

        string text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        return ThemeDocumentReader.Read(text);
    }

    public void Dispose()
    {
        this.gate.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>Reads the themes directory: the bundled themes in order, then each valid stored theme by file name.</summary>
    /// <param name="cancellationToken">The token of the call that asked for the scan.</param>
    private Scanned Scan(CancellationToken cancellationToken)
    {
        var files = new List<ScannedFile>();
        if (Directory.Exists(themes.Directory))
        {
            foreach (string path in Directory.EnumerateFiles(themes.Directory, "*" + FileExtension)
                         .Order(StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    files.Add(new ScannedFile(Path.GetFileName(path), File.ReadAllText(path)));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    string cause = Cause(error);
                    ReportOnce(path, () => logger.Error("Theme file {ThemeFile} could not be read {Cause}", path, cause));
                }
            }
        }

        var entries = ImmutableArray.CreateBuilder<ThemeCatalogEntry>();
        foreach (Theme theme in BundledThemeCatalog.Themes)
        {
            entries.Add(new ThemeCatalogEntry(ThemeKeys.ForBuiltin(theme.Id), theme, null));
        }

        foreach (ScannedFile file in files)
        {
            try
            {
                entries.Add(new ThemeCatalogEntry(ThemeKeys.ForFile(file.Leaf),
                    ThemeResolver.Resolve(BundledThemeCatalog.Default, ThemeDocumentReader.Read(file.Text)), file.Leaf));
            }
            catch (Exception error) when (error is InvalidDataException or JsonException)
            {
                string cause = Cause(error);
                ReportOnce(file.Leaf + "\n" + file.Text,
                    () => logger.Error("Theme file {ThemeFile} is not a valid theme {Cause}", file.Leaf, cause));
            }
        }

        return new Scanned(new ThemeCatalog(entries.ToImmutable()), new ShownList<ScannedFile>(files));
    }

    private void ReportOnce(string key, Action report)
    {
        // TryAdd succeeds for only one caller per key, even under concurrent scans.
        if (this.reported.TryAdd(key, 0))
        {
            report();
        }
    }

    private sealed record Scanned(ThemeCatalog Catalog, ShownList<ScannedFile> Files);

    private sealed record ScannedFile(string Leaf, string Text);
}
