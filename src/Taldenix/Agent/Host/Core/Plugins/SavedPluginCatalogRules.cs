using System.Collections.Immutable;
using System.IO;
using Taldenix.Agent.Plugin;
namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The record rules the durable catalog codec shares with the live one.
/// Normalizing and validating are both necessary: normalizing repairs
/// what a correct program could have written wrongly, validating refuses
/// what cannot be repaired at all.
/// </summary>
internal static class SavedPluginCatalogRules
{
    /// <summary>
    /// A family's record brought into the agreement rules: under automatic
    /// selection a single enabled candidate becomes the last resolved
    /// bundled choice, and a missing success, or one naming no candidate
    /// with a successful load, falls back to the most recently successful
    /// remaining one.
    /// </summary>
    internal static SavedPluginFamily Normalize(SavedPluginFamily family)
    {
        ArgumentNullException.ThrowIfNull(family);
        // A default candidates array cannot be enumerated; it is returned untouched so
        // FamilyProblem can refuse it rather than this method throwing.
        if (family.Candidates.IsDefault)
        {
            return family;
        }

        var enabledBundled = family.Candidates
            .Where(candidate => candidate.Enabled)
            .ToArray();
        // Only automatic selection with exactly one enabled candidate pins the bundled choice;
        // with zero or several enabled the recorded choice is left as it was.
        if (family.Selection?.Mode == CandidateSelectionMode.BundledDefault
            && enabledBundled.Length == 1
            && family.LastResolvedBundled != enabledBundled[0].Candidate)
        {
            family = family with { LastResolvedBundled = enabledBundled[0].Candidate };
        }

        var mostRecent = family.Candidates
            .Where(candidate => candidate.LastSuccessfulLoad is not null)
            .OrderByDescending(candidate => candidate.LastSuccessfulLoad)
            .FirstOrDefault();
        // A recorded success is kept only while some candidate with that key still has a load
        // time; otherwise it is replaced by the latest load, or cleared when no candidate ever
        // loaded.
        if (family.LastSuccessfulCandidate is null
            || !family.Candidates.Any(candidate =>
                candidate.Candidate == family.LastSuccessfulCandidate
                && candidate.LastSuccessfulLoad is not null))
        {
            return family with { LastSuccessfulCandidate = mostRecent?.Candidate };
        }

        return family;
    }

    /// <summary>Why a family cannot be written, or <see langword="null"/> if it is sound.</summary>
    internal static string? FamilyProblem(SavedPluginFamily family)
    {
        if (family is null
            || !PluginIdSyntax.IsValid(family.PluginId)
            || family.Candidates.IsDefault)
        {
            return "The family record is missing its plugin id or its candidates.";
        }

        CandidateKey selected;
        try
        {
            // Resolving first gives the key that the enabled check below compares against; a
            // malformed selection surfaces here as an argument or format error.
            selected = PluginSelectionResolver.Resolve(family.PluginId, family.Selection, family.LastResolvedBundled);
        }
        catch (Exception error) when (
            error is ArgumentException or FormatException)
        {
            return $"The selection is invalid: {error.Message}";
        }

        if (family.LastResolvedBundled is not null
            && !CandidateKeySyntax.IsValid(family.LastResolvedBundled, family.PluginId))
        {
            return "The last bundled candidate is not a candidate of this family.";
        }

        var keys = new HashSet<CandidateKey>();
        var enabled = 0;
        foreach (var candidate in family.Candidates)
        {
            if (candidate is null
                || !CandidateKeySyntax.IsValid(candidate.Candidate, family.PluginId)
                || !keys.Add(candidate.Candidate)
                || candidate.LastSuccessfulLoad == default(DateTimeOffset))
            {
                return "A candidate record is invalid or named twice.";
            }

            if (candidate.Enabled)
            {
                enabled++;
                // At most one candidate may be enabled, and it must be the resolved one.
                if (enabled > 1 || candidate.Candidate != selected)
                {
                    return "Only the selected candidate may request normal loading.";
                }
            }
        }

        var anySuccess = family.Candidates.Any(candidate => candidate.LastSuccessfulLoad is not null);
        // A success must be recorded exactly when some candidate has loaded, and must then name a
        // candidate that did.
        if (anySuccess == (family.LastSuccessfulCandidate is not null)
            && (family.LastSuccessfulCandidate is null
                || family.Candidates.Any(candidate =>
                    candidate.Candidate == family.LastSuccessfulCandidate
                    && candidate.LastSuccessfulLoad is not null)))
        {
            return null;
        }

        return "The last successful candidate names no candidate with a successful load.";
    }

    /// <summary>A catalog shape that the decoder refused to continue with.</summary>
    internal static void Validate(SavedPluginCatalog catalog)
    {
        if (catalog is null || catalog.Families.IsDefault)
        {
            throw new InvalidDataException("The plugin catalog requires a families array.");
        }

        var families = new HashSet<string>(StringComparer.Ordinal);
        foreach (var family in catalog.Families)
        {
            // Family ids are compared ordinally, so ids differing only in case count as distinct
            // families.
            if (family is null || !families.Add(family.PluginId))
            {
                throw new InvalidDataException($"The plugin catalog contains an invalid or duplicate family.");
            }

            var problem = FamilyProblem(family);
            if (problem is not null)
            {
                throw new InvalidDataException(
                    $"The plugin catalog's '{family.PluginId}' family is invalid: {problem}");
            }
        }
    }
}
