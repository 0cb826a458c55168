/*
 * Computes a fingerprint for a server definition as a canonical JSON document plus its SHA-256
 * hash. The document holds the format version, the normalized config entry, the workspace files
 * that were hashed, and a list of things the hash cannot cover. For stdio servers, the command is
 * hashed if it looks like a path, and so is each argument that is not a flag or URL, after
 * resolving it inside the owner's workspace. Known package-fetching launchers add an uncovered
 * note. Any change to the entry, to a hashed file or to what falls outside the workspace gives a
 * different value.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// Versioned fingerprint of the normalized stdio entry and every existing file the
/// owner's workspace proves can alter the server when started (plan-052 P1). The
/// value is SHA-256 of its JCS document; the document is kept list-wise for the
/// acceptance dialog's diff. Containment is a boundary of workspace files only
/// (invariant 98): a PATH binary, interpreter or Python import root cannot be bound
/// and is listed as outside that boundary so the operator sees exactly what the
/// approval does not cover. URL servers have no launchable host files; their decision
/// is the connection itself.
/// </summary>
internal static class McpFingerprints
{
    /// <summary>
    /// The version is part of the hashed document, so raising it changes every fingerprint.
    /// </summary>
    internal const int Version = 1;

    /// <summary>
    /// A stdio entry records its command, args and env, any other type records its URL, headers and
    /// auth, and both record their timeouts.
    /// </summary>
    internal static JsonObject Entry(McpServerConfig config)
    {
        var entry = new JsonObject { ["name"] = config.Name, ["type"] = config.Type };
        if (config.Type == "stdio")
        {
            entry["command"] = config.Command;
            entry["args"] = new JsonArray(config.Arguments.Select(argument => (JsonNode?)argument).ToArray());
            entry["env"] = Values(config.Environment);
        }
        else
        {
            // AbsoluteUri stores the URL in normalized form, and the field is null when there is
            // no URL.
            entry["url"] = config.Url?.AbsoluteUri;
            entry["headers"] = Values(config.Headers);
            entry["auth"] = new JsonObject { ["mode"] = config.AuthMode, ["profile"] = config.Profile };
        }
        entry["timeouts"] = new JsonObject
        {
            ["connectSeconds"] = config.Timeouts.ConnectSeconds,
            ["requestSeconds"] = config.Timeouts.RequestSeconds,
            ["toolSeconds"] = config.Timeouts.ToolSeconds,
            ["maxOperationSeconds"] = config.Timeouts.MaxOperationSeconds
        };
        return entry;
    }

    internal static async Task<McpFingerprint> ComputeAsync(
        McpServerConfig config, string directory, IFileScope? files, CancellationToken cancellationToken)
    {
        var covered = new List<McpCoveredFile>();
        var uncovered = new List<string>();
        if (config.Type == "stdio")
        {
            // A stdio fingerprint without a workspace would leave out its files, so the method
            // throws instead.
            if (files is null)
            {
                throw new InvalidOperationException(
                    "The owner's workspace is unavailable, so the server definition cannot be fingerprinted.");
            }
            var launcher = config.Command;
            // A bare name such as "node" is resolved through PATH and can only be listed, while
            // "./server" or "bin/run" is inspected.
            if (!LooksLikePath(launcher))
            {
                uncovered.Add($"Executable found through PATH: {launcher}");
            }
            else
            {
                await InspectAsync(files, directory, "command", launcher, covered, uncovered,
                    cancellationToken).ConfigureAwait(false);
            }
            for (var index = 0; index < config.Arguments.Count; index++)
            {
                var argument = config.Arguments[index];
                if (argument.Length > 0 && argument[0] != '-' && !argument.Contains("://", StringComparison.Ordinal))
                {
                    await InspectAsync(files, directory, "argument " + index.ToString(CultureInfo.InvariantCulture), argument,
                        covered, uncovered, cancellationToken).ConfigureAwait(false);
                }
            }
            var fetched = FetchedPackage(config);
            if (fetched is not null)
            {
                uncovered.Add($"Package fetched at start: {fetched}");
            }
            if (covered.Count > 0)
            {
                // This note appears only when at least one file was hashed.
                uncovered.Add("Files and modules that covered files import or load");
            }
        }
        var document = JsonSerializer.SerializeToElement(new JsonObject
        {
            ["version"] = Version,
            ["entry"] = Entry(config),
            ["files"] = new JsonArray(covered.Select(file => (JsonNode?)new JsonObject
            {
                ["role"] = file.Role,
                ["path"] = file.LexicalPath,
                ["target"] = file.ResolvedTarget,
                ["sha256"] = file.Sha256
            }).ToArray()),
            ["uncovered"] = new JsonArray(uncovered.Select(item => (JsonNode?)item).ToArray())
        });
        var canonical = McpJcs.Serialize(document);
        // It hashes the UTF-8 bytes of the canonical text, giving 64 lowercase hex characters.
        var value = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        // The canonical text and both lists are kept for the approval dialog.
        return new(value, canonical, covered, uncovered);
    }

    private static async Task InspectAsync(
        IFileScope files, string directory, string role, string text,
        List<McpCoveredFile> covered, List<string> uncovered, CancellationToken cancellationToken)
    {
        string lexical;
        // Relative text resolves against the definition's directory, so "./main.py" under "/repo"
        // becomes "/repo/main.py", and text that is not a valid path is skipped without a record.
        try { lexical = Path.GetFullPath(text, directory); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return; }
        FileInspection inspection;
        try { inspection = await files.InspectAsync(lexical, cancellationToken).ConfigureAwait(false); }
        catch (UnauthorizedAccessException)
        {
            // Denied access is reported only for path-like text, so words such as "8080" leave no
            // uncovered entry.
            if (LooksLikePath(text))
            {
                uncovered.Add($"Outside the workspace ({role}): {text}");
            }
            return;
        }
        if (!inspection.TargetInWorkspace)
        {
            uncovered.Add($"Link that leads outside the workspace ({role}): {inspection.LexicalPath} -> {inspection.ResolvedTarget}");
            return;
        }
        // Only regular files with hash evidence are recorded, and directories or missing paths add
        // nothing.
        if (inspection?.TargetKind == FileInspectionKind.File &&
            inspection.Evidence is { } evidence)
        {
            covered.Add(new McpCoveredFile(role, inspection.LexicalPath, inspection.ResolvedTarget, evidence.Sha256));
        }
    }

    /// <summary>
    /// "node" gives false, while "./run", ".venv", "a/b" and rooted paths give true.
    /// </summary>
    private static bool LooksLikePath(string text) =>
        Path.IsPathRooted(text) || text.Contains('/', StringComparison.Ordinal) ||
        text.Contains('\\', StringComparison.Ordinal) || text.StartsWith('.');

    // The named fully-qualified downloads only; arbitrary executors are out of scope
    // (invariant 103), so a bare python/node run is not treated as a fetch.
    private static readonly string[] Fetchers = ["npx", "bunx", "pnpx", "uvx"];
    private static readonly (string Launcher, string Verb)[] FetchVerbs =
        [("pipx", "run"), ("npm", "exec"), ("pnpm", "dlx"), ("yarn", "dlx")];

    private static string? FetchedPackage(McpServerConfig config)
    {
        // The extension is dropped and case is ignored, so "NPX.cmd" matches "npx".
        var launcher = Path.GetFileNameWithoutExtension(config.Command);
        IEnumerable<string> packages = config.Arguments;
        if (!Fetchers.Contains(launcher, StringComparer.OrdinalIgnoreCase))
        {
            var match = FetchVerbs.FirstOrDefault(pair => pair.Launcher.Equals(launcher, StringComparison.OrdinalIgnoreCase));
            // A default tuple with a null Launcher means no pair matched, and the verb must equal
            // the first argument exactly.
            if (match.Launcher is null || config.Arguments.Count == 0 || config.Arguments[0] != match.Verb)
            {
                return null;
            }
            packages = config.Arguments.Skip(1);
        }
        // After the launcher, or after the verb, the first argument that is not a flag is
        // reported, so ["exec", "-y", "pkg"] gives "pkg".
        return packages.FirstOrDefault(argument => argument.Length > 0 && argument[0] != '-');
    }

    private static JsonObject Values(IReadOnlyDictionary<string, string> values)
    {
        var node = new JsonObject();
        foreach (var (key, value) in values) node[key] = value;
        return node;
    }
}
