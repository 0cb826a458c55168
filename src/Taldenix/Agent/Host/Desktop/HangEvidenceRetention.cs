using Taldenix.Agent.Host.Core;
using Serilog;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Bounds the hang evidence the host leaves in the log directory.
/// </summary>
/// <remarks>
/// <para>
/// The policy keeps a small number of the newest captures and deletes the rest, and the age limit
/// bounds a device that was not switched on for a while.
/// </para>
/// <para>
/// Pruning runs on the capture's worker thread - which already runs off the observed UI thread -
/// after each new capture is written, so the dump never queues behind a directory listing. A
/// deletion the worker cannot complete is logged rather than raised.
/// </para>
/// </remarks>
internal sealed class HangEvidenceRetention
{
    private const string Prefix = "hang-";
    private const string DumpSuffix = ".dmp";
    private const string SampleSuffix = ".sample.txt";

    /// <summary>How much evidence a directory is allowed to keep.</summary>
    internal const int KeepNewest = 3;

    /// <summary>The longest any evidence waits before the next prune removes it.</summary>
    internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private readonly string logDirectory;
    private readonly Serilog.ILogger logger;
    private readonly object gate = new();

    /// <summary>
    /// Replaced wholesale, never mutated, so Delete reads a consistent set while holding the gate.
    /// </summary>
    private HashSet<string> protectedPaths = new(StringComparer.Ordinal);

    public HangEvidenceRetention(string logDirectory, Serilog.ILogger logger)
    {
        this.logDirectory = logDirectory;
        this.logger = logger;
    }

    /// <summary>
    /// Keeps the named captures while they are still being looked at.
    /// </summary>
    /// <remarks>
    /// The named paths stay out of the deletions until the set is replaced or released.
    /// </remarks>
    internal void Protect(IEnumerable<string> paths)
    {
        lock (gate)
        {
            HashSet<string> replacement = new(StringComparer.Ordinal);
            // Stored as full paths so they match the full-path comparison made in Delete.
            foreach (string path in paths.Select(Path.GetFullPath))
            {
                replacement.Add(path);
            }

            protectedPaths = replacement;
        }
    }

    internal void Release()
    {
        lock (gate)
        {
            protectedPaths = new HashSet<string>(StringComparer.Ordinal);
        }

        // Pruned right away so evidence held back while protected is removed once it is no longer
        // needed.
        Prune();
    }

    /// <summary>
    /// Deletes the evidence past the retention policy. Never raises.
    /// </summary>
    internal void Prune()
    {
        // Serialises prunes from overlapping captures and Release so the same file is not deleted
        // twice.
        lock (gate)
        {
            try
            {
                if (!Directory.Exists(logDirectory))
                {
                    return;
                }

                // Tightened here too, so a directory created before the restriction existed is no
                // longer listable by other accounts.
                Exception? restricted = MakePrivate();
                if (restricted is not null)
                {
                    logger.Warning("Hang evidence in {LogDirectory} could not be made private to its owner: {ErrorDetails}",
                        logDirectory, LiveDiagnostics.ExceptionText(restricted));
                }

                DateTime oldest = DateTime.UtcNow - MaxAge;
                // Only files with the hang prefix and a dump or sample suffix are ever deleted;
                // other log files are untouched.
                List<string> files = [.. Directory.EnumerateFiles(logDirectory, Prefix + "*")
                    .Where(path => path.EndsWith(DumpSuffix, StringComparison.Ordinal)
                        || path.EndsWith(SampleSuffix, StringComparison.Ordinal))];

                // A file goes if its capture is past the newest three or it is itself older than
                // seven days; e.g. five captures drop the oldest two.
                List<string> discard =
                [
                    .. files.GroupBy(Stem)
                        .OrderByDescending(group => group.Max(File.GetLastWriteTimeUtc))
                        .Skip(KeepNewest)
                        .SelectMany(group => group),
                    .. files.Where(path => File.GetLastWriteTimeUtc(path) < oldest)
                ];

                // Distinct, since a file can be both outside the newest set and too old.
                foreach (string path in discard.Distinct().ToList())
                {
                    Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.Warning("Hang evidence in {LogDirectory} could not be listed for cleanup: {ErrorDetails}", logDirectory, LiveDiagnostics.ExceptionText(exception));
            }
        }
    }

    /// <summary>
    /// Restricts the evidence directory to its owning user.
    /// </summary>
    /// <remarks>
    /// Returns the failure rather than raising, so a directory that could not be tightened is
    /// still pruned.
    /// </remarks>
    internal Exception? MakePrivate()
    {
        try
        {
            if (Directory.Exists(logDirectory))
            {
                FileModes.Current.RestrictToOwner(logDirectory);
            }

            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return exception;
        }
    }

    private void Delete(string path)
    {
        // Protected files are skipped without logging, so they survive both the count and the age
        // limits.
        if (protectedPaths.Contains(Path.GetFullPath(path)))
        {
            return;
        }

        try
        {
            File.Delete(path);
            logger.Information("Old hang evidence {EvidencePath} deleted; the newest {Kept} hangs are kept, none for more than {Days} days", path, KeepNewest, MaxAge.TotalDays);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.Warning("Old hang evidence {EvidencePath} could not be deleted: {ErrorDetails}", path, LiveDiagnostics.ExceptionText(exception));
        }
    }

    /// <summary>
    /// The capture a file belongs to, so a sample and the dump it explains are kept or discarded
    /// together.
    /// </summary>
    private static string Stem(string path)
    {
        string name = Path.GetFileName(path);
        // Callers pass only files ending in one of the two suffixes, so anything not a dump is
        // treated as a sample.
        string stem = name.EndsWith(DumpSuffix, StringComparison.Ordinal)
            ? name[..^DumpSuffix.Length]
            : name[..^SampleSuffix.Length];

        return Path.Combine(Path.GetDirectoryName(path) ?? string.Empty, stem);
    }
}
