using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Inference.Connect.LLM.Providers;

/// <summary>
/// Starts a <c>claude</c> CLI invocation as a live <see cref="IClaudeCliSessionProcess"/>
/// whose stdin and stdout stay open across <see cref="IClaudeCliSessionProcess.WritePromptAsync"/>
/// calls. The session-process provider's only doorway to the child: tests
/// substitute a scripted fake and never spawn a real binary.
/// </summary>
internal interface IClaudeCliSessionProcessFactory
{
    /// <summary>
    /// Spawns the process without writing to it. <paramref name="cancellationToken"/>
    /// bounds only the spawn itself; the returned process runs until disposed.
    /// </summary>
    public Task<IClaudeCliSessionProcess> StartAsync(
        ClaudeCliSessionInvocation invocation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether a conversation with this id is on disk for this working
    /// directory — the gate that keeps a first prompt from naming a session
    /// that does not exist yet. Project directories are the working
    /// directory's absolute path with every non-alphanumeric character
    /// replaced by a hyphen, under <c>$CLAUDE_CONFIG_DIR</c> or <c>~/.claude</c>.
    /// <para>
    /// The mapping is an observation of the CLI's layout, not a contract:
    /// getting it wrong only demotes a resume into a fresh session, which
    /// replays the conversation instead of failing.
    /// </para>
    /// </summary>
    public bool SessionSaved(string workingDirectory, string sessionId)
    {
        // An empty variable counts as unset and falls back to the user profile's .claude folder.
        var configuredConfigDirectory = System.Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        var configDirectory = configuredConfigDirectory is { Length: > 0 }
            ? configuredConfigDirectory
            : Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".claude");

        // Every character outside ASCII letters and digits becomes a hyphen, one for one, so
        // "/home/a.b" maps to "-home-a-b"; distinct paths can collide, which at worst reports a
        // session saved under another directory.
        var projectDirectory = string.Concat(
            workingDirectory.Select(character => char.IsAsciiLetterOrDigit(character) ? character : '-'));
        // A missing file or unreadable directory reads as not saved, never throws here, so the
        // caller starts a fresh session.
        return File.Exists(
            Path.Combine(configDirectory, "projects", projectDirectory, $"{sessionId}.jsonl"));
    }
}
