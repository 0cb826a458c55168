/*
 * Prepares the Antigravity CLI once per executable path to reach the host-tools MCP server. It
 * runs agy mcp add with the bundled MCP program, then adds a wildcard allow rule to the user's CLI
 * settings file. Both steps run under one process-wide gate, and an executable is marked
 * configured only after both succeed, so a failure is retried on the next call.
 */
using Taldenix.Inference.Connect.LLM.Internal;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Inference.Connect.LLM.Providers;

internal static class AntigravityHostToolsSetup
{
    /// <summary>
    /// Wildcard rule that allows every tool of the taldenix-host-tools server in the CLI's
    /// permissions.
    /// </summary>
    internal static readonly string AllowRule = "mcp(taldenix-host-tools/*)";
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Executable paths already set up in this process, compared ordinally; never cleared, so later
    /// changes to the CLI's own configuration are not rechecked.
    /// </summary>
    private static readonly HashSet<string> Configured = new(StringComparer.Ordinal);

    /// <summary>
    /// Bundled MCP server program under hosttools/mcp beside this assembly, with .exe appended on
    /// Windows.
    /// </summary>
    internal static string McpProgram { get; } = Path.Combine(Path.GetDirectoryName(typeof(AntigravityHostToolsSetup).Assembly.Location) ?? throw new InvalidDataException("The Antigravity provider has no physical location."), "hosttools", "mcp", "taldenix-host-tools-mcp" + (OperatingSystem.IsWindows() ? ".exe" : ""));
    internal static string SettingsPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gemini", "antigravity-cli", "settings.json");

    internal static async Task EnsureAsync(IAntigravityCliRunner runner, string executable, string workingDirectory, CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Configured.Contains(executable)) return;
            var result = await runner.RunAsync(new(executable, ["mcp", "add", "taldenix-host-tools", McpProgram], StandardInput: null, WorkingDirectory: workingDirectory), cancellationToken).ConfigureAwait(false);
            // A nonzero exit throws with the exit code and trimmed standard error, leaving the
            // executable unmarked.
            if (result.ExitCode != 0) throw new InvalidOperationException($"Antigravity CLI could not register the host-tools MCP server (exit {result.ExitCode}): {result.StandardError.Trim()}");
            await AllowAsync(SettingsPath, cancellationToken).ConfigureAwait(false);
            Configured.Add(executable);
        }
        finally
        {
            Gate.Release();
        }
    }

    internal static async Task AllowAsync(string path, CancellationToken cancellationToken)
    {
        // A missing file starts from an empty object; a file whose root is not a JSON object
        // throws.
        var settings = File.Exists(path)
            ? JsonNode.Parse(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)) as JsonObject ?? throw new InvalidDataException("The Antigravity CLI settings file is not a JSON object: " + path)
            : [];
        // A missing or wrongly typed permissions or allow value is replaced with an empty
        // container; other keys in the file are kept.
        var permissions = settings["permissions"] as JsonObject ?? (JsonObject)(settings["permissions"] = new JsonObject());
        if (permissions["allow"] is not JsonArray rules) permissions["allow"] = rules = [];
        // If the exact rule is already present, the file is left untouched.
        if (rules.Any(rule => rule is { } && rule.GetValueKind() == JsonValueKind.String && rule.GetValue<string>() == AllowRule)) return;
        rules.Add(AllowRule);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The new content goes to a uniquely named temporary file beside the target and is then
        // moved over it, so the settings file is replaced in one step instead of being left half
        // written.
        var staged = $"{path}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(staged, settings.ToJsonString(new() { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
        File.Move(staged, path, overwrite: true);
    }
}
