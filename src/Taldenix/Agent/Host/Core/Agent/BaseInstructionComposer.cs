/*
 * Builds the base instruction text for a session by filling `{{name}}` placeholders with session
 * facts, then joining the pieces with blank lines. The optional vendor document comes first, then
 * the system defaults document, then the caller's `rest` text. Each document comes from the user's
 * own copy when one exists, and from the bundled text otherwise.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Taldenix.Agent.Host.Core.Settings;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>Composes the base instruction document with session variables.</summary>
public sealed partial class BaseInstructionComposer(SettingsLocations locations,
    IOperatingSystemDescription system, TimeProvider time, StorageLocations storage)
{
    /// <summary>Whether the selected connection takes vendor adaptation text.</summary>
    public static bool TakesVendorInstructions(ConnectionAbilities can)
    {
        ArgumentNullException.ThrowIfNull(can);
        // Returns true only when `IsProviderConfigured` reports false for the agent capability of
        // the selected connection.
        return !ConnectionAbilities.IsProviderConfigured(can.ProviderCapabilities.Agent);
    }
    /// <summary>Composes every enabled instruction block.</summary>
    public async Task<string> ComposeAsync(SessionFacts facts, bool vendorInstructions,
        string rest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Keys are matched ordinally and must fit the placeholder pattern's lowercase letters and
        // underscores. For example, directories `/a` and `/b`, with `/b` listed as read-only, give
        // `/a (Read/Write), /b (Read)`, and an empty list gives `none`.
        Dictionary<string, string> values = new(StringComparer.Ordinal)
        {
            ["date"] = time.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["os"] = system.Describe() ?? "unknown",
            ["model"] = facts.ModelId,
            ["working_directory"] = facts.WorkingDirectory,
            ["directories"] = facts.Directories.Count == 0 ? "none" : string.Join(", ", facts.Directories.Select(path =>
                path + " (" + (facts.ReadDirectories.Contains(path, StringComparer.Ordinal) ? "Read" : "Read/Write") + ")")),
            ["working_directory_access"] = facts.WorkingDirectoryReadOnly ? "Read" : "Read/Write",
            ["permission_mode"] = facts.Mode.ToString(),
            ["storage_locations"] = await storage.DescribeAsync(cancellationToken).ConfigureAwait(false)
        };
        List<string> parts = [];
        // Adding the vendor text before the defaults keeps it at the top of the result.
        if (vendorInstructions)
            parts.Add(Fill(await ReadAsync(BaseDocument.VendorInstructions, cancellationToken)
                .ConfigureAwait(false), values));
        parts.Add(Fill(await ReadAsync(BaseDocument.SystemDefaults, cancellationToken)
            .ConfigureAwait(false), values));
        parts.Add(rest);
        // Each part is trimmed, and null or empty parts are dropped, so a missing document or an
        // empty `rest` leaves no extra blank separators.
        return string.Join("\n\n", parts.Select(part => part?.Trim()).Where(part => !string.IsNullOrEmpty(part)));
    }
    internal static string Fill(string text, IReadOnlyDictionary<string, string> values)
    {
        // A placeholder with no matching key stays as written, so `{{foo}}` passes through
        // unchanged; `{{Date}}` never matches, because the pattern takes only lowercase letters.
        return Placeholder().Replace(text, match =>
            values.TryGetValue(match.Groups[1].Value, out string? value) ? value : match.Value);
    }
    private async Task<string> ReadAsync(BaseDocument document,
        CancellationToken cancellationToken)
    {
        // A null user copy falls back to the bundled text for the same document.
        return await BaseInstructionDocuments.ReadUserCopyAsync(locations, document, cancellationToken)
            .ConfigureAwait(false) ?? BaseInstructionDocuments.BundledText(document);
    }
    [GeneratedRegex(@"\{\{([a-z_]+)\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();
}
